/*
 * Builds lookup tables of function pointers to small static wrappers around file, registry, WMI,
 * process, XML, text-encoding, backup-catalog, logging and async calls, so that other code can
 * call them by array slot. Each Init method allocates its array at a fixed length and stores
 * method addresses as nint values. A caller must cast a slot back to the exact delegate* signature
 * it was filled with. The awaitable wrappers split one await into four steps: start the task,
 * apply ConfigureAwait, get the awaiter, read the result. The file also defines a resolved-config
 * record and a JSON-mapped alias entry, and turns off two nullable-reference warnings for the
 * whole file.
 */
#pragma warning disable CS8601, CS8612

using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Net.NetworkInformation;
using System.Text.Json.Serialization;
using System.IO;
using H.NotifyIcon.EfficiencyMode;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32.TaskScheduler;
using static lanneren.Engine.optimizeGraphics;
using Windows.UI;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using System.Management;
using System.Xml;
using System.Diagnostics.Metrics;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Security.Cryptography.X509Certificates;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Text;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Windows.Media.Protection.PlayReady;
using Microsoft.UI.Text;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Diagnostics.Eventing.Reader;
using lanneren.Core;
using lanneren.Core.Compat;
namespace lanneren.Engine
{
    public partial class optimizeGames
    {
        /// <summary>
        /// Calls ToString on the value, so a null argument throws NullReferenceException instead of
        /// giving an empty string.
        /// </summary>
        private static string ObjectToString(object value) => value.ToString();

        /// <summary>
        /// Encoding.UTF8 carries a byte-order mark as its preamble, so text written with it through
        /// File.WriteAllText begins with that mark.
        /// </summary>
        private static Encoding GetWriteEncoding() => Encoding.UTF8;

        /// <summary>
        /// Creates the file or overwrites it completely; no existing content is kept.
        /// </summary>
        private static void WriteAllTextWithEncoding(string path, string contents, Encoding encoding)
            => File.WriteAllText(path, contents, encoding);

        /// <summary>
        /// Static adapter that gives the instance method SyncBackupGameNamesIndex an address that
        /// can go into a table: the instance is passed as the first argument. Its body is the same
        /// as InvokeSyncBackupGameNamesIndex, but only this one is stored in PushRangegetMethod
        /// here.
        /// </summary>
        private static void CallSyncBackupGameNamesIndex(optimizeGames owner, string gameName, string action, string osPlatform)
            => owner.SyncBackupGameNamesIndex(gameName, action, osPlatform);

        /// <summary>
        /// Fills PushRangegetMethod with a single entry, so slot 0 is the only valid index.
        /// </summary>
        private static unsafe void InitSyncBackupTable()
        {
            PushRangegetMethod = new nint[1];
            // The cast fixes the call signature as (optimizeGames, string, string, string)
            // returning void. A caller has to cast the slot back to exactly this type, because
            // calling through a mismatched function-pointer type is undefined.
            PushRangegetMethod[0] = (nint)(delegate*<optimizeGames, string, string, string, void>)(&CallSyncBackupGameNamesIndex);
        }

        /// <summary>
        /// Reads the owner's mainfolderofapp field directly, so a null owner throws.
        /// </summary>
        private static string GetMainFolder(optimizeGames owner) => owner.mainfolderofapp;

        /// <summary>
        /// Path.Combine returns the right part alone when it is rooted, for example combining
        /// C:\app with D:\x gives D:\x, so the left folder is dropped.
        /// </summary>
        private static string CombinePath(string left, string right) => System.IO.Path.Combine(left, right);

        /// <summary>
        /// The string == operator compares ordinally and case-sensitively: "Game" and "game" are
        /// unequal, and two nulls count as equal.
        /// </summary>
        private static bool StringEquals(string left, string right) => left == right;

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders and returns the
        /// existing directory without error if it is already there.
        /// </summary>
        private static DirectoryInfo CreateDirectory(string path) => Directory.CreateDirectory(path);

        /// <summary>
        /// Local time, not UTC, so any timestamp built from it follows the machine's time zone.
        /// </summary>
        private static DateTime GetNow() => DateTime.Now;

        /// <summary>
        /// The ref parameter avoids copying the DateTime struct; formatting uses the current
        /// culture for any culture-sensitive parts of the format string.
        /// </summary>
        private static string FormatDateTime(ref DateTime value, string format) => value.ToString(format);

        /// <summary>
        /// String concatenation treats null as empty, so ConcatThree("a", null, "b") yields "ab"
        /// rather than throwing.
        /// </summary>
        private static string ConcatThree(string first, string second, string third) => first + second + third;

        private static bool FileExists(string path) => File.Exists(path);

        /// <summary>
        /// DateTime is immutable: the result is a new value, and the variable passed by ref stays
        /// unchanged. Adding 90 gives a value one minute and thirty seconds later.
        /// </summary>
        private static DateTime AddSeconds(ref DateTime value, double seconds) => value.AddSeconds(seconds);

