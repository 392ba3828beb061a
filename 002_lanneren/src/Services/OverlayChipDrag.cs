/*
 * Tracks a chip drag. Begin stores the pointer's offset from the chip corner, and Track turns
 * pointer positions into chip positions clamped inside the area. End or Commit saves the position
 * as fractions 0..1 of the chip's free travel under the two settings keys. The static Place turns
 * saved fractions back into pixels for any area size, so a spot survives resizing. Reset stores -1
 * so TryGetSaved reports nothing saved.
 */
using System.Globalization;
using lanneren.Engine.Management;

namespace lanneren.Services;

// Drag bookkeeping for a detached overlay chip. Kept off the window class: the window
// owns input capture and the move, this owns grab offset and remembered positions.
internal sealed class OverlayChipDrag
{
    private readonly string _keyX, _keyY;
    private int _grabX, _grabY;
    public OverlayChipDrag(string keyX, string keyY) { _keyX = keyX; _keyY = keyY; }
    public bool Active { get; private set; }

    public bool TryGetSaved(out double fx, out double fy)
    {
        fx = ReadFraction(_keyX);
        fy = ReadFraction(_keyY);
        // Both axes must hold a saved value; missing, unparseable or reset (-1) entries give
        // false.
        return fx >= 0 && fy >= 0;
    }

    public void Begin(int screenX, int screenY, int chipX, int chipY)
    {
        _grabX = screenX - chipX;
        _grabY = screenY - chipY;
        Active = true;
    }

    public void Track(int screenX, int screenY, int gx, int gy, int gw, int gh, int w, int h, out int x, out int y)
    {
        // The Math.Max upper bound keeps the range valid when the chip exceeds the area, pinning
        // it to the start edge. Example: gx 0, gw 800, w 100, grab 10, pointer 900 gives 890,
        // clamped to 700.
        x = Math.Clamp(screenX - _grabX, gx, Math.Max(gx, gx + gw - w));
        y = Math.Clamp(screenY - _grabY, gy, Math.Max(gy, gy + gh - h));
    }

    public void End(int x, int y, int gx, int gy, int gw, int gh, int w, int h)
    {
        // Without a Begin, or after Cancel, nothing is saved.
        if (!Active) return;
        Active = false;
        Commit(x, y, gx, gy, gw, gh, w, h);
    }

    public void Commit(int x, int y, int gx, int gy, int gw, int gh, int w, int h)
    {
        // Example: x 350, gx 0, gw 800, w 100 gives 350/700 = 0.5; an area no larger than the chip
        // stores 0.
        var fx = gw > w ? (double)(x - gx) / (gw - w) : 0;
        var fy = gh > h ? (double)(y - gy) / (gh - h) : 0;
        Save(_keyX, Math.Clamp(fx, 0, 1));
        Save(_keyY, Math.Clamp(fy, 0, 1));
    }

    /// <summary>Keeps a chip at an absolute spot in the area (the HUD's lift out from under the menu).</summary>
    public void Place(int x, int y, int gx, int gy, int gw, int gh, int w, int h) => Commit(x, y, gx, gy, gw, gh, w, h);

    public void Cancel() => Active = false;

    public void Reset() { Active = false; Save(_keyX, -1); Save(_keyY, -1); }

    // Place from saved fractions.
    public static void Place(double fx, double fy, int gx, int gy, int gw, int gh, int w, int h, out int x, out int y)
    {
        // Inverse of Commit: fraction 0.5 with gw 1000 and w 100 lands at gx + 450.
        x = gx + (int)Math.Round(Math.Max(0, gw - w) * Math.Clamp(fx, 0, 1));
        y = gy + (int)Math.Round(Math.Max(0, gh - h) * Math.Clamp(fy, 0, 1));
    }

    private static double ReadFraction(string key)
    {
        try
        {
            var raw = UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(key) ?? "" : "";
            // Any read or parse failure returns -1, meaning no saved position.
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : -1;
        }
        catch { return -1; }
    }

    private static void Save(string key, double value)
    {
        // Stored invariantly with at most four decimals; write failures are ignored.
        try { UserDataVault.UpsertSettingValue(key, value.ToString("0.####", CultureInfo.InvariantCulture)); }
        catch { }
    }
}
