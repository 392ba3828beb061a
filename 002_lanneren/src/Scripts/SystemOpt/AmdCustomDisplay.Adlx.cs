using System.Runtime.InteropServices;

namespace lanneren.Scripts.SystemOpt;

// The ADLX half: loading amdadlx64.dll once, finding the IADLXDisplay whose EDID matches the
// GDI device's registry EDID, and the custom-resolution calls on its interface.
internal static partial class AmdCustomDisplay
{
    private const string AdlxDll = "amdadlx64.dll";

    /// <summary>
    /// Loads ADLX and initialises its system interface once; later calls return the first
    /// outcome. 0 = ok, ErrNoLibrary when the AMD driver's ADLX is not installed.
    /// </summary>
    public static unsafe int Init()
    {
        lock (Gate)
        {
            if (_init != int.MinValue) return _init;
            _init = ErrNoLibrary;
            if (!OperatingSystem.IsWindows() || !NativeLibrary.TryLoad(AdlxDll, out nint lib)) return _init;
            if (!NativeLibrary.TryGetExport(lib, "ADLXQueryFullVersion", out nint query)
                || !NativeLibrary.TryGetExport(lib, "ADLXInitialize", out nint init)) return _init;
            ulong version;
            int h = ((delegate* unmanaged<ulong*, int>)query)(&version);
            if (h != 0) return _init = ErrBase - h;
            nint system;
            h = ((delegate* unmanaged<ulong, nint*, int>)init)(version, &system);
            if (h != 0 || system == 0) return _init = ErrBase - (h != 0 ? h : 1);
            _system = system;
            return _init = Ok;
        }
    }

    /// <summary>
    /// Runs body with the custom-resolution interface of the one ADLX display whose EDID is the
    /// device's. ErrNoDisplay when none matches, ErrAmbiguous when two do.
    /// </summary>
    private static unsafe int WithCustomResolution(string device, Func<nint, int> body)
    {
        int rc = Init();
        if (rc != Ok) return rc;
        string registryHex;
        lock (Gate)
        {
            if (!EdidCache.TryGetValue(device, out registryHex))
            {
                byte[] edid = DisplayMonitors.EdidOf(device);
                registryHex = edid == null || edid.Length < 128 ? "" : Convert.ToHexString(edid);
                if (registryHex.Length > 0) EdidCache[device] = registryHex;
            }
        }
        if (registryHex.Length == 0) return ErrNoDisplay;

        nint services = 0, list = 0, match = 0, cr = 0;
        try
        {
            int h = CallOut(_system, SysGetDisplaysServices, &services);
            if (h != 0) return ErrBase - h;
            h = CallOut(services, DsGetDisplays, &list);
            if (h != 0) return ErrBase - h;
            uint n = ((delegate* unmanaged<nint, uint>)V(list, ListSize))(list);
            for (uint i = 0; i < n; i++)
            {
                nint disp;
                if (((delegate* unmanaged<nint, uint, nint*, int>)V(list, ListAt))(list, i, &disp) != 0 || disp == 0) continue;
                sbyte* text;
                bool same = CallOut(disp, DispEdid, &text) == 0 && text != null && SameEdid(new string(text), registryHex);
                if (!same) { Rel(disp); continue; }
                if (match != 0) { Rel(disp); return ErrAmbiguous; }
                match = disp;
            }
            if (match == 0) return ErrNoDisplay;
            h = ((delegate* unmanaged<nint, nint, nint*, int>)V(services, DsGetCustomResolution))(services, match, &cr);
            if (h == AdlxNotSupported) return ErrNotSupported;
            if (h != 0 || cr == 0) return ErrBase - h;
            return body(cr);
        }
        finally
        {
            Rel(cr);
            Rel(match);
            Rel(list);
            Rel(services);
        }
    }

    /// <summary>Calls vtable slot index of obj with one out pointer; returns the ADLX result.</summary>
    private static unsafe int CallOut(nint obj, int index, void* result) =>
        ((delegate* unmanaged<nint, void*, int>)V(obj, index))(obj, result);

    /// <summary>Reads an ADLX resolution object's value (ADLX_CustomResolution has this struct's layout).</summary>
    private static unsafe int GetValue(nint res, out CustomResolution value)
    {
        CustomResolution v = default;
        int h = CallOut(res, ResGetValue, &v);
        value = v;
        return h == 0 ? Ok : ErrBase - h;
    }

    /// <summary>
    /// Creates a CVT-RB mode: the currently applied resolution object is given the new value and
    /// handed to CreateNewResolution. ErrNoWindowsMode when no applied resolution can be had.
    /// </summary>
    private static unsafe int CreateOne(nint cr, int width, int height, int hz)
    {
        if (width <= 0 || height <= 0 || hz <= 0) return ErrNotSupported;
        nint res;
        int h = CallOut(cr, CrGetCurrentApplied, &res);
        if (h != 0 || res == 0) return ErrNoWindowsMode;
        try
        {
            CustomResolution c = CvtRb(width, height, hz);
            h = CallOut(res, ResSetValue, &c);
            if (h != 0) return ErrBase - h;
            h = ((delegate* unmanaged<nint, nint, int>)V(cr, CrCreate))(cr, res);
            return h == 0 ? Ok : ErrBase - h;
        }
        finally { Rel(res); }
    }

    /// <summary>Calls visit for each saved resolution until it returns true.</summary>
    private static unsafe int VisitSaved(nint cr, Func<CustomResolution, nint, nint, bool> visit)
    {
        nint list;
        int h = CallOut(cr, CrGetResolutionList, &list);
        if (h != 0 || list == 0) return ErrBase - h;
        try
        {
            uint n = ((delegate* unmanaged<nint, uint>)V(list, ListSize))(list);
            for (uint i = 0; i < n; i++)
            {
                nint res;
                if (((delegate* unmanaged<nint, uint, nint*, int>)V(list, ListAt))(list, i, &res) != 0 || res == 0) continue;
                try
                {
                    if (GetValue(res, out CustomResolution c) != Ok) continue;
                    if (visit(c, cr, res)) break;
                }
                finally { Rel(res); }
            }
            return Ok;
        }
        finally { Rel(list); }
    }

    private static unsafe int DeleteOne(nint cr, nint res)
    {
        int h = ((delegate* unmanaged<nint, nint, int>)V(cr, CrDelete))(cr, res);
        return h == 0 ? Ok : ErrBase - h;
    }

    /// <summary>IADLXInterface::Release; a null pointer is skipped.</summary>
    private static unsafe void Rel(nint obj)
    {
        if (obj != 0) ((delegate* unmanaged<nint, long>)V(obj, Release))(obj);
    }
}