        /// <summary>
        /// File.SetAttributes replaces the whole attribute set instead of adding flags, so passing
        /// only ReadOnly clears attributes such as Hidden.
        /// </summary>
        private static void SetFileAttributes(string path, FileAttributes attributes) => File.SetAttributes(path, attributes);

        /// <summary>
        /// With overwrite false, File.Copy throws IOException when the destination already exists;
        /// with true, the destination is replaced.
        /// </summary>
        private static void CopyFile(string source, string destination, bool overwrite) => File.Copy(source, destination, overwrite);

        /// <summary>
        /// This getter and the next read static state on GConfigBackupContext, so each value is
        /// shared by every optimizeGames instance.
        /// </summary>
        private static string GetCurrentSessionId() => lanneren.Services.GConfig.GConfigBackupContext.CurrentSessionId;

        private static string GetCurrentSource() => lanneren.Services.GConfig.GConfigBackupContext.CurrentSource;

        /// <summary>
        /// Null, empty and whitespace-only values all count as blank; for example a session id of
        /// three spaces is blank.
        /// </summary>
        private static bool IsBlank(string value) => string.IsNullOrWhiteSpace(value);

        private static string CreateSessionId() => lanneren.Services.GConfig.GConfigBackupContext.CreateSessionId();

        /// <summary>
        /// Forwards its seven string arguments to GConfigBackupCatalog.EnsureSession in the same
        /// order. Every parameter is a string, so two swapped arguments still compile and reach the
        /// catalog in the wrong positions.
        /// </summary>
        private static void EnsureBackupSession(string gameName, string sessionId, string source, string rootFolder, string platform, string path, string kind)
            => lanneren.Services.GConfig.GConfigBackupCatalog.EnsureSession(gameName, sessionId, source, rootFolder, platform, path, kind);

        /// <summary>
        /// Same argument order as EnsureBackupSession plus a trailing reason string, forwarded
        /// unchanged to GConfigBackupCatalog.RegisterBackupFile.
        /// </summary>
        private static void RegisterBackupFile(string gameName, string sessionId, string source, string rootFolder, string platform, string path, string kind, string reason)
            => lanneren.Services.GConfig.GConfigBackupCatalog.RegisterBackupFile(gameName, sessionId, source, rootFolder, platform, path, kind, reason);

        private static void InvokeSyncBackupGameNamesIndex(optimizeGames owner, string gameName, string action, string osPlatform)
            => owner.SyncBackupGameNamesIndex(gameName, action, osPlatform);

        /// <summary>
        /// First of four steps that together stand in for awaiting GetModListAsync: start the task,
        /// configure it, get its awaiter, read its result. The same pattern repeats for the other
        /// async wrappers below.
        /// </summary>
        private static Task<string[]> CallGetModListAsync(optimizeGames owner, string driveFolderId, string listFileName)
            => owner.GetModListAsync(driveFolderId, listFileName);

        /// <summary>
        /// Passing false lets the continuation resume on any thread instead of the captured
        /// context; ConfigureAwait returns a struct and does not change the task.
        /// </summary>
        private static ConfiguredTaskAwaitable<string[]> ConfigureModListTask(Task<string[]> task, bool continueOnCapturedContext)
            => task.ConfigureAwait(continueOnCapturedContext);

        /// <summary>
        /// The awaitable is taken by ref so the struct is not copied on each call.
        /// </summary>
        private static ConfiguredTaskAwaitable<string[]>.ConfiguredTaskAwaiter GetModListAwaiter(ref ConfiguredTaskAwaitable<string[]> awaitable)
            => awaitable.GetAwaiter();

        /// <summary>
        /// If the task has not finished, GetResult waits for it. A faulted task rethrows its first
        /// exception directly rather than wrapped in an AggregateException.
        /// </summary>
        private static string[] GetModListResult(ref ConfiguredTaskAwaitable<string[]>.ConfiguredTaskAwaiter awaiter)
            => awaiter.GetResult();

        /// <summary>
        /// The three strings go to SingleModInfoAsync positionally, unchanged; the configure,
        /// awaiter and result helpers after it follow the four-step pattern above for a Task of
        /// string.
        /// </summary>
        private static Task<string> CallSingleModInfoAsync(optimizeGames owner, string first, string second, string third)
            => owner.SingleModInfoAsync(first, second, third);

        private static ConfiguredTaskAwaitable<string> ConfigureSingleModInfoTask(Task<string> task, bool continueOnCapturedContext)
            => task.ConfigureAwait(continueOnCapturedContext);

        private static ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter GetSingleModInfoAwaiter(ref ConfiguredTaskAwaitable<string> awaitable)
            => awaitable.GetAwaiter();

        private static string GetSingleModInfoResult(ref ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter awaiter)
            => awaiter.GetResult();

        private static string TrimText(string value) => value.Trim();

        /// <summary>
        /// Lower-cases with invariant culture rules, so the output does not change with the user's
        /// locale, for example with the Turkish dotted and dotless i.
        /// </summary>
        private static string ToLowerText(string value) => value.ToLowerInvariant();

