using System;
using System.IO;
using Newtonsoft.Json;

namespace lanneren.Engine.Management
{
    /// <summary>
    /// The Optimize System page's wanted state (which tweaks the user switched on), whether the
    /// watchdog should re-apply them after Windows changes them back (intent, auto-heal), and
    /// the Windows build they were saved on. One encrypted JSON file in the app data folder.
    /// </summary>
    public static class SystemOptiVault
    {
        public static string VaultFileName = Encryption.Encrypt("sysopti.dat");
        private const int SchemaVersion = 1;

        private static readonly object Sync = new();
        private static SystemOptiBlob _blob = new SystemOptiBlob();
        private static string _vaultPath;
        private static bool _initialized;

        public static bool IsInitialized => _initialized;

        public static void Initialize(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
                throw new ArgumentException("Folder is required.", nameof(folder));
            lock (Sync)
            {
                Directory.CreateDirectory(folder);
                _vaultPath = Path.Combine(folder, VaultFileName);
                _blob = new SystemOptiBlob();
                if (File.Exists(_vaultPath))
                {
                    try { _blob = JsonConvert.DeserializeObject<SystemOptiBlob>(Encryption.Decrypt(File.ReadAllText(_vaultPath))) ?? new SystemOptiBlob(); }
                    catch (Exception ex) { Console.WriteLine("[SystemOptiVault] Load failed, using defaults: " + ex.Message); }
                }
                _blob.Desired ??= new SystemOptiDesired();
                _initialized = true;
            }
        }

        private static void Touch(Action<SystemOptiBlob> change)
        {
            lock (Sync)
            {
                change(_blob);
                if (_vaultPath == null) return;
                _blob.Version = SchemaVersion;
                File.WriteAllText(_vaultPath, Encryption.Encrypt(JsonConvert.SerializeObject(_blob)));
            }
        }

        /// <summary>True once the user has asked for the saved state to be kept.</summary>
        public static bool HasIntent { get { lock (Sync) return _blob.HasIntent; } }

        /// <summary>Re-apply the saved state after Windows updates revert it (default on).</summary>
        public static bool AutoHeal { get { lock (Sync) return _blob.AutoHeal; } }

        public static void SetAutoHeal(bool on) => Touch(b => b.AutoHeal = on);

        /// <summary>Set while a manual restore runs, so no new intent is created meanwhile.</summary>
        public static bool IsWatchdogPaused
        {
            get { lock (Sync) return _blob.WatchdogPaused; }
            set => Touch(b => b.WatchdogPaused = value);
        }

        /// <summary>The Windows build the state was saved on.</summary>
        public static string WindowsBuild { get { lock (Sync) return _blob.WindowsBuild ?? ""; } }

        /// <summary>A copy of the saved state; changing it does not change the vault.</summary>
        public static SystemOptiDesired GetDesired()
        {
            lock (Sync) return JsonConvert.DeserializeObject<SystemOptiDesired>(JsonConvert.SerializeObject(_blob.Desired)) ?? new SystemOptiDesired();
        }

        public static void SaveDesired(SystemOptiDesired desired, bool hasIntent, string windowsBuild)
            => Touch(b =>
            {
                b.Desired = desired ?? new SystemOptiDesired();
                b.HasIntent = hasIntent;
                b.WindowsBuild = windowsBuild ?? "";
            });

        public sealed class SystemOptiDesired
        {
            public bool Privacy { get; set; }
            public bool Telemetry { get; set; }
            public bool TelemetryExtrasSaved { get; set; }
            public bool TelemetryPolicy { get; set; } = true;
            public bool TelemetryHosts { get; set; } = true;
            public bool TelemetryTasks { get; set; } = true;
            public bool UserInterface { get; set; }
            public bool WindowsUpdate { get; set; }
            public bool LowerRam { get; set; }
            public bool BlockAutoDrivers { get; set; }
            public bool FastStartup { get; set; }
            public bool GameMode { get; set; }
            public bool GameDvrOff { get; set; }
            public bool HighPerfPower { get; set; }
            public bool RecallOff { get; set; }
            public bool WidgetsOff { get; set; }
            public bool CopilotButtonOff { get; set; }
            public bool SearchHighlightsOff { get; set; }
            public bool DeliveryOptOff { get; set; }
            public bool RemoveTransferLimit { get; set; }
            public bool MouseOptimize { get; set; }
            public bool MouseExtrasSaved { get; set; }
            public string MouseCurve { get; set; }
            public int MouseSpeed { get; set; }
            public bool MousePrecision { get; set; }
            public bool KeyboardOptimize { get; set; }
            public bool ExplorerOptimize { get; set; }
            public bool ExplorerExtrasSaved { get; set; }
            public bool ExplorerCompact { get; set; }
            public bool ExplorerFullPath { get; set; }
            public bool ExplorerQuickAccess { get; set; }
            public bool ExplorerAltTab { get; set; }
            public bool Hags { get; set; }
            public bool UsbSelectiveSuspend { get; set; }
            public bool VbsDisable { get; set; }
        }

        private sealed class SystemOptiBlob
        {
            public int Version { get; set; }
            public bool HasIntent { get; set; }
            public bool AutoHeal { get; set; } = true;
            public bool WatchdogPaused { get; set; }
            public string WindowsBuild { get; set; }
            public SystemOptiDesired Desired { get; set; } = new SystemOptiDesired();
        }
    }
}
