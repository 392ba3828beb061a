using System.Runtime.InteropServices;

namespace lanneren.Scripts.SystemOpt;

// Adds, reads, lists and deletes custom display timings on AMD through ADLX, reached over
// raw COM vtables. Displays are matched by their EDID.
internal static partial class AmdCustomDisplay
{
    public const int Ok = 0;

    public const int ErrBase = -1000;
    public const int ErrNoLibrary = -1100;
    public const int ErrNoDisplay = -1101;
    public const int ErrNotSupported = -1102;
    public const int ErrAmbiguous = -1103;
    public const int ErrNoWindowsMode = -1104;

    private const int TimingCvtRb = 1;

    // ADLX vtable slots.
    private const int SysGetDisplaysServices = 3;
    private const int Release = 1;
    private const int ListSize = 3;
    private const int ListAt = 11;
    private const int DispEdid = 7;
    private const int DsGetDisplays = 4;
    private const int DsGetCustomResolution = 18;
    private const int CrIsSupported = 3;
    private const int CrGetResolutionList = 4;
    private const int CrGetCurrentApplied = 5;
    private const int CrCreate = 6;
    private const int CrDelete = 7;
    private const int ResGetValue = 3;
    private const int ResSetValue = 4;

    private static nint _system;

    /// <summary>
    /// Reads the custom resolution ADLX currently applies on this display. 0 = ok,
    /// ErrNotSupported when the display has no custom-resolution support.
    /// </summary>
    public static unsafe int Current(string device, out CustomResolution current)
    {
        CustomResolution got = default;
        int rc = WithCustomResolution(device, cr =>
        {
            byte applied;
            int h = CallOut(cr, CrIsSupported, &applied); // IsSupported
            // ADLX failures are reported as ErrBase minus the result, keeping them apart from the
            // named error codes.
            if (h != 0) return ErrBase - h;
            // The IsSupported flag is read as a byte; zero means no custom-resolution support.
            if (applied == 0) return ErrNotSupported;
            nint res;
            h = CallOut(cr, CrGetCurrentApplied, &res); // GetCurrentAppliedCustomResolution
            if (h != 0) return ErrBase - h;
            // The resolution object is released even when GetValue fails.
            try { return GetValue(res, out got); }
            finally { Rel(res); }
        });
        current = got;
        return rc;
    }

    /// <summary>
    /// Creates a custom resolution for the display. 0 = ok.
    /// </summary>
    public static int Create(string device, int width, int height, int hz)
    {
        return WithCustomResolution(device, cr => CreateOne(cr, width, height, hz));
    }

    // ─── Saved-resolutions listing ───
    /// <summary>
    /// Lists the custom resolutions saved for the display. The exact refresh rate is derived
    /// from the pixel clock and the total timing when the totals are known.
    /// </summary>
    public static int Saved(string device, out List<NvCustomDisplay.Mode> modes)
    {
        var found = new List<NvCustomDisplay.Mode>();
        int rc = ForEachSaved(device, (c, _, _) =>
        {
            // Refresh = kHz × 1000 / (HTotal × VTotal); without both totals the stored integer
            // rate is used.
            double exactHz = c.Timing.HTotal > 0 && c.Timing.VTotal > 0
                ? c.PixelClock * 1000.0 / ((double)c.Timing.HTotal * c.Timing.VTotal)
                : c.RefreshRate;
            found.Add(new NvCustomDisplay.Mode(c.Width, c.Height, c.RefreshRate, exactHz));
            return false;
        });
        modes = found;
        return rc;
    }

    /// <summary>
    /// Deletes every saved resolution the predicate accepts (all of them when it is null).
    /// </summary>
    public static int Delete(string device, Func<NvCustomDisplay.Mode, bool> which, out int deleted)
    {
        int count = 0;
        int rc = ForEachSaved(device, (c, cr, res) =>
        {
            // The predicate sees the stored integer rate as both rates, so it cannot filter on the
            // exact rate.
            if (which != null && !which(new NvCustomDisplay.Mode(c.Width, c.Height, c.RefreshRate, c.RefreshRate)))
                return false;
            int r = DeleteOne(cr, res);
            if (r == Ok) count++;
            // Returning true ends the walk, so the first failed delete stops further deletions.
            return r != Ok; // stop on error
        });
        deleted = count;
        return rc;
    }