        /// <summary>
        /// Ordinal, case-sensitive replacement of every occurrence; an empty oldValue throws
        /// ArgumentException and a null newValue removes the matches.
        /// </summary>
        private static string ReplaceText(string value, string oldValue, string newValue) => value.Replace(oldValue, newValue);

        private static bool TextEquals(string left, string right) => left == right;

        /// <summary>
        /// Plain concatenation with no separator is inserted, so any backslash between registry
        /// path segments has to be in one of the parts.
        /// </summary>
        private static string ConcatRegistryPath(string first, string second, string third) => first + second + third;

        private static RegistryKey GetLocalMachineKey() => Microsoft.Win32.Registry.LocalMachine;

        /// <summary>
        /// RegistryKey.OpenSubKey returns null when the subkey does not exist, so callers must
        /// check the result before using it.
        /// </summary>
        private static RegistryKey OpenRegistrySubKey(RegistryKey key, string name, bool writable) => key.OpenSubKey(name, writable);

        /// <summary>
        /// Opens the subkey if it exists and creates it otherwise, returning a writable key in both
        /// cases.
        /// </summary>
        private static RegistryKey CreateRegistrySubKey(RegistryKey key, string name) => key.CreateSubKey(name);

        /// <summary>
        /// Removes the subkey and all of its descendants; this overload throws when the named
        /// subkey is missing.
        /// </summary>
        private static void DeleteRegistrySubKeyTree(RegistryKey key, string name) => key.DeleteSubKeyTree(name);

        /// <summary>
        /// The explicit RegistryValueKind controls the stored type; a value that cannot be
        /// converted to that kind causes an ArgumentException.
        /// </summary>
        private static void SetRegistryValue(RegistryKey key, string name, object value, RegistryValueKind kind) => key.SetValue(name, value, kind);

        private static void CloseRegistryKey(RegistryKey key) => key.Close();

        /// <summary>
        /// Fills MakeGenericMethodUnsafeQueueNativeOverlapped with eleven slots. Slots 0 to 4 hold
        /// text helpers (trim, lower, replace, compare, concatenate); slots 5 to 10 hold registry
        /// steps from getting HKEY_LOCAL_MACHINE through opening, creating, deleting and writing to
        /// closing a key.
        /// </summary>
        private static unsafe void InitRegistryTable()
        {
            MakeGenericMethodUnsafeQueueNativeOverlapped = new nint[11];
            MakeGenericMethodUnsafeQueueNativeOverlapped[0] = (nint)(delegate*<string, string>)(&TrimText);
            MakeGenericMethodUnsafeQueueNativeOverlapped[1] = (nint)(delegate*<string, string>)(&ToLowerText);
            MakeGenericMethodUnsafeQueueNativeOverlapped[2] = (nint)(delegate*<string, string, string, string>)(&ReplaceText);
            MakeGenericMethodUnsafeQueueNativeOverlapped[3] = (nint)(delegate*<string, string, bool>)(&TextEquals);
            // Slot 4 has the same signature as slot 2, (string, string, string) to string, so
            // putting the wrong index here still casts cleanly while running the other method.
            MakeGenericMethodUnsafeQueueNativeOverlapped[4] = (nint)(delegate*<string, string, string, string>)(&ConcatRegistryPath);
            MakeGenericMethodUnsafeQueueNativeOverlapped[5] = (nint)(delegate*<RegistryKey>)(&GetLocalMachineKey);
            MakeGenericMethodUnsafeQueueNativeOverlapped[6] = (nint)(delegate*<RegistryKey, string, bool, RegistryKey>)(&OpenRegistrySubKey);
            MakeGenericMethodUnsafeQueueNativeOverlapped[7] = (nint)(delegate*<RegistryKey, string, RegistryKey>)(&CreateRegistrySubKey);
            MakeGenericMethodUnsafeQueueNativeOverlapped[8] = (nint)(delegate*<RegistryKey, string, void>)(&DeleteRegistrySubKeyTree);
            MakeGenericMethodUnsafeQueueNativeOverlapped[9] = (nint)(delegate*<RegistryKey, string, object, RegistryValueKind, void>)(&SetRegistryValue);
            MakeGenericMethodUnsafeQueueNativeOverlapped[10] = (nint)(delegate*<RegistryKey, void>)(&CloseRegistryKey);
        }

        /// <summary>
        /// Async wrappers for GetStartupCommandsAsync; the configure, awaiter and result helpers
        /// that follow use the four-step pattern for a Task of bool.
        /// </summary>
        private static Task<bool> CallGetStartupCommandsAsync(optimizeGames owner, string filename)
            => owner.GetStartupCommandsAsync(filename);

        private static ConfiguredTaskAwaitable<bool> ConfigureStartupCommandsTask(Task<bool> task, bool continueOnCapturedContext)
            => task.ConfigureAwait(continueOnCapturedContext);

        private static ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter GetStartupCommandsAwaiter(ref ConfiguredTaskAwaitable<bool> awaitable)
            => awaitable.GetAwaiter();

        private static bool GetStartupCommandsResult(ref ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter awaiter)
            => awaiter.GetResult();

