using System;
using System.Runtime.InteropServices;

namespace lanneren.Scripts.SystemOpt;

/// <summary>
/// The Intel Graphics Control Library half: loading ControlLib.dll once, finding the display
/// output whose monitor EDID is the GDI device's, and the EDID management call.
/// </summary>
internal static partial class IntelEdidOverride
{
    private const string Library = "ControlLib.dll";

    /// <summary>Loads the library and opens the API once; later calls return the first outcome.</summary>
    public static unsafe int Init()
    {
        lock (Gate)
        {
            if (_init != int.MinValue) return _init;
            _init = ErrNoLibrary;
            if (!OperatingSystem.IsWindows() || !NativeLibrary.TryLoad(Library, out nint lib)) return _init;
            if (!NativeLibrary.TryGetExport(lib, "ctlInit", out nint init)
                || !NativeLibrary.TryGetExport(lib, "ctlEnumerateDevices", out nint devices)
                || !NativeLibrary.TryGetExport(lib, "ctlEnumerateDisplayOutputs", out nint outputs)
                || !NativeLibrary.TryGetExport(lib, "ctlEdidManagement", out nint edid)) return _init;
            var args = new InitArgs { Size = (uint)sizeof(InitArgs), AppVersion = AppVersion };
            nint api;
            uint r = ((delegate* unmanaged[Cdecl]<InitArgs*, nint*, uint>)init)(&args, &api);
            if (r != 0 || api == 0) return _init = Fail(r);
            _api = api;
            _enumDevices = (delegate* unmanaged[Cdecl]<nint, uint*, nint*, uint>)devices;
            _enumOutputs = (delegate* unmanaged[Cdecl]<nint, uint*, nint*, uint>)outputs;
            _edid = (delegate* unmanaged[Cdecl]<nint, EdidArgs*, uint>)edid;
            return _init = Ok;
        }
    }

    /// <summary>Runs body with the one display output whose monitor EDID is the device's.</summary>
    private static unsafe int WithOutput(string device, Func<nint, int> body)
    {
        int rc = Init();
        if (rc != Ok) return rc;
        lock (Gate)
        {
            if (!EdidCache.TryGetValue(device, out string want))
            {
                byte[] edid = DisplayMonitors.EdidOf(device);
                want = edid == null || edid.Length < 128 ? "" : Convert.ToHexString(edid);
                if (want.Length > 0) EdidCache[device] = want;
            }
            if (want.Length == 0) return ErrNoDisplay;
            nint match = 0;
            foreach (nint dev in List(_api, _enumDevices))
                foreach (nint output in List(dev, _enumOutputs))
                {
                    if (!SameAs(output, TypeMonitor, want)) continue;
                    if (match != 0) return ErrAmbiguous;
                    match = output;
                }
            return match == 0 ? ErrNoDisplay : body(match);
        }
    }

    /// <summary>The handles an enumerate call gives: asked once for the count, then for the handles.</summary>
    private static unsafe nint[] List(nint parent, delegate* unmanaged[Cdecl]<nint, uint*, nint*, uint> enumerate)
    {
        uint count = 0;
        if (enumerate(parent, &count, null) != 0 || count == 0 || count > 64) return Array.Empty<nint>();
        var handles = new nint[count];
        fixed (nint* p = handles)
            if (enumerate(parent, &count, p) != 0) return Array.Empty<nint>();
        return handles.AsSpan(0, (int)Math.Min(count, (uint)handles.Length)).ToArray();
    }

    /// <summary>Reads one EDID of the output: size first, then the bytes. ErrNoOverride when the driver has none.</summary>
    private static unsafe int ReadEdid(nint output, int type, out byte[] edid)
    {
        edid = null;
        var args = new EdidArgs { Size = (uint)sizeof(EdidArgs), OpType = OpRead, EdidType = type };
        uint r = _edid(output, &args);
        LastOutFlags = args.OutFlags;
        if (r == ResultDataNotFound) return ErrNoOverride;
        if (r != 0) return Fail(r);
        if (args.EdidSize < 128 || args.EdidSize > 8 * 128) return ErrEdid;
        var buffer = new byte[args.EdidSize];
        fixed (byte* p = buffer)
        {
            args.EdidBuf = (nint)p;
            r = _edid(output, &args);
        }
        LastOutFlags = args.OutFlags;
        if (r == ResultDataNotFound) return ErrNoOverride;
        if (r != 0) return Fail(r);
        edid = buffer;
        return Ok;
    }

    /// <summary>An override or undo call; an override must be a valid EDID.</summary>
    private static unsafe int Call(nint output, int op, int type, byte[] edid)
    {
        if (op == OpOverride && (!EdidBuilder.Valid(edid) || edid.Length % 128 != 0)) return ErrEdid;
        var args = new EdidArgs { Size = (uint)sizeof(EdidArgs), OpType = op, EdidType = type, EdidSize = (uint)(edid?.Length ?? 0) };
        uint r;
        fixed (byte* p = edid)
        {
            args.EdidBuf = (nint)p;
            r = _edid(output, &args);
        }
        LastOutFlags = args.OutFlags;
        if (r == ResultDataNotFound) return ErrNoOverride;
        return r == 0 ? Ok : Fail(r);
    }
}
