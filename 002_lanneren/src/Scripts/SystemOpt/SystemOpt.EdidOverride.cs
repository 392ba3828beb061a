/*
 * Reads, writes and restores a monitor's EDID override, kept under a per-instance key in HKLM as
 * binary values named "0", "1" and so on, each holding one 128-byte block. Results are returned as
 * int codes, where 0 means success and failures are negative values counted down from ErrBase.
 * AdapterOf walks the configuration-manager device tree from a monitor to its parent adapter's
 * device id.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt;

/// <summary>
/// EDID override for a monitor: reads, writes and reverts the override blocks kept in the registry.
/// </summary>
internal static partial class EdidOverride
{
    public const int Ok = 0;
    /// <summary>
    /// Codes step down from ErrBase, so ErrNoMonitor is -3001, ErrPro is -3006 and ErrRestart is
    /// -3100.
    /// </summary>
    public const int ErrBase = -3000;
    public const int ErrNoMonitor = ErrBase - 1;
    public const int ErrNoAdapter = ErrBase - 2;
    public const int ErrRegistry = ErrBase - 3;
    public const int ErrBadEdid = ErrBase - 4;
    public const int ErrBusy = ErrBase - 5;
    public const int ErrPro = ErrBase - 6;
    public const int ErrRestart = ErrBase - 100;

    private const string TrialKey = @"SOFTWARE\LanneRen\Trial";
    private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    private const string RunOnceName = "LanneRenRestartAdapter";

    // Configuration manager calls used to find a monitor's parent adapter.
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, int flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parent, uint devInst, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint devInst, StringBuilder buffer, int bufferLen, int flags);

    /// <summary>PnP instance of a GDI device; null when it can't be resolved.</summary>
    public static string? InstanceOf(string device) => DisplayMonitors.MonitorInstanceOf(device);

    /// <summary>Current EDID override for an instance, or null (read-only).</summary>
    public static byte[]? Read(string? instance)
    {
        if (instance == null) return null;
        // Any exception is turned into null, so a null result covers a missing key, an unreadable
        // key or malformed blocks alike.
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(OverridePath(instance), false);
            return k == null ? null : ReadBlocks(k);
        }
        catch { return null; }
    }

    // ===================================================================== revert

    /// <summary>Whether an id is safe to use: non-empty, bounded length, device-id characters only.</summary>
    internal static bool SafeId(string id) =>
        !string.IsNullOrEmpty(id) && id.Length <= 200 && !id.Contains("'") && !id.StartsWith('\\')
        && !id.EndsWith('\\') && id.All(c =>
            (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c is '\\' or '_' or '-' or '.' or '&' or '#' or '{' or '}');

    /// <summary>Restore the pre-override EDID and re-arm renegotiation.</summary>
    public static int Revert()
    {
        // The adapter restart runs only when RestoreFromBackup gives back an instance; a null
        // instance ends with ErrRegistry.
        var instance = RestoreFromBackup();
        return instance != null ? RestartAdapter(instance) : ErrRegistry;
    }

    private static void WriteOverride(string instance, byte[] edid)
    {
        // Removing the old key first clears leftover blocks: with a 384-byte override replaced by
        // 256 bytes, a stale "2" would otherwise be read back as a third block.
        Registry.LocalMachine.DeleteSubKeyTree(OverridePath(instance), false);
        using var k = Registry.LocalMachine.CreateSubKey(OverridePath(instance));
        WriteBlocks(k, edid);
    }

    private static void WriteBlocks(RegistryKey key, byte[] edid)
    {
        // The length must be a multiple of 128, or the last AsSpan slice throws; 256 bytes gives
        // values "0" and "1".
        for (var i = 0; i * 128 < edid.Length; i++)
            key.SetValue(i.ToString(), edid.AsSpan(i * 128, 128).ToArray(), RegistryValueKind.Binary);
    }

    private static byte[]? ReadBlocks(RegistryKey key)
    {
        var bytes = new System.Collections.Generic.List<byte>();
        // Reading stops at the first missing index and at 8 blocks at most, so with "0", "1" and
        // "3" present only 256 bytes are returned.
        for (var i = 0; i < 8; i++)
        {
            if (key.GetValue(i.ToString()) is not byte[] b) break;
            if (b.Length != 128) return null;
            bytes.AddRange(b);
        }
        // A missing "0" block leaves fewer than 128 bytes, which gives null.
        return bytes.Count < 128 ? null : bytes.ToArray();
    }

    private static string? AdapterOf(string monitorInstance)
    {
        // The configuration manager returns 0 on success, so any other value means the device was
        // not found and gives null.
        if (CM_Locate_DevNodeW(out var devInst, monitorInstance, 0) != 0) return null;
        if (CM_Get_Parent(out var parent, devInst, 0) != 0) return null;
        var buf = new StringBuilder(512);
        return CM_Get_Device_IDW(parent, buf, buf.Capacity, 0) == 0 ? buf.ToString() : null;
    }
}