        /// <summary>
        /// Same four-step shape, but aimed at GetStartupCommandsOLDAsync; both methods take one
        /// filename and yield a bool.
        /// </summary>
        private static Task<bool> CallGetStartupCommandsOldAsync(optimizeGames owner, string filename)
            => owner.GetStartupCommandsOLDAsync(filename);

        private static ConfiguredTaskAwaitable<bool> ConfigureStartupCommandsOldTask(Task<bool> task, bool continueOnCapturedContext)
            => task.ConfigureAwait(continueOnCapturedContext);

        private static ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter GetStartupCommandsOldAwaiter(ref ConfiguredTaskAwaitable<bool> awaitable)
            => awaitable.GetAwaiter();

        private static bool GetStartupCommandsOldResult(ref ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter awaiter)
            => awaiter.GetResult();

        /// <summary>
        /// Passes the api string to GetStartupCommandsStringAsync; its helpers below use the
        /// four-step pattern for a Task of string.
        /// </summary>
        private static Task<string> CallGetStartupCommandsStringAsync(optimizeGames owner, string api)
            => owner.GetStartupCommandsStringAsync(api);

        private static ConfiguredTaskAwaitable<string> ConfigureStartupCommandsStringTask(Task<string> task, bool continueOnCapturedContext)
            => task.ConfigureAwait(continueOnCapturedContext);

        private static ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter GetStartupCommandsStringAwaiter(ref ConfiguredTaskAwaitable<string> awaitable)
            => awaitable.GetAwaiter();

        private static string GetStartupCommandsStringResult(ref ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter awaiter)
            => awaiter.GetResult();

        private static Encoding GetUtf8Encoding() => Encoding.UTF8;

        /// <summary>
        /// Encoding.Unicode is UTF-16 little-endian, and the next getter returns the big-endian
        /// UTF-16 form.
        /// </summary>
        private static Encoding GetUnicodeEncoding() => Encoding.Unicode;

        private static Encoding GetBigEndianUnicodeEncoding() => Encoding.BigEndianUnicode;

        /// <summary>
        /// Fills setModeHandleRef so that index 0 is UTF-8, 1 is UTF-16 LE and 2 is UTF-16 BE;
        /// callers pick an encoding by index.
        /// </summary>
        private static unsafe void InitEncodingTable()
        {
            setModeHandleRef = new nint[3];
            setModeHandleRef[0] = (nint)(delegate*<Encoding>)(&GetUtf8Encoding);
            setModeHandleRef[1] = (nint)(delegate*<Encoding>)(&GetUnicodeEncoding);
            setModeHandleRef[2] = (nint)(delegate*<Encoding>)(&GetBigEndianUnicodeEncoding);
        }

        /// <summary>
        /// The query string is passed unchanged to WMI through System.Management; nothing runs
        /// until Get is called.
        /// </summary>
        private static ManagementObjectSearcher CreateSearcher(string query) => new ManagementObjectSearcher(query);

        private static ManagementObjectCollection GetSearchResults(ManagementObjectSearcher searcher) => searcher.Get();

        /// <summary>
        /// A WMI enumerator starts before the first item, so MoveNextObject has to return true
        /// before GetCurrentObject is read.
        /// </summary>
        private static ManagementObjectCollection.ManagementObjectEnumerator GetResultsEnumerator(ManagementObjectCollection results)
            => results.GetEnumerator();

        private static ManagementBaseObject GetCurrentObject(ManagementObjectCollection.ManagementObjectEnumerator enumerator)
            => enumerator.Current;

        /// <summary>
        /// Reads a WMI property by name as object; the value can be null, which the ToString
        /// wrappers below do not handle.
        /// </summary>
        private static object GetPropertyValue(ManagementBaseObject item, string propertyName) => item[propertyName];

        /// <summary>
        /// Calls ToString on the WMI value, so a null property throws NullReferenceException.
        /// </summary>
        private static string PropertyToString(object value) => value.ToString();

        /// <summary>
        /// Does the same as GetPropertyValue; it exists so the table can have a second slot for the
        /// second property read per object.
        /// </summary>
        private static object GetSecondPropertyValue(ManagementBaseObject item, string propertyName) => item[propertyName];

        private static string SecondPropertyToString(object value) => value.ToString();

        /// <summary>
        /// Passes the name to GpuDisplayPicker.IsNvidia and returns its answer unchanged.
        /// </summary>
        private static bool IsNvidiaGpu(string name) => GpuDisplayPicker.IsNvidia(name);

        private static bool MoveNextObject(ManagementObjectCollection.ManagementObjectEnumerator enumerator) => enumerator.MoveNext();

        /// <summary>
        /// This and DisposeSearcher both take any IDisposable, so the table keeps separate slots
        /// for freeing the enumerator and the searcher.
        /// </summary>
        private static void DisposeEnumerator(IDisposable disposable) => disposable.Dispose();

        private static void DisposeSearcher(IDisposable disposable) => disposable.Dispose();

        /// <summary>
        /// The next three wrappers give the error path its steps: take the exception message,
        /// prepend a prefix, write the line to standard output.
        /// </summary>
        private static string GetGpuQueryErrorMessage(Exception ex) => ex.Message;

