using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace lanneren.Core;

/// <summary>
/// One PawnIO module (an embedded .bin resource) loaded into the PawnIO driver through PawnIOLib.dll,
/// whose ioctl_* functions are called with Execute. Off Windows, or without the driver, nothing opens.
/// </summary>
internal sealed class PawnIoBlob : IDisposable
{
    private IntPtr _handle;

    [DllImport("PawnIOLib.dll")] private static extern int pawnio_open(out IntPtr handle);
    [DllImport("PawnIOLib.dll")] private static extern int pawnio_load(IntPtr handle, byte[] blob, UIntPtr size);
    [DllImport("PawnIOLib.dll", CharSet = CharSet.Ansi, BestFitMapping = false)]
    private static extern int pawnio_execute(IntPtr handle, string name, ulong[] input, UIntPtr inSize,
        ulong[] output, UIntPtr outSize, out UIntPtr returnSize);
    [DllImport("PawnIOLib.dll")] private static extern int pawnio_close(IntPtr handle);

    private PawnIoBlob(IntPtr handle) => _handle = handle;

    /// <summary>
    /// Opens the driver and loads the module held in the named manifest resource; null with the
    /// reason in <paramref name="why"/> when that fails.
    /// </summary>
    public static PawnIoBlob? TryOpen(string resource, out string why)
    {
        if (!OperatingSystem.IsWindows()) { why = "not windows"; return null; }
        byte[] blob;
        using (Stream? s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        {
            if (s == null) { why = "module missing: " + resource; return null; }
            blob = new byte[s.Length];
            s.ReadExactly(blob);
        }
        IntPtr h;
        try
        {
            int hr = pawnio_open(out h);
            if (hr < 0) { why = "open 0x" + hr.ToString("X8"); return null; }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            why = "PawnIO not installed";
            return null;
        }
        int rc = pawnio_load(h, blob, (UIntPtr)blob.Length);
        if (rc < 0) { pawnio_close(h); why = "load 0x" + rc.ToString("X8"); return null; }
        why = "";
        return new PawnIoBlob(h);
    }

    /// <summary>Calls a module function; true when it succeeded (its results are in output).</summary>
    public bool Execute(string name, ulong[] input, ulong[] output)
    {
        if (_handle == IntPtr.Zero) return false;
        int hr = pawnio_execute(_handle, name, input, (UIntPtr)input.Length, output, (UIntPtr)output.Length, out _);
        return hr >= 0;
    }

    public void Dispose()
    {
        if (_handle == IntPtr.Zero) return;
        pawnio_close(_handle);
        _handle = IntPtr.Zero;
    }
}
