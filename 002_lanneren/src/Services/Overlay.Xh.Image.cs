using System.Drawing;
using System.Drawing.Imaging;

namespace lanneren.Services;

/// <summary>
/// Pixel work on a <c>System.Drawing</c> bitmap. Both passes run under a <c>LockBits</c> and move
/// whole rows through a byte buffer instead of calling <c>Bitmap.GetPixel</c>/<c>SetPixel</c>.
/// </summary>
internal static class OverlayXhImage
{
    /// <summary>
    /// Scales <paramref name="src"/> into a square of <paramref name="size"/> pixels and centres it in a
    /// transparent square that is <paramref name="pad"/> pixels wider on every side.
    ///
    /// With a pad and a visible <paramref name="outline"/> colour, every pixel within the pad of an opaque
    /// source pixel is painted in that colour first, and the artwork is copied over it. Pixels whose
    /// alpha is below 16 count as empty. Returns null if the pixel work fails.
    /// </summary>
    public static Bitmap Frame(Bitmap src, int size, int pad, Color outline)
    {
        // A size below one becomes a one-pixel square and a negative pad becomes zero, so the
        // buffers below never get a zero or negative side. For size 32 and pad 2 the output is 36
        // by 36.
        int size0 = System.Math.Max(1, size);
        pad = System.Math.Max(0, pad);
        int n = size0 + pad * 2;

        // The source is first drawn into a fresh 32-bit ARGB square, so the byte loops below can
        // read four bytes per pixel with alpha at offset 3 whatever the source format was.
        using (var src32 = new Bitmap(size0, size0, PixelFormat.Format32bppArgb))
        {
            Bitmap? owned = null;
            Bitmap drawn = src;
            // An oversized source is shrunk first, so the scale below starts from at most twice the square.
            if (src.Width > size0 * 2 || src.Height > size0 * 2)
            {
                // When the shrink fails, Detach returns null and the full-size source is drawn as
                // it is.
                owned = OverlayXhImage.Detach(src, System.Math.Max(size0 * 2, size0));
                if (owned is not null) drawn = owned;
            }
            try
            {
                using var g = Graphics.FromImage(src32);
                g.Clear(Color.Transparent);
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy; // a move, not another blend
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                // The whole source, scaled into the square.
                g.DrawImage(drawn, new Rectangle(0, 0, size0, size0),
                            new Rectangle(0, 0, drawn.Width, drawn.Height), GraphicsUnit.Pixel);
            }
            finally { owned?.Dispose(); }

            // The new bitmap starts with all bytes zero, and the output buffer below is
            // zero-filled too, so the pad ring stays transparent wherever no outline is painted.
            var dst = new Bitmap(n, n, PixelFormat.Format32bppArgb);
            BitmapData? sd = null, dd = null;
            try
            {
                sd = src32.LockBits(new Rectangle(0, 0, size0, size0), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                dd = dst.LockBits(new Rectangle(0, 0, n, n), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                // The stride can be wider than width times four; the row offsets below use the
                // stride and not the width.
                int ss = sd.Stride, ds = dd.Stride;
                var a = new byte[ss * size0];
                var o = new byte[ds * n];
                System.Runtime.InteropServices.Marshal.Copy(sd.Scan0, a, 0, a.Length);
                if (pad > 0 && outline.A > 0)
                {
                    // The outline stamps a square of side 2*pad+1 around every opaque pixel. It
                    // cannot leave the buffer, because the source pixel sits pad pixels in from
                    // each edge.
                    for (int y = 0; y < size0; y++)
                        for (int x = 0; x < size0; x++)
                            if (a[y * ss + x * 4 + 3] < 16) continue;
                            else for (int dy = -pad; dy <= pad; dy++)
                                for (int dx = -pad; dx <= pad; dx++)
                                {
                                    // Bytes are written in B, G, R, A order, which is how
                                    // Format32bppArgb is laid out in memory.
                                    int q = (y + pad + dy) * ds + (x + pad + dx) * 4;
                                    o[q] = outline.B; o[q + 1] = outline.G; o[q + 2] = outline.R; o[q + 3] = outline.A;
                                }
                }
                // This pass runs after the outline pass, so the artwork always lands on top of the
                // outline.
                for (int y = 0; y < size0; y++)
                    for (int x = 0; x < size0; x++)
                    {
                        int ip = y * ss + x * 4;
                        if (a[ip + 3] < 16) continue;
                        int q = (y + pad) * ds + (x + pad) * 4;
                        // The artwork's pixel replaces whatever the outline left there.
                        System.Buffer.BlockCopy(a, ip, o, q, 4);
                    }
                // The buffer is written back in one block, so the padding bytes at the end of each
                // row are overwritten as well.
                System.Runtime.InteropServices.Marshal.Copy(o, 0, dd.Scan0, o.Length);
                dst.UnlockBits(dd); dd = null;
                src32.UnlockBits(sd); sd = null;
                return dst;
            }
            catch
            {
                // On any failure both locks are released and the partly built bitmap is disposed
                // before returning null, so the caller never gets a half-written frame.
                if (dd is not null) dst.UnlockBits(dd);
                if (sd is not null) src32.UnlockBits(sd);
                dst.Dispose();
                return null;
            }
        }
    }

    /// <summary>
    /// The opaque bounding box of <paramref name="src"/>, copied out as a new bitmap. Pixels whose alpha
    /// is below 16 count as empty. Returns null when nothing is visible and nothing is hidden.
    /// </summary>
    public static Bitmap Content(Bitmap src)
    {
        // A zero-sized source returns null before any lock is taken.
        if (src.Width < 1 || src.Height < 1) return null;
        BitmapData d = null;
        try
        {
            d = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int st = d.Stride;
            int w0 = src.Width, h0 = src.Height;
            int minX = w0, minY = h0, maxX = -1, maxY = -1, peakA = 0;
            bool hidden = false; // colour under an alpha below the threshold
            // Only one row is held at a time. The absolute value keeps the buffer size positive
            // even if the stride is negative.
            var row = new byte[System.Math.Abs(st)];
            for (int y = 0; y < h0; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(d.Scan0 + y * st, row, 0, row.Length);
                for (int x = 0; x < w0; x++)
                {
                    int a = row[x * 4 + 3];
                    if (a > peakA) peakA = a;
                    if (a < 16)
                    {
                        // A pixel whose colour bytes are non-zero under a near-zero alpha is
                        // recorded here. It decides below whether an invisible image is returned
                        // at all.
                        if (row[x * 4] != 0 || row[x * 4 + 1] != 0 || row[x * 4 + 2] != 0) hidden = true;
                        continue;
                    }
                    if (x < minX) minX = x;
                    if (y < minY) minY = y;
                    if (x > maxX) maxX = x;
                    if (y > maxY) maxY = y;
                }
            }
            // The lock is released before CopyRect draws from the same bitmap.
            src.UnlockBits(d); d = null;

            if (peakA < 16)
                // Nothing visible: the whole image comes back, forced opaque, only if colour hides under
                // the alpha; an all-zero image comes out blank.
                return hidden ? CopyRect(src, 0, 0, w0, h0, forceOpaque: true) : null;
            // The bounds are inclusive. For opaque pixels spanning x from 3 to 10, the width is 10
            // - 3 + 1 = 8.
            return CopyRect(src, minX, minY, maxX - minX + 1, maxY - minY + 1, forceOpaque: false);
        }
        catch
        {
            if (d is not null) { try { src.UnlockBits(d); } catch { } }
            return null;
        }
    }

    /// <summary>
    /// Copies the given rectangle of <paramref name="src"/> into a new bitmap, scaled down so that neither
    /// side exceeds 1024 pixels. With <paramref name="forceOpaque"/> every pixel's alpha is set to 255.
    /// </summary>
    private static Bitmap CopyRect(Bitmap src, int x, int y, int w, int h, bool forceOpaque)
    {
        const int canvasMax = 1024; // the largest side the copy keeps
        int cw = w, ch = h;
        if (w > canvasMax || h > canvasMax)
        {
            // The scale keeps the aspect ratio. For a 2048 by 512 box it is 0.5, giving 1024 by
            // 256.
            float s2 = (float)canvasMax / System.Math.Max(w, h);
            cw = System.Math.Max(1, (int)System.Math.Round(w * s2));
            ch = System.Math.Max(1, (int)System.Math.Round(h * s2));
        }

        var slim = new Bitmap(cw, ch, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(slim))
        using (var opaque = forceOpaque ? OpaqueCopy(src, x, y, w, h) : null)
        {
            g.Clear(Color.Transparent);
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            if (opaque is not null)
                g.DrawImage(opaque, new Rectangle(0, 0, cw, ch), new Rectangle(0, 0, w, h), GraphicsUnit.Pixel);
            else
                g.DrawImage(src, new Rectangle(0, 0, cw, ch), new Rectangle(x, y, w, h), GraphicsUnit.Pixel);
        }
        // Without forceOpaque the copy keeps the alpha it was drawn with.
        if (!forceOpaque) return slim;

        // Every pixel's alpha byte becomes 255; the colour bytes are left as they are.
        BitmapData sd = null;
        try
        {
            sd = slim.LockBits(new Rectangle(0, 0, cw, ch), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            int ds = sd.Stride;
            var outb = new byte[System.Math.Abs(ds) * ch];
            System.Runtime.InteropServices.Marshal.Copy(sd.Scan0, outb, 0, outb.Length);
            for (int yy = 0; yy < ch; yy++)
            {
                int row = yy * ds;
                for (int xx = 0; xx < cw; xx++) outb[row + xx * 4 + 3] = 255;
            }
            System.Runtime.InteropServices.Marshal.Copy(outb, 0, sd.Scan0, outb.Length);
            slim.UnlockBits(sd); sd = null;
        }
        catch
        {
            // If the alpha pass fails, the copy is still returned, with its alpha unchanged.
            if (sd is not null) slim.UnlockBits(sd);
        }
        return slim;
    }

    private static Bitmap OpaqueCopy(Bitmap src, int x, int y, int w, int h)
    {
        var o = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        BitmapData? sd = null, od = null;
        try
        {
            sd = src.LockBits(new Rectangle(x, y, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            od = o.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var row = new byte[w * 4];
            for (int yy = 0; yy < h; yy++)
            {
                System.Runtime.InteropServices.Marshal.Copy(sd.Scan0 + yy * sd.Stride, row, 0, row.Length);
                for (int xx = 0; xx < w; xx++) row[xx * 4 + 3] = 255;
                System.Runtime.InteropServices.Marshal.Copy(row, 0, od.Scan0 + yy * od.Stride, row.Length);
            }
            o.UnlockBits(od); od = null;
            src.UnlockBits(sd); sd = null;
            return o;
        }
        catch
        {
            if (od is not null) o.UnlockBits(od);
            if (sd is not null) src.UnlockBits(sd);
            o.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A private copy of <paramref name="src"/> whose longer side is at most <paramref name="maxSide"/>.
    ///
    /// A source more than twice too large is halved step by step before the last scale; anything else is
    /// copied in one blit. If a step fails, a single blit straight to the target size is tried instead.
    /// Returns null for an empty source or when no copy could be made.
    /// </summary>
    public static Bitmap Detach(Bitmap src, int maxSide)
    {
        if (src.Width < 1 || src.Height < 1) return null;
        maxSide = System.Math.Max(1, maxSide);

        Bitmap result = null; // the latest copy produced
        try
        {
            Bitmap level = src;
            // The guard caps the loop at 12 blits. A stop after the guard returns the last copy
            // even if it is still above maxSide.
            for (int guard = 0; guard < 12; guard++)
            {
                int longSide = System.Math.Max(level.Width, level.Height);
                bool shrinkHere = longSide > maxSide;
                int dw = level.Width, dh = level.Height;
                if (shrinkHere)
                {
                    // When the long side is more than twice maxSide, the step halves the image;
                    // otherwise it scales straight to maxSide. For 5000 down to 1000 the long side
                    // goes 2500, 1250 and then 1000.
                    float s = longSide > maxSide * 2 ? 0.5f : (float)maxSide / longSide; // big downsamples go in halves for quality
                    // Clamping to the current size means a step can never enlarge the image.
                    dw = System.Math.Max(1, System.Math.Min(level.Width, (int)System.Math.Round(level.Width * s)));
                    dh = System.Math.Max(1, System.Math.Min(level.Height, (int)System.Math.Round(level.Height * s)));
                    // If rounding leaves the size unchanged, the step becomes a plain copy and the
                    // loop ends after it.
                    if (dw == level.Width && dh == level.Height) shrinkHere = false;
                }

                Bitmap copy = OverlayXhImage.Blit(level, dw, dh, shrinkHere);
                // Each step's input is disposed once the next copy exists. The caller's src is
                // never disposed, because result never holds it.
                result?.Dispose();
                result = copy;
                level = copy;
                // A copy that needed no shrinking ends the loop on its first pass, so the caller
                // always gets a new bitmap and never src itself.
                if (!shrinkHere || System.Math.Max(dw, dh) <= maxSide) return result;
            }
            return result;
        }
        catch
        {
            result?.Dispose();
            // A single-step path: one blit straight to the target size (or 1:1).
            try
            {
                int longSide = System.Math.Max(1, System.Math.Max(src.Width, src.Height));
                // The factor is capped at 1, so the fallback only ever shrinks or copies one to
                // one.
                float s = System.Math.Min(1f, (float)maxSide / longSide);
                int tw = System.Math.Max(1, (int)System.Math.Round(src.Width * s));
                int th = System.Math.Max(1, (int)System.Math.Round(src.Height * s));
                return OverlayXhImage.Blit(src, tw, th, smooth: s < 1f);
            }
            catch { return null; }
        }
    }

    private static Bitmap Blit(Bitmap src, int dw, int dh, bool smooth)
    {
        var o = new Bitmap(dw, dh, PixelFormat.Format32bppArgb);
        try
        {
            using var g = Graphics.FromImage(o);
            // SourceCopy is set before the clear and the draw, so transparent source pixels stay
            // transparent instead of blending with the background.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy; // the clear and the draw replace pixels rather than blend onto them
            g.Clear(Color.Transparent);
            // A one-to-one copy uses nearest neighbour with a half-pixel offset, so pixels come
            // through unfiltered.
            g.InterpolationMode = smooth ? System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic : System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = smooth ? System.Drawing.Drawing2D.PixelOffsetMode.HighQuality : System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(src, new Rectangle(0, 0, dw, dh), new Rectangle(0, 0, src.Width, src.Height), GraphicsUnit.Pixel);
            return o;
        }
        catch { o.Dispose(); throw; }
    }
}