        private static string ConcatGpuMessage(string left, string right) => left + right;

        private static void WriteGpuLog(string message) => Console.WriteLine(message);

        /// <summary>
        /// Fills YearDateSepGetSerializedString with the fifteen steps of a WMI GPU query: search
        /// (0 to 2), read each object and its two properties (3 to 7), test for NVIDIA (8), advance
        /// (9), clean up (10 and 11), and log failures (12 to 14).
        /// </summary>
        private static unsafe void InitGpuQueryTable()
        {
            YearDateSepGetSerializedString = new nint[15];
            YearDateSepGetSerializedString[0] = (nint)(delegate*<string, ManagementObjectSearcher>)(&CreateSearcher);
            YearDateSepGetSerializedString[1] = (nint)(delegate*<ManagementObjectSearcher, ManagementObjectCollection>)(&GetSearchResults);
            YearDateSepGetSerializedString[2] = (nint)(delegate*<ManagementObjectCollection, ManagementObjectCollection.ManagementObjectEnumerator>)(&GetResultsEnumerator);
            YearDateSepGetSerializedString[3] = (nint)(delegate*<ManagementObjectCollection.ManagementObjectEnumerator, ManagementBaseObject>)(&GetCurrentObject);
            // Slots 4 and 6, and slots 5 and 7, hold different methods that do the same work, so
            // either index of a pair gives the same result.
            YearDateSepGetSerializedString[4] = (nint)(delegate*<ManagementBaseObject, string, object>)(&GetPropertyValue);
            YearDateSepGetSerializedString[5] = (nint)(delegate*<object, string>)(&PropertyToString);
            YearDateSepGetSerializedString[6] = (nint)(delegate*<ManagementBaseObject, string, object>)(&GetSecondPropertyValue);
            YearDateSepGetSerializedString[7] = (nint)(delegate*<object, string>)(&SecondPropertyToString);
            YearDateSepGetSerializedString[8] = (nint)(delegate*<string, bool>)(&IsNvidiaGpu);
            YearDateSepGetSerializedString[9] = (nint)(delegate*<ManagementObjectCollection.ManagementObjectEnumerator, bool>)(&MoveNextObject);
            YearDateSepGetSerializedString[10] = (nint)(delegate*<IDisposable, void>)(&DisposeEnumerator);
            YearDateSepGetSerializedString[11] = (nint)(delegate*<IDisposable, void>)(&DisposeSearcher);
            YearDateSepGetSerializedString[12] = (nint)(delegate*<Exception, string>)(&GetGpuQueryErrorMessage);
            YearDateSepGetSerializedString[13] = (nint)(delegate*<string, string, string>)(&ConcatGpuMessage);
            YearDateSepGetSerializedString[14] = (nint)(delegate*<string, void>)(&WriteGpuLog);
        }

        /// <summary>
        /// Boxes the int inside a one-element nullable array returned as object; for example 5
        /// becomes an int?[] whose only element is 5.
        /// </summary>
        private static object WrapInNullableArray(int value) => new int?[] { value };

        /// <summary>
        /// The name has no .exe extension, for example "notepad"; when nothing matches, the result
        /// is an empty array rather than null.
        /// </summary>
        private static Process[] GetProcessesByName(string name) => Process.GetProcessesByName(name);

        private static void KillProcess(Process process) => process.Kill();

        /// <summary>
        /// Fills PrepareApplicationStatesetPolicyStatement with two slots: 0 finds processes by
        /// name and 1 ends one process, so a caller loops slot 1 over the array from slot 0.
        /// </summary>
        private static unsafe void InitProcessTable()
        {
            PrepareApplicationStatesetPolicyStatement = new nint[2];
            PrepareApplicationStatesetPolicyStatement[0] = (nint)(delegate*<string, Process[]>)(&GetProcessesByName);
            PrepareApplicationStatesetPolicyStatement[1] = (nint)(delegate*<Process, void>)(&KillProcess);
        }

        private static XmlDocument CreateXmlDocument() => new XmlDocument();

        /// <summary>
        /// XmlDocument.Load with a path reads the file's bytes and picks the encoding from its
        /// byte-order mark or XML declaration.
        /// </summary>
        private static void LoadXmlFile(XmlDocument document, string path) => document.Load(path);

        /// <summary>
        /// SelectSingleNode returns null when the XPath matches nothing, and GetXmlInnerText then
        /// throws on that null node.
        /// </summary>
        private static XmlNode SelectXmlNode(XmlNode node, string xpath) => node.SelectSingleNode(xpath);

        /// <summary>
        /// InnerText joins the text of all descendant nodes, so for a node with child elements it
        /// returns their text run together.
        /// </summary>
        private static string GetXmlInnerText(XmlNode node) => node.InnerText;

        private static string TrimXmlText(string value) => value.Trim();

