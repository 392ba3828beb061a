/*
 * Builds fixed-size tables of raw function addresses, one table per feature group. Each slot holds
 * the address of a small static wrapper around an optimizer command call, a string test, a
 * registry operation or a process operation. Each InitCallTable method allocates its array and
 * fills every slot, so it must run before any slot is read, and running it again replaces the
 * array. The slot index is the only contract: a reader must cast the nint back to exactly the
 * function pointer type used when storing it, because the nint keeps no signature. Tables share
 * wrapper shapes but not indices.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32;
using System.Linq;

namespace lanneren.Engine
{
    public partial class optimizePRO
    {
        /// <summary>
        /// Each group has its own static wrappers, so its table's addresses differ from other
        /// groups' even where the bodies match. NewOptimizerA builds a fresh OptimizePC on every
        /// call, so no instance state carries over between calls.
        /// </summary>
        static OptimizePC NewOptimizerA() => new OptimizePC();
        /// <summary>
        /// == on strings compares contents ordinally and tolerates null: two nulls compare equal,
        /// and null against "" gives false.
        /// </summary>
        static bool EqualsA(string a, string b) => a == b;
        /// <summary>
        /// Passes the command text and the flag straight through to ExecuteCommand and returns its
        /// string result unchanged.
        /// </summary>
        static string ExecuteA(OptimizePC a, string b, bool c) => a.ExecuteCommand(b, c);
        /// <summary>
        /// Contains is an instance call, so a null first argument throws NullReferenceException,
        /// while an empty second argument yields true.
        /// </summary>
        static bool ContainsA(string a, string b) => a.Contains(b);

        static unsafe void InitCallTableA()
        {
            // Four slots: 0 creates the optimizer, 1 tests equality, 2 runs a command, and 3 tests
            // containment.
            lpfuncdescDynamicPartitionerForIndexRangeAbstract = new nint[4];
            // Taking the address of a static method needs the unsafe context and gives an address
            // fixed for the process lifetime, without allocating a delegate. The explicit
            // delegate* cast pins the signature the address stands for before it is widened to
            // nint.
            lpfuncdescDynamicPartitionerForIndexRangeAbstract[0] = (nint)(delegate*<OptimizePC>)(&NewOptimizerA);
            lpfuncdescDynamicPartitionerForIndexRangeAbstract[1] = (nint)(delegate*<string, string, bool>)(&EqualsA);
            lpfuncdescDynamicPartitionerForIndexRangeAbstract[2] = (nint)(delegate*<OptimizePC, string, bool, string>)(&ExecuteA);
            lpfuncdescDynamicPartitionerForIndexRangeAbstract[3] = (nint)(delegate*<string, string, bool>)(&ContainsA);
        }

        static OptimizePC NewOptimizerB() => new OptimizePC();
        static bool EqualsB(string a, string b) => a == b;
        static string ExecuteB(OptimizePC a, string b, bool c) => a.ExecuteCommand(b, c);
        static bool ContainsB(string a, string b) => a.Contains(b);

        static unsafe void InitCallTableB()
        {
            // Same four-slot layout as table A, pointing at the B wrappers.
            NlsVersionInfoExGetDigitValue = new nint[4];
            NlsVersionInfoExGetDigitValue[0] = (nint)(delegate*<OptimizePC>)(&NewOptimizerB);
            NlsVersionInfoExGetDigitValue[1] = (nint)(delegate*<string, string, bool>)(&EqualsB);
            NlsVersionInfoExGetDigitValue[2] = (nint)(delegate*<OptimizePC, string, bool, string>)(&ExecuteB);
            NlsVersionInfoExGetDigitValue[3] = (nint)(delegate*<string, string, bool>)(&ContainsB);
        }

        static OptimizePC NewOptimizerC() => new OptimizePC();
        static bool EqualsC(string a, string b) => a == b;
        static string ExecuteC(OptimizePC a, string b, bool c) => a.ExecuteCommand(b, c);
        /// <summary>
        /// True for null, "" and whitespace-only text such as " \t". Checking this first avoids the
        /// NullReferenceException that IndexOfC or ContainsC raise on a null first argument.
        /// </summary>
        static bool IsBlankC(string a) => string.IsNullOrWhiteSpace(a);
        /// <summary>
        /// Returns -1 when b is absent and 0 when b is empty. For example, IndexOfC("Status: OK",
        /// "ok", StringComparison.OrdinalIgnoreCase) gives 8.
        /// </summary>
        static int IndexOfC(string a, string b, StringComparison c) => a.IndexOf(b, c);
        static bool ContainsC(string a, string b) => a.Contains(b);

        static unsafe void InitCallTableC()
        {
            // Six slots: table A's layout with the blank test at 3 and IndexOf at 4, which moves
            // Contains from 3 to 5.
            LineSeparatorCurrencyDecimalSeparator = new nint[6];
            LineSeparatorCurrencyDecimalSeparator[0] = (nint)(delegate*<OptimizePC>)(&NewOptimizerC);
            LineSeparatorCurrencyDecimalSeparator[1] = (nint)(delegate*<string, string, bool>)(&EqualsC);
            LineSeparatorCurrencyDecimalSeparator[2] = (nint)(delegate*<OptimizePC, string, bool, string>)(&ExecuteC);
            LineSeparatorCurrencyDecimalSeparator[3] = (nint)(delegate*<string, bool>)(&IsBlankC);
            LineSeparatorCurrencyDecimalSeparator[4] = (nint)(delegate*<string, string, StringComparison, int>)(&IndexOfC);
            LineSeparatorCurrencyDecimalSeparator[5] = (nint)(delegate*<string, string, bool>)(&ContainsC);
        }

        static OptimizePC NewOptimizerD() => new OptimizePC();
        static bool EqualsD(string a, string b) => a == b;
        static string ExecuteD(OptimizePC a, string b, bool c) => a.ExecuteCommand(b, c);
        static bool IsBlankD(string a) => string.IsNullOrWhiteSpace(a);
        static int IndexOfD(string a, string b, StringComparison c) => a.IndexOf(b, c);
        /// <summary>
        /// Trim with no arguments strips leading and trailing whitespace, so "  Enabled\r\n"
        /// becomes "Enabled".
        /// </summary>
        static string TrimD(string a) => a.Trim();
        static bool ContainsD(string a, string b) => a.Contains(b);

        static unsafe void InitCallTableD()
        {
            // Seven slots: table C's layout with Trim inserted at 5, which moves Contains to 6.
            BlockDefineGlobalMethod = new nint[7];
            BlockDefineGlobalMethod[0] = (nint)(delegate*<OptimizePC>)(&NewOptimizerD);
            BlockDefineGlobalMethod[1] = (nint)(delegate*<string, string, bool>)(&EqualsD);
            BlockDefineGlobalMethod[2] = (nint)(delegate*<OptimizePC, string, bool, string>)(&ExecuteD);
            BlockDefineGlobalMethod[3] = (nint)(delegate*<string, bool>)(&IsBlankD);
            BlockDefineGlobalMethod[4] = (nint)(delegate*<string, string, StringComparison, int>)(&IndexOfD);
            BlockDefineGlobalMethod[5] = (nint)(delegate*<string, string>)(&TrimD);
            BlockDefineGlobalMethod[6] = (nint)(delegate*<string, string, bool>)(&ContainsD);
        }

        static OptimizePC NewOptimizerE() => new OptimizePC();
        static bool EqualsE(string a, string b) => a == b;
        static string ExecuteE(OptimizePC a, string b, bool c) => a.ExecuteCommand(b, c);
        static bool ContainsE(string a, string b) => a.Contains(b);

        static unsafe void InitCallTableE()
        {
            // Same four-slot layout as tables A and B, pointing at the E wrappers.
            RemotingFieldCachedDatagetReturnType = new nint[4];
            RemotingFieldCachedDatagetReturnType[0] = (nint)(delegate*<OptimizePC>)(&NewOptimizerE);
            RemotingFieldCachedDatagetReturnType[1] = (nint)(delegate*<string, string, bool>)(&EqualsE);
            RemotingFieldCachedDatagetReturnType[2] = (nint)(delegate*<OptimizePC, string, bool, string>)(&ExecuteE);
            RemotingFieldCachedDatagetReturnType[3] = (nint)(delegate*<string, string, bool>)(&ContainsE);
        }

        static OptimizePC NewOptimizerLan() => new OptimizePC();
        static bool EqualsLan(string a, string b) => a == b;
        /// <summary>
        /// Returns the bool from NetworkPathKind.AllowLanOnlyNetTweak unchanged. It takes no
        /// arguments, hence the delegate*&lt;bool&gt; slot.
        /// </summary>
        static bool AllowLanOnlyTweak() => lanneren.Core.NetworkPathKind.AllowLanOnlyNetTweak();
        static string ExecuteLan(OptimizePC a, string b, bool c) => a.ExecuteCommand(b, c);
        static bool IsBlankLan(string a) => string.IsNullOrWhiteSpace(a);
        static int IndexOfLan(string a, string b, StringComparison c) => a.IndexOf(b, c);
        static string TrimLan(string a) => a.Trim();
        static bool ContainsLan(string a, string b) => a.Contains(b);

        static unsafe void InitCallTableLan()
        {
            // Eight slots. AllowLanOnlyTweak at 2 shifts Execute to 3, IsBlank to 4, IndexOf to 5,
            // Trim to 6 and Contains to 7 relative to table D, so table D's indices cannot be
            // reused here.
            EventManifestOptionsEnqueue = new nint[8];
            EventManifestOptionsEnqueue[0] = (nint)(delegate*<OptimizePC>)(&NewOptimizerLan);
            EventManifestOptionsEnqueue[1] = (nint)(delegate*<string, string, bool>)(&EqualsLan);
            EventManifestOptionsEnqueue[2] = (nint)(delegate*<bool>)(&AllowLanOnlyTweak);
            EventManifestOptionsEnqueue[3] = (nint)(delegate*<OptimizePC, string, bool, string>)(&ExecuteLan);
            EventManifestOptionsEnqueue[4] = (nint)(delegate*<string, bool>)(&IsBlankLan);
            EventManifestOptionsEnqueue[5] = (nint)(delegate*<string, string, StringComparison, int>)(&IndexOfLan);
            EventManifestOptionsEnqueue[6] = (nint)(delegate*<string, string>)(&TrimLan);
            EventManifestOptionsEnqueue[7] = (nint)(delegate*<string, string, bool>)(&ContainsLan);
        }

        // ====================================================================
        // HELPER REGISTRY
        // ====================================================================
        static string GetExplorerUserSid() => GetUserSidFromExplorer();
        /// <summary>
        /// Slots 1 and 15 hold two wrappers with the same body; they are distinct methods, so their
        /// addresses differ.
        /// </summary>
        static bool IsNullOrEmptyText(string a) => string.IsNullOrEmpty(a);
        /// <summary>
        /// + treats null as empty, so Concat2(null, "x") gives "x" and Concat2("ab", "cd") gives
        /// "abcd". ConcatPath at slot 11 behaves the same way.
        /// </summary>
        static string Concat2(string a, string b) => a + b;
        static bool TextEquals(string a, string b) => a == b;
        /// <summary>
        /// Returns the ClassicMenuClsids array itself rather than a copy, so writes through the
        /// returned array change it for every reader.
        /// </summary>
        static string[] GetClassicMenuClsids() => ClassicMenuClsids;
        /// <summary>
        /// Registry.Users is the HKEY_USERS root, whose direct subkeys are per-user hives named by
        /// SID.
        /// </summary>
        static RegistryKey UsersHive() => Registry.Users;
        static string Concat3(string a, string b, string c) => a + b + c;
        /// <summary>
        /// CreateSubKey opens the key if it exists or creates it, and returns it writable. The
        /// returned handle stays open until it is disposed, for example through slot 9.
        /// </summary>
        static RegistryKey CreateRegKey(RegistryKey a, string b) => a.CreateSubKey(b);
        /// <summary>
        /// SetValue picks the registry value kind from the object's runtime type, so an int is
        /// written as a DWORD and a string as REG_SZ.
        /// </summary>
        static void SetRegVal(RegistryKey a, string b, object c) => a.SetValue(b, c);
        /// <summary>
        /// Takes any IDisposable, so one slot can close keys from slot 7 or slot 13. A null
        /// argument throws, so a null from slot 13 has to be checked before closing.
        /// </summary>
        static void CloseRegHandle(IDisposable a) => a.Dispose();
        /// <summary>
        /// Calls RestartExplorerNew on the optimizePRO instance passed in, since a static slot has
        /// no instance of its own.
        /// </summary>
        static void RestartExplorer(optimizePRO a) => a.RestartExplorerNew();
        static string ConcatPath(string a, string b) => a + b;
        /// <summary>
        /// With c false, a missing subkey is ignored; with c true, DeleteSubKeyTree throws
        /// ArgumentException when the subkey is absent.
        /// </summary>
        static void DelRegTree(RegistryKey a, string b, bool c) => a.DeleteSubKeyTree(b, c);
        /// <summary>
        /// OpenSubKey with only a name opens the key read-only and returns null when it does not
        /// exist.
        /// </summary>
        static RegistryKey RetRegHandle(RegistryKey a, string b) => a.OpenSubKey(b);
        /// <summary>
        /// Returns null when the value name does not exist under the key.
        /// </summary>
        static object GetRegVal(RegistryKey a, string b) => a.GetValue(b);
        static bool IsNullOrEmptyValue(string a) => string.IsNullOrEmpty(a);

        static unsafe void InitCallTableRegistry()
        {
            // Sixteen slots, ordered exactly as the wrappers above are declared, so index n
            // matches the n-th wrapper in this group.
            ConcurrentSchedulerAuditRule = new nint[16];
            ConcurrentSchedulerAuditRule[0] = (nint)(delegate*<string>)(&GetExplorerUserSid);
            ConcurrentSchedulerAuditRule[1] = (nint)(delegate*<string, bool>)(&IsNullOrEmptyText);
            ConcurrentSchedulerAuditRule[2] = (nint)(delegate*<string, string, string>)(&Concat2);
            ConcurrentSchedulerAuditRule[3] = (nint)(delegate*<string, string, bool>)(&TextEquals);
            ConcurrentSchedulerAuditRule[4] = (nint)(delegate*<string[]>)(&GetClassicMenuClsids);
            ConcurrentSchedulerAuditRule[5] = (nint)(delegate*<RegistryKey>)(&UsersHive);
            ConcurrentSchedulerAuditRule[6] = (nint)(delegate*<string, string, string, string>)(&Concat3);
            ConcurrentSchedulerAuditRule[7] = (nint)(delegate*<RegistryKey, string, RegistryKey>)(&CreateRegKey);
            // Wrappers that return nothing are stored with a void return type, and the reader must
            // cast back to that same void signature.
            ConcurrentSchedulerAuditRule[8] = (nint)(delegate*<RegistryKey, string, object, void>)(&SetRegVal);
            ConcurrentSchedulerAuditRule[9] = (nint)(delegate*<IDisposable, void>)(&CloseRegHandle);
            ConcurrentSchedulerAuditRule[10] = (nint)(delegate*<optimizePRO, void>)(&RestartExplorer);
            ConcurrentSchedulerAuditRule[11] = (nint)(delegate*<string, string, string>)(&ConcatPath);
            ConcurrentSchedulerAuditRule[12] = (nint)(delegate*<RegistryKey, string, bool, void>)(&DelRegTree);
            ConcurrentSchedulerAuditRule[13] = (nint)(delegate*<RegistryKey, string, RegistryKey>)(&RetRegHandle);
            ConcurrentSchedulerAuditRule[14] = (nint)(delegate*<RegistryKey, string, object>)(&GetRegVal);
            ConcurrentSchedulerAuditRule[15] = (nint)(delegate*<string, bool>)(&IsNullOrEmptyValue);
        }

        /// <summary>
        /// Takes a process name without the .exe extension and returns an empty array, not null,
        /// when none is running.
        /// </summary>
        static Process[] GetProcessesNamed(string a) => Process.GetProcessesByName(a);
        static void KillProcess(Process a) => a.Kill();
        /// <summary>
        /// Process.Start with a file name can return null when no new process is started, so the
        /// result may be null.
        /// </summary>
        static Process StartProcess(string a) => Process.Start(a);

        static unsafe void InitCallTableProcess()
        {
            // Three slots in declaration order: look up processes by name, kill one, and start
            // one.
            AssemblyDirectoryParallel = new nint[3];
            AssemblyDirectoryParallel[0] = (nint)(delegate*<string, Process[]>)(&GetProcessesNamed);
            AssemblyDirectoryParallel[1] = (nint)(delegate*<Process, void>)(&KillProcess);
            AssemblyDirectoryParallel[2] = (nint)(delegate*<string, Process>)(&StartProcess);
        }

        static OptimizePC NewOptimizerShell() => new OptimizePC();
        static bool EqualsShell(string a, string b) => a == b;
        /// <summary>
        /// Unlike ExecuteShell at slot 6, this goes through CMD_exe. The two share a signature, so
        /// only the index tells them apart.
        /// </summary>
        static string RunCmdShell(OptimizePC a, string b, bool c) => a.CMD_exe(b, c);
        static Process[] GetProcessesShell(string a) => Process.GetProcessesByName(a);
        static void KillProcessShell(Process a) => a.Kill();
        static Process StartProcessShell(string a) => Process.Start(a);
        static string ExecuteShell(OptimizePC a, string b, bool c) => a.ExecuteCommand(b, c);
        static bool ContainsShell(string a, string b) => a.Contains(b);

        static unsafe void InitCallTableShell()
        {
            // Eight slots mixing optimizer, process and string calls. Slots 3 to 5 repeat the
            // process table's operations at different indices.
            CommonStartMenugetKeyAlgorithm = new nint[8];
            CommonStartMenugetKeyAlgorithm[0] = (nint)(delegate*<OptimizePC>)(&NewOptimizerShell);
            CommonStartMenugetKeyAlgorithm[1] = (nint)(delegate*<string, string, bool>)(&EqualsShell);
            CommonStartMenugetKeyAlgorithm[2] = (nint)(delegate*<OptimizePC, string, bool, string>)(&RunCmdShell);
            CommonStartMenugetKeyAlgorithm[3] = (nint)(delegate*<string, Process[]>)(&GetProcessesShell);
            CommonStartMenugetKeyAlgorithm[4] = (nint)(delegate*<Process, void>)(&KillProcessShell);
            CommonStartMenugetKeyAlgorithm[5] = (nint)(delegate*<string, Process>)(&StartProcessShell);
            CommonStartMenugetKeyAlgorithm[6] = (nint)(delegate*<OptimizePC, string, bool, string>)(&ExecuteShell);
            CommonStartMenugetKeyAlgorithm[7] = (nint)(delegate*<string, string, bool>)(&ContainsShell);
        }
    }
}
