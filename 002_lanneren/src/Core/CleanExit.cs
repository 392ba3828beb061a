/*
 * Manages per-tool desktop and Start-menu shortcuts whose arguments pick a tool at launch, hosts
 * the UI process's named-pipe server that answers JSON-line requests, and runs the ordered
 * shutdown of the process. Shortcut creation and restyling share the icon style kept in a text
 * file under the app data folder, and IconOrExe resolves each tool's artwork from that style,
 * falling back to the executable. UiPipeHost does nothing until Start; its accept loop hands each
 * connected pipe to a per-client task that reads one request per line, passes it to the injected
 * handler and writes one response line. ExitWithLog proceeds only on its first call, flushing data
 * and stopping services before Environment.Exit.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;
using System;
using lanneren.Core.Compat;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using lanneren.Engine.IPC;

namespace lanneren.Core
   {
   internal static partial class ToolShortcut
      {
      /// <summary>
      /// Prefix put before the tool id in shortcut arguments, giving e.g. "--tool dns";
      /// RestyleDesktop parses the same form back.
      /// </summary>
      public static string Arg = "--tool";
      /// <summary>
      /// Ordinal, case-sensitive ids accepted by Create and RestyleDesktop, so "DNS" does not match
      /// "dns".
      /// </summary>
      public static readonly System.Collections.Generic.IReadOnlySet<string> Ids
         = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
            {
            "browser", "uninstaller", "disk-analyzer", "process-killer", "task-manager",
            "ram-cleaner", "shader-cache", "window-zones", "restore-point", "crash-log", "dns"
            };


      // Icon artwork styles; each style is a folder of per-tool .ico files.
      public static readonly string[] Styles = { "windows", "windows-sw", "color", "dark" };
      public static string DefaultStyle = "windows";

      /// <summary>
      /// Leading text of shortcut titles and of the desktop file pattern RestyleDesktop enumerates,
      /// so only links whose names start with it are restyled.
      /// </summary>
      private static string Prefix = "LanneRen – ";
      /// <summary>
      /// App user model id stamped on both browser shortcuts through
      /// WindowIconHelper.CreateShortcut.
      /// </summary>
      public static string BrowserAppId = "MelteRa.LanneRen.Browser";
      private static string StyleFile
         => Path.Combine(AppPaths.Data, "shortcut-icons.txt");

      /// <summary>
      /// The getter reads the file on every access; a missing or unreadable file, or text not in
      /// Styles, yields "windows". The setter ignores names outside Styles and swallows write
      /// errors, so it only ever stores a listed style.
      /// </summary>
      public static string Style
         {
         get
            {
            try
               {
               // Trim drops surrounding whitespace such as a trailing newline, which would
               // otherwise fail the Styles lookup.
               string current = File.Exists(StyleFile)
                  ? File.ReadAllText(StyleFile).Trim()
                  : "";
               return Array.IndexOf(Styles, current) >= 0 ? current : "windows";
               }
            catch { return "windows"; }
            }
         set
            {
            if (Array.IndexOf(Styles, value) < 0)
               return;
            try
               {
               // The data folder is created first because File.WriteAllText does not create
               // missing directories.
               Directory.CreateDirectory(AppPaths.Data);
               File.WriteAllText(StyleFile, value);
               }
            catch { }
            }
         }

      // File path of the .ico artwork of a tool (id) in the given style.
      public static string IconPath(string id, string style)
         => Path.Combine(AppContext.BaseDirectory, "Assets",
                         "ShortcutIcons", style, id + ".ico");

      // Desktop shortcut file path for a tool title.
      public static string LinkPath(string title)
      {
         // Splitting on invalid file-name characters and concatenating the pieces removes them:
         // "Disk: Analyzer" splits into "Disk" and " Analyzer", giving "LanneRen – Disk
         // Analyzer.lnk".
         string file = "LanneRen – " + string.Concat(
            title.Split(Path.GetInvalidFileNameChars())).Trim();
         return Path.Combine(Desktop, file + ".lnk");
      }

      private static string Desktop
         => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

      // Creates the shortcut of one tool.
      public static bool Create(string id, string linkPath, string title)
      {
         // ProcessPath can be null; the empty string then makes Create return false, since the
         // executable is both the target and the icon fallback.
         string exe = Environment.ProcessPath ?? "";
         if (!Ids.Contains(id) || exe.Length == 0)
            return false;
         // The browser shortcut carries its own app user model id.
         if (id == "browser")
            return WindowIconHelper.CreateShortcut(
               linkPath, ToolShortcut.Arg + " " + id, IconOrExe(id, exe), Prefix + title, BrowserAppId);
         // Non-browser tools target this executable with "--tool <id>" as arguments, so a launch
         // from the shortcut opens that tool.
         return ShellHelper.TryCreateFileShortcut(
            linkPath, exe, ToolShortcut.Arg + " " + id, IconOrExe(id, exe), Prefix + title);
      }

      public static string BrowserIcon => IconPath("browser", "windows-sw");

      /// <summary>
      /// Writes a Start-menu link under Programs first, then the desktop link through Create; both
      /// are always attempted and the result is true only if both succeed. The menu link uses the
      /// fixed "windows-sw" artwork of BrowserIcon, while the desktop link follows the current
      /// Style.
      /// </summary>
      public static bool CreateBrowserShortcuts(string title)
      {
         bool menuOk = WindowIconHelper.CreateShortcut(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                         Prefix + title + ".lnk"),
            ToolShortcut.Arg + " " + "browser", BrowserIcon, Prefix + title, BrowserAppId);
         return Create("browser", LinkPath(title), title) && menuOk;
      }

      // Re-stamps every LanneRen tool shortcut already on the desktop to
      // the current `Style`, so switching styles also changes existing icons.
      public static int RestyleDesktop()
      {
         int done = 0;
         string exe = Environment.ProcessPath ?? "";
         try
            {
            // Only desktop files whose names begin with Prefix are considered, so other shortcuts
            // are untouched.
            foreach (string lnk in Directory.EnumerateFiles(Desktop, Prefix + "*.lnk"))
               {
               string args = ShellHelper.TryReadShortcutArguments(lnk) ?? "";
               // For "--tool dns", Substring(Arg.Length) gives " dns", trimmed to "dns"; arguments
               // without the "--tool " prefix become "", which is not in Ids, so that link is
               // skipped.
               string tool = args.StartsWith(Arg + " ", StringComparison.Ordinal) ? args.Substring(Arg.Length).Trim() : "";
               if (Ids.Contains(tool)
                  && ShellHelper.TrySetShortcutIcon(lnk, IconOrExe(tool, exe)))
                  done++;
               }
            }
         catch { /* Desktop missing / unreadable - nothing to restyle */ }
         // The shell is told to refresh only when at least one icon changed, so updated icons
         // appear without a restart.
         if (done > 0)
            ShellHelper.NotifyAssociationsChanged();
         return done;
      }

      /// <summary>
      /// Reads Style afresh on each call, so RestyleDesktop and Create pick up a newly set style
      /// right away.
      /// </summary>
      private static string IconOrExe(string id, string exe)
      {
         string ico = IconPath(id, Style);
         return File.Exists(ico) ? ico : exe;    // a missing artwork never breaks the shortcut
      }
      }


   // Hosts the named-pipe server inside the UI process. Clients connect to
   // "LanneRen.UI" and exchange JSON lines; each request goes to the handler.
   internal sealed class UiPipeHost : IDisposable
      {
      public static string PipeName = "LanneRen.UI";

      /// <summary>
      /// Called once per parsed request with the loop's token; any exception it throws is turned
      /// into an error response instead of ending the session.
      /// </summary>
      private readonly Func<PipeRequest, CancellationToken, Task<PipeResponse>> _handler;
      private CancellationTokenSource _cts;
      private Task _loop;

      public UiPipeHost(Func<PipeRequest, CancellationToken, Task<PipeResponse>> handler)
         => _handler = handler ?? throw new ArgumentNullException("handler");

      /// <summary>
      /// Cancelling the previous token source first stops an earlier accept loop and its client
      /// sessions before the new loop begins.
      /// </summary>
      public void Start()
      {
         _cts?.Cancel();
         _cts = new CancellationTokenSource();
         CancellationToken token = _cts.Token;
         _loop = Task.Run(() => AcceptLoopAsync(token), token);
      }

      /// <summary>
      /// Each NamedPipeServerStream serves a single client, so a fresh instance is made per
      /// connection and the loop continues straight after a connect; several clients can then be
      /// served at once, up to the limit of 10 instances set in CreateServer.
      /// </summary>
      private async Task AcceptLoopAsync(CancellationToken ct)
      {
         while (!ct.IsCancellationRequested)
            {
            NamedPipeServerStream server = null;
            try
               {
               server = CreateServer();
               await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
               // The client task is not awaited, so a slow client does not hold up the next
               // accept.
               _ = Task.Run(() => HandleClientAsync(server, ct), ct);     // pipe ownership passes to the handler
               continue;
               }
            catch (OperationCanceledException) { server?.Dispose(); break; }
            catch { server?.Dispose(); }   // failed accept: wait, then retry
            // The pause stops a tight retry spin when creating or accepting keeps failing, for
            // example while all 10 instances are in use.
            try { await Task.Delay(300, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            }
      }

      /// <summary>
      /// Windows SE_KERNEL_OBJECT object type and LABEL_SECURITY_INFORMATION flag, used by
      /// SetSecurityInfo to replace only the integrity label.
      /// </summary>
      private const int SeKernelObject = 6;
      private const uint LabelSecurityInformation = 16;

      [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
      private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
         string sddl, uint revision, out IntPtr sd, out uint size);

      [DllImport("advapi32.dll", SetLastError = true)]
      private static extern bool GetSecurityDescriptorSacl(
         IntPtr sd, out bool present, out IntPtr sacl, out bool defaulted);

      [DllImport("advapi32.dll", SetLastError = true)]
      private static extern uint SetSecurityInfo(
         IntPtr handle, int objectType, uint securityInfo,
         IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl);

      [DllImport("kernel32.dll")]
      private static extern IntPtr LocalFree(IntPtr mem);

      // Pipe ACL: authenticated users read/write, SYSTEM and Administrators full control.
      private static NamedPipeServerStream CreateServer()
      {
         var rules = new PipeSecurity();
         rules.AddAccessRule(new PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
               System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
         rules.AddAccessRule(new PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
               System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
         rules.AddAccessRule(new PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
               System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

         // TakeOwnership lets this process set a medium integrity label on the
         // pipe. If that access is denied, fall back to the ACL only.
         try
            {
            // Byte mode, asynchronous I/O, 4096-byte buffers and at most 10 instances;
            // TakeOwnership is requested on the handle because SetSecurityInfo needs that right to
            // change the label.
            var stream = NamedPipeServerStreamAcl.Create(PipeName,
               PipeDirection.InOut, 10,
               PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, rules,
               HandleInheritability.None, PipeAccessRights.TakeOwnership);
            TrySetMediumIntegrity(stream);
            return stream;
            }
         catch (UnauthorizedAccessException)
            {
            // Same pipe without the extra right; no label is applied in this path.
            return NamedPipeServerStreamAcl.Create(PipeName,
               PipeDirection.InOut, 10,
               PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, rules,
               HandleInheritability.None, 0);
            }
         }

      // Builds a mandatory-integrity label descriptor (ML;;NW;;;ME =
      // medium mandatory level, no-write-up) and applies it as the pipe's
      // SACL. Best-effort: any failure leaves the default label.
      private static void TrySetMediumIntegrity(NamedPipeServerStream server)
      {
         IntPtr sd = IntPtr.Zero;
         try
            {
            // Revision 1 is the SDDL revision; the descriptor is allocated by the system and
            // released with LocalFree in the finally block.
            if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
               "S:(ML;;NW;;;ME)", 1, out sd, out uint _))
               return;
            // The SACL pointer points into sd, so it stays valid only until sd is freed.
            if (!GetSecurityDescriptorSacl(sd, out bool hasSacl, out IntPtr sacl,
                  out bool _) || !hasSacl)
               return;
            IntPtr handle = server.SafePipeHandle.DangerousGetHandle();
            // SetSecurityInfo returns 0 on success; a nonzero code is logged and the stream is
            // still used with its default label.
            uint rc = SetSecurityInfo(handle, SeKernelObject,
               LabelSecurityInformation, IntPtr.Zero, IntPtr.Zero,
               IntPtr.Zero, sacl);
            if (rc != 0)
               LiveTraceLog.Log("startup", "UI pipe medium label failed rc=" + rc);
            }
         catch { }
         finally
            {
            if (sd != IntPtr.Zero)
               _ = LocalFree(sd);
            }
         }

      /// <summary>
      /// Requests and responses strictly alternate, one line in and one line out, including an
      /// error response for unparsable JSON. Both reader and writer leave the pipe open so the
      /// outer using disposes it once, and AutoFlush pushes each response out immediately so the
      /// client is not left waiting.
      /// </summary>
      private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken ct)
      {
         using (pipe)
         using (var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true))
         using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true })
            {
            try
               {
               while (pipe.IsConnected && !ct.IsCancellationRequested)
                  {
                  string line = await reader.ReadLineAsync().ConfigureAwait(false);
                  if (line is null)                      // EOF - end of this client's session
                     break;
                  if (string.IsNullOrWhiteSpace(line))
                     continue;

                  PipeRequest req;
                  try { req = JsonSerializer.Deserialize<PipeRequest>(line, JsonCfg.Opts); }
                  catch (Exception bad) { await WriteResponseAsync(writer, PipeResponse.Err("Invalid JSON: " + bad.Message)).ConfigureAwait(false); continue; }

                  PipeResponse res;
                  try { res = await _handler(req, ct).ConfigureAwait(false); }
                  catch (Exception ex) { res = PipeResponse.Err(ex.Message); }
                  await WriteResponseAsync(writer, res).ConfigureAwait(false);
                  }
               }
            catch (IOException) { /* client left the pipe */ }
            }
         }

      private static Task WriteResponseAsync(StreamWriter writer, PipeResponse res)
         => writer.WriteLineAsync(JsonSerializer.Serialize(res, JsonCfg.Opts));

      /// <summary>
      /// Cancelling the shared token ends the accept loop and every client session; Dispose returns
      /// without awaiting them.
      /// </summary>
      public void Dispose()
      {
         try { _cts?.Cancel(); } catch { }
         _cts = null;
         _loop = null;
      }
      }


   // Orderly shutdown of the application process.
   public static class ExitManager
      {
      private static string TempFolder => AppPaths.Temp;
      private static string LogFilePath => Path.Combine(TempFolder, "lanneren_exit.log");
      /// <summary>
      /// 0 until the first ExitWithLog call, then 1; Interlocked.Exchange lets exactly one of
      /// several concurrent callers go on.
      /// </summary>
      private static int _exiting;

      // Flushes user data, marks the exit as clean, stops background services
      // and the window IPC, asks the main window to close, then exits the process.
      public static void ExitWithLog(int exitCode, string message, bool savelog = true)
      {
         // A call made while exiting (the main window's Closed handler, reached through RequestForceExit) leaves it to the first.
         if (Interlocked.Exchange(ref _exiting, 1) != 0) return;
         // Flush any debounced user-data write before tearing down.
         try { lanneren.Engine.Management.UserDataVault.Flush(); } catch { }
         CrashPending.MarkCleanExit();
         // Each teardown step sits in its own try so a failure does not skip later steps, though
         // the two service stops share one block.
         try { lanneren.Services.FpsSessionService.Stop(); lanneren.Services.OverlayHudService.Stop(); } catch { }
         try { AppWindowIpc.Shutdown(); } catch { }
         try
            {
            // RequestForceExit is run on the window's UI thread: called directly when already
            // there, otherwise queued on its dispatcher.
            if (Application.Current is App app && app.ShellWindow is MainWindow window)
               {
               if (window.DispatcherQueue.HasThreadAccess) window.RequestForceExit();
               else window.DispatcherQueue.TryEnqueue(window.RequestForceExit);
               }
            }
         catch { }
         // Ends the process with the given code whether or not the window has finished closing.
         Environment.Exit(exitCode);
      }
      }
}