        /// <summary>
        /// Fills NestedPublicAssume with five slots in call order: create document, load file,
        /// select node, read inner text, trim.
        /// </summary>
        private static unsafe void InitXmlTable()
        {
            NestedPublicAssume = new nint[5];
            NestedPublicAssume[0] = (nint)(delegate*<XmlDocument>)(&CreateXmlDocument);
            NestedPublicAssume[1] = (nint)(delegate*<XmlDocument, string, void>)(&LoadXmlFile);
            NestedPublicAssume[2] = (nint)(delegate*<XmlNode, string, XmlNode>)(&SelectXmlNode);
            NestedPublicAssume[3] = (nint)(delegate*<XmlNode, string>)(&GetXmlInnerText);
            NestedPublicAssume[4] = (nint)(delegate*<string, string>)(&TrimXmlText);
        }

        private static string ConcatXmlLogMessage(string left, string right) => left + right;

        private static void WriteXmlLog(string message) => Console.WriteLine(message);

        private static XmlDocument CreateUnicodeXmlDocument() => new XmlDocument();

        private static Encoding GetXmlReaderEncoding() => Encoding.Unicode;

        /// <summary>
        /// This StreamReader constructor still checks byte-order marks, so a BOM in the file wins
        /// over the given encoding; without a BOM, the reader decodes with the encoding passed in.
        /// </summary>
        private static StreamReader CreateStreamReader(string path, Encoding encoding) => new StreamReader(path, encoding);

        /// <summary>
        /// When loading from a TextReader, the document takes text already decoded by the reader,
        /// so an encoding named in the file's XML declaration does not change how it is read.
        /// </summary>
        private static void LoadXmlFromReader(XmlDocument document, TextReader reader) => document.Load(reader);

        /// <summary>
        /// Slot 6 must run after slot 5 has consumed the reader; disposing it earlier leaves Load
        /// reading from a closed stream.
        /// </summary>
        private static void DisposeReader(IDisposable disposable) => disposable.Dispose();

        private static XmlNode SelectUnicodeXmlNode(XmlNode node, string xpath) => node.SelectSingleNode(xpath);

        private static string GetUnicodeXmlInnerText(XmlNode node) => node.InnerText;

        private static string TrimUnicodeXmlText(string value) => value.Trim();

        private static string GetXmlErrorMessage(Exception ex) => ex.Message;

        /// <summary>
        /// Fills PageUpIGetProxyTarget with eleven slots: logging (0 and 1), reading an XML file as
        /// UTF-16 through a StreamReader (2 to 6), extracting trimmed node text (7 to 9), and the
        /// exception message for the error path (10).
        /// </summary>
        private static unsafe void InitUnicodeXmlTable()
        {
            PageUpIGetProxyTarget = new nint[11];
            PageUpIGetProxyTarget[0] = (nint)(delegate*<string, string, string>)(&ConcatXmlLogMessage);
            PageUpIGetProxyTarget[1] = (nint)(delegate*<string, void>)(&WriteXmlLog);
            PageUpIGetProxyTarget[2] = (nint)(delegate*<XmlDocument>)(&CreateUnicodeXmlDocument);
            PageUpIGetProxyTarget[3] = (nint)(delegate*<Encoding>)(&GetXmlReaderEncoding);
            PageUpIGetProxyTarget[4] = (nint)(delegate*<string, Encoding, StreamReader>)(&CreateStreamReader);
            PageUpIGetProxyTarget[5] = (nint)(delegate*<XmlDocument, TextReader, void>)(&LoadXmlFromReader);
            PageUpIGetProxyTarget[6] = (nint)(delegate*<IDisposable, void>)(&DisposeReader);
            PageUpIGetProxyTarget[7] = (nint)(delegate*<XmlNode, string, XmlNode>)(&SelectUnicodeXmlNode);
            PageUpIGetProxyTarget[8] = (nint)(delegate*<XmlNode, string>)(&GetUnicodeXmlInnerText);
            PageUpIGetProxyTarget[9] = (nint)(delegate*<string, string>)(&TrimUnicodeXmlText);
            PageUpIGetProxyTarget[10] = (nint)(delegate*<Exception, string>)(&GetXmlErrorMessage);
        }

        /// <summary>
        /// The next three wrappers back AttachedToParentPInvokeAttributes: concatenate three parts
        /// with no separator, replace text ordinally, and trim surrounding whitespace.
        /// </summary>
        private static string ConcatPathParts(string first, string second, string third) => first + second + third;

        private static string ReplacePathPart(string value, string oldValue, string newValue) => value.Replace(oldValue, newValue);

        private static string TrimPath(string value) => value.Trim();

        private static unsafe void InitPathTextTable()
        {
            AttachedToParentPInvokeAttributes = new nint[3];
            AttachedToParentPInvokeAttributes[0] = (nint)(delegate*<string, string, string, string>)(&ConcatPathParts);
            AttachedToParentPInvokeAttributes[1] = (nint)(delegate*<string, string, string, string>)(&ReplacePathPart);
            AttachedToParentPInvokeAttributes[2] = (nint)(delegate*<string, string>)(&TrimPath);
        }