    /// <summary>CVT reduced-blanking custom resolution: 160-px horizontal blanking with a
    /// 48-px front porch and 32-px sync, at least 460µs vertical blanking, and the pixel
    /// clock in kHz rounded down to 250 kHz steps.
    /// <paramref name="presentation"/> is stored as the ADLX presentation mode.</summary>
    internal static CustomResolution CvtRb(int width, int height, int hz, int presentation = 0)
    {
        int vSyncRows = AspectVSync(width, height);
        // Time per frame left after the 460µs vertical blanking; hz must be above 0, and at very
        // high rates this turns negative and the row count becomes meaningless.
        double holdoffUs = 1_000_000.0 / hz - 460;
        double rowUs = holdoffUs / height;
        // The blanking is the larger of the rows that cover 460µs and the 3-row front porch plus
        // sync plus 6 rows of back porch. For 1920x1080 at 60 Hz: holdoff = 16206.7µs, row ≈
        // 15.006µs, 460/row floors to 30, plus 1 = 31, which beats 3+5+6 = 14.
        int vBlank = Math.Max((int)Math.Floor(460 / rowUs) + 1, 3 + vSyncRows + 6);
        int vTotal = height + vBlank;
        int hTotal = width + 160;
        // The rate times totals gives Hz; dividing by 250,000 then multiplying by 250 yields kHz
        // rounded down to 250 kHz. 60 × 1111 × 2080 = 138,652,800 Hz, giving 138,500 kHz.
        int pixelClock = (int)(Math.Floor((double)hz * vTotal * hTotal / 250_000) * 250);
        return new CustomResolution
        {
            Width = width,
            Height = height,
            RefreshRate = hz,
            Presentation = presentation,
            TimingStandard = TimingCvtRb,
            PixelClock = pixelClock,
            Timing = new TimingInfo
            {
                HTotal = hTotal,
                VTotal = vTotal,
                HDisplay = width,
                VDisplay = height,
                HFrontPorch = 48,
                VFrontPorch = 3,
                HSyncWidth = 32,
                VSyncWidth = vSyncRows,
                HPolarity = 0,
                VPolarity = 1
            }
        };
    }

    private static int AspectVSync(int w, int h)
    {
        const int vSync4_3 = 4, vSync16_9 = 5, vSync16_10 = 6, vSync5_4 = 7, vSync15_9 = 10;
        // Matches an aspect ratio when w:h is within 2×max(a,b) of a:b in cross-multiplied pixels,
        // so 1366x768 still counts as 16:9.
        bool Is(int a, int b) => Math.Abs(w * b - h * a) <= Math.Max(a, b) * 2;
        if (Is(4, 3)) return vSync4_3;
        if (Is(16, 9)) return vSync16_9;
        if (Is(16, 10)) return vSync16_10;
        // 5:4 and 15:9 share 7 sync rows; anything unmatched falls through to 10.
        if (Is(5, 4) || Is(15, 9)) return vSync5_4;
        return vSync15_9;
    }

    // ─── Shared machinery for the public calls ──────────────────────
    // visit(c, cr, res) runs once per saved resolution: c = its decoded value, cr = the
    // custom-resolution interface, res = the ADLX resolution object; return true to stop.
    private static int ForEachSaved(string device, Func<CustomResolution, nint, nint, bool> visit)
    {
        return WithCustomResolution(device, cr => VisitSaved(cr, visit));
    }

    private static readonly object Gate = new();
    /// <summary>
    /// int.MinValue marks that initialisation has not run yet.
    /// </summary>
    private static int _init = int.MinValue;
    /// <summary>
    /// Keys compare case-insensitively, so device names differing only in case share one entry.
    /// </summary>
    private static readonly Dictionary<string, string> EdidCache = new(StringComparer.OrdinalIgnoreCase);

    // ADLX AMD_ADLX_RESULTCODE.ADLX_NOT_SUPPORTED.
    private const int AdlxNotSupported = 12;

    private static bool SameEdid(string adlxHex, string registryHex)
    {
        // Both EDIDs must hold at least 256 hex characters (one 128-byte block); only the shorter
        // length is compared, so extension blocks present on one side alone are ignored.
        if (string.IsNullOrEmpty(adlxHex) || adlxHex.Length < 256 || registryHex.Length < 256)
            return false;
        int n = Math.Min(adlxHex.Length, registryHex.Length);
        return string.Compare(adlxHex, 0, registryHex, 0, n, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// Reads slot index from the object's COM vtable; obj must be a live interface pointer.
    /// </summary>
    private static unsafe nint V(nint obj, int index) => ((nint*)(*(nint*)obj))[index];

    internal struct CustomResolution
    {
        public int Width;
        public int Height;
        public int RefreshRate;
        public int Presentation;
        public int TimingStandard;
        public int PixelClock;
        public TimingInfo Timing;
    }

    internal struct TimingInfo
    {
        public int Flags;
        public int HTotal;
        public int VTotal;
        public int HDisplay;
        public int VDisplay;
        public int HFrontPorch;
        public int VFrontPorch;
        public int HSyncWidth;
        public int VSyncWidth;
        public int HPolarity;
        public int VPolarity;
    }
}
