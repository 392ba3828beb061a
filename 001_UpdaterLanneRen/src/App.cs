/*
 * WPF startup code that records the folder of the running executable, makes it the working
 * directory, and checks whether the process holds the Administrator role. If it does not, the app
 * relaunches itself through the shell's elevation prompt, passes on the --verify flag if given,
 * and shuts down. If it does, normal startup continues. InstallDirectory and VerifyOnStart are
 * static, so other code can read them once OnStartup has set them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace Updater_LanneRen
{
    public partial class App : Application
    {
        public static string InstallDirectory
        {
            get;
            private set;
        }

        public static bool VerifyOnStart
        {
            get;
            set;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The flag may appear anywhere among the arguments and matches in any letter case.
            VerifyOnStart = Array.Exists(e.Args, (string a) => string.Equals(a, "--verify", StringComparison.OrdinalIgnoreCase));
            InstallDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // When the assembly location yields no folder, the application's base directory is
            // used instead.
            if (string.IsNullOrEmpty(InstallDirectory))
            {
                InstallDirectory = AppDomain.CurrentDomain.BaseDirectory;
            }
            // A failure here is ignored, and startup continues with the previous working
            // directory.
            try
            {
                Directory.SetCurrentDirectory(InstallDirectory);
                Environment.CurrentDirectory = InstallDirectory;
            }
            catch (Exception)
            {
            }
            if (!IsRunningAsAdministrator())
            {
                try
                {
                    // The "runas" verb with shell execute asks Windows for elevation. Only
                    // --verify is forwarded; any other arguments are dropped.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = (string.IsNullOrEmpty(Assembly.GetExecutingAssembly().Location) ? Process.GetCurrentProcess().MainModule.FileName : Assembly.GetExecutingAssembly().Location),
                        WorkingDirectory = InstallDirectory,
                        UseShellExecute = true,
                        Verb = "runas",
                        Arguments = (VerifyOnStart ? "--verify" : "")
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("LanneRen Updater must run as Administrator.\n\n" + ex.Message, "Updater", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                // This instance shuts down whether or not the relaunch started, so the
                // non-elevated process never shows its window.
                Shutdown();
            }
            else
            {
                base.OnStartup(e);
            }
        }

        internal static bool IsRunningAsAdministrator()
        {
            bool result;
            try
            {
                using (WindowsIdentity current = WindowsIdentity.GetCurrent())
                {
                    result = new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                // Any failure while checking the identity counts as not administrator, which
                // triggers a relaunch.
                result = false;
            }
            return result;
        }

        public Timer VTimerV;
    }
}