        /// <summary>
        /// The daySpan integer goes straight to CheckIfNvidiaProfileIsUpdateAsync; the three
        /// helpers after it follow the four-step await pattern for a Task of bool.
        /// </summary>
        private static Task<bool> CallCheckIfNvidiaProfileIsUpdateAsync(optimizeGames owner, int daySpan)
            => owner.CheckIfNvidiaProfileIsUpdateAsync(daySpan);

        private static ConfiguredTaskAwaitable<bool> ConfigureProfileIsUpdateTask(Task<bool> task, bool continueOnCapturedContext)
            => task.ConfigureAwait(continueOnCapturedContext);

        private static ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter GetProfileIsUpdateAwaiter(ref ConfiguredTaskAwaitable<bool> awaitable)
            => awaitable.GetAwaiter();

        private static bool GetProfileIsUpdateResult(ref ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter awaiter)
            => awaiter.GetResult();

        /// <summary>
        /// Passes gameName, output and consoleName positionally to CheckIfNvidiaProfileUpdateAsync;
        /// the helpers below follow the same four-step pattern.
        /// </summary>
        private static Task<bool> CallCheckIfNvidiaProfileUpdateAsync(optimizeGames owner, string gameName, string output, string consoleName)
            => owner.CheckIfNvidiaProfileUpdateAsync(gameName, output, consoleName);

        private static ConfiguredTaskAwaitable<bool> ConfigureProfileUpdateTask(Task<bool> task, bool continueOnCapturedContext)
            => task.ConfigureAwait(continueOnCapturedContext);

        private static ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter GetProfileUpdateAwaiter(ref ConfiguredTaskAwaitable<bool> awaitable)
            => awaitable.GetAwaiter();

        private static bool GetProfileUpdateResult(ref ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter awaiter)
            => awaiter.GetResult();

        /// <summary>
        /// Hands the game name to LastOptimizedLog.Touch and returns nothing to the caller.
        /// </summary>
        private static void TouchLastOptimized(string gameName)
            => lanneren.Services.LastOptimizedLog.Touch(gameName);

        /// <summary>
        /// KeyGenerationFlagsConsole gets one slot, index 0, with signature string to void.
        /// </summary>
        private static unsafe void InitLastOptimizedTable()
        {
            KeyGenerationFlagsConsole = new nint[1];
            KeyGenerationFlagsConsole[0] = (nint)(delegate*<string, void>)(&TouchLastOptimized);
        }

        /// <summary>
        /// Looks the key up through TempDataVault.GetEntry and returns the entry unchanged,
        /// including a blank one, which IsEntryBlank can then detect.
        /// </summary>
        private static string GetVaultEntry(string key)
            => lanneren.Engine.Management.TempDataVault.GetEntry(key);

        private static bool IsEntryBlank(string value) => string.IsNullOrWhiteSpace(value);

        /// <summary>
        /// Array.Empty returns one shared cached instance, so no array is allocated, and callers
        /// must not expect a new array each time.
        /// </summary>
        private static string[] GetEmptyIds() => Array.Empty<string>();

        /// <summary>
        /// Forwards the limit to LastOptimizedLog.RecentIdsOldestFirst; the order of the returned
        /// ids comes from that method.
        /// </summary>
        private static string[] GetRecentIdsOldestFirst(int limit)
            => lanneren.Services.LastOptimizedLog.RecentIdsOldestFirst(limit);

        private static string GetVaultErrorMessage(Exception ex) => ex.Message;

        private static string ConcatVaultMessage(string left, string right) => left + right;

        private static void WriteVaultLog(string message) => Console.WriteLine(message);

        /// <summary>
        /// Fills LocalDataStoreMgrFire with seven slots: vault lookup (0), blank test (1), empty
        /// result (2), recent ids (3), and a log path made of exception message, concatenation and
        /// console output (4 to 6).
        /// </summary>
        private static unsafe void InitVaultTable()
        {
            LocalDataStoreMgrFire = new nint[7];
            LocalDataStoreMgrFire[0] = (nint)(delegate*<string, string>)(&GetVaultEntry);
            LocalDataStoreMgrFire[1] = (nint)(delegate*<string, bool>)(&IsEntryBlank);
            LocalDataStoreMgrFire[2] = (nint)(delegate*<string[]>)(&GetEmptyIds);
            LocalDataStoreMgrFire[3] = (nint)(delegate*<int, string[]>)(&GetRecentIdsOldestFirst);
            LocalDataStoreMgrFire[4] = (nint)(delegate*<Exception, string>)(&GetVaultErrorMessage);
            LocalDataStoreMgrFire[5] = (nint)(delegate*<string, string, string>)(&ConcatVaultMessage);
            LocalDataStoreMgrFire[6] = (nint)(delegate*<string, void>)(&WriteVaultLog);
        }

        /// <summary>
        /// Starts LastUpdatedGamesOptimizationsAsync; its three helpers follow the four-step
        /// pattern for a Task of string array, and the OLD variant below repeats the same shape.
        /// </summary>
        private static Task<string[]> CallLastUpdatedGamesOptimizationsAsync(optimizeGames owner)
            => owner.LastUpdatedGamesOptimizationsAsync();

        private static ConfiguredTaskAwaitable<string[]> ConfigureLastUpdatedTask(Task<string[]> task, bool continueOnCapturedContext)
            => task.ConfigureAwait(continueOnCapturedContext);

        private static ConfiguredTaskAwaitable<string[]>.ConfiguredTaskAwaiter GetLastUpdatedAwaiter(ref ConfiguredTaskAwaitable<string[]> awaitable)
            => awaitable.GetAwaiter();

        private static string[] GetLastUpdatedResult(ref ConfiguredTaskAwaitable<string[]>.ConfiguredTaskAwaiter awaiter)
            => awaiter.GetResult();

        private static Task<string[]> CallLastUpdatedGamesOptimizationsOldAsync(optimizeGames owner)
            => owner.LastUpdatedGamesOptimizationsOLDAsync();

        private static ConfiguredTaskAwaitable<string[]> ConfigureLastUpdatedOldTask(Task<string[]> task, bool continueOnCapturedContext)
            => task.ConfigureAwait(continueOnCapturedContext);

        private static ConfiguredTaskAwaitable<string[]>.ConfiguredTaskAwaiter GetLastUpdatedOldAwaiter(ref ConfiguredTaskAwaitable<string[]> awaitable)
            => awaitable.GetAwaiter();

        private static string[] GetLastUpdatedOldResult(ref ConfiguredTaskAwaitable<string[]>.ConfiguredTaskAwaiter awaiter)
            => awaiter.GetResult();

        /// <summary>
        /// Passes the game name and fallback string to GetBannerUrlAsync; the helpers after it
        /// follow the four-step pattern for a Task of string.
        /// </summary>
        private static Task<string> CallGetBannerUrlAsync(optimizeGames owner, string gameName, string fallback)
            => owner.GetBannerUrlAsync(gameName, fallback);

        private static ConfiguredTaskAwaitable<string> ConfigureBannerUrlTask(Task<string> task, bool continueOnCapturedContext)
            => task.ConfigureAwait(continueOnCapturedContext);

        private static ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter GetBannerUrlAwaiter(ref ConfiguredTaskAwaitable<string> awaitable)
            => awaitable.GetAwaiter();

        private static string GetBannerUrlResult(ref ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter awaiter)
            => awaiter.GetResult();

        private static bool IsMessageBlank(string message) => string.IsNullOrWhiteSpace(message);

        /// <summary>
        /// Hands the action to UiDispatcher.BeginInvoke; when the action runs depends on that
        /// dispatcher.
        /// </summary>
        private static void DispatchToUi(System.Action action) => UiDispatcher.BeginInvoke(action);

        /// <summary>
        /// Allocates five slots for
        /// AsyncCausalitySynchronousWorkGetUnmanagedThunkForManagedMethodPtr but fills only index 2
        /// (blank-message test) and index 4 (UI dispatch). Indices 0, 1 and 3 keep the default
        /// value of zero after this method runs.
        /// </summary>
        private static unsafe void InitUiMessageTable()
        {
            AsyncCausalitySynchronousWorkGetUnmanagedThunkForManagedMethodPtr = new nint[5];
            AsyncCausalitySynchronousWorkGetUnmanagedThunkForManagedMethodPtr[2] = (nint)(delegate*<string, bool>)(&IsMessageBlank);
            AsyncCausalitySynchronousWorkGetUnmanagedThunkForManagedMethodPtr[4] = (nint)(delegate*<System.Action, void>)(&DispatchToUi);
        }

        /// <summary>
        /// Holds the pieces of one configuration target: identifiers, a path type, the config data,
        /// registry and API locations, and flags for creating a missing target or searching
        /// folders.
        /// </summary>
        private sealed class GConfigResolvedItem
        {
            /// <summary>
            /// Declared nullable, so code reading Item has to handle the case where no
            /// ConfigItemGame is attached.
            /// </summary>
            public ConfigItemGame? Item;
            public string Gid;
            public string Filename;
            public string PathType;
            public string ConfigData;
            public string RegistryPath;
            public string ApiPath;
            /// <summary>
            /// Both flags default to false, so a new instance neither creates missing targets nor
            /// searches folders until one is set.
            /// </summary>
            public bool CreateIfMissing;
            public bool IsFolderSearch;
            /// <summary>
            /// Files and FolderChoices start as empty lists, so they are never null on a fresh
            /// instance; the string fields start as null.
            /// </summary>
            public List<string> Files = new();
            public List<lanneren.Services.GConfigFolderChoice> FolderChoices = new();
        }

        private partial class GameAliasEntry
        {
            /// <summary>
            /// System.Text.Json serializes only public properties by default, so this private field
            /// is left out of the JSON.
            /// </summary>
            private string _alias;

            /// <summary>
            /// JsonPropertyName is the System.Text.Json attribute and maps the JSON key "game_name"
            /// to Name. Newtonsoft.Json, also imported here, ignores this attribute and would use
            /// the key "Name".
            /// </summary>
            [JsonPropertyName("game_name")]
            public string Name { get; set; }
        }
    }
}
