namespace lanneren.Domain.Tools;

/// <summary>
/// Label placement from the render pass. For a drawn tile <paramref name="Rect"/> is the tile;
/// for a folder <paramref name="Rect"/> is its header strip and <paramref name="Header"/> is set.
/// </summary>
internal readonly record struct MapLabel(DiskNode Node, MapRect Rect, bool Header);

/// <summary>
/// Squarified treemap (Bruls, Huijs & van Wijk) + a CPU paint into a row-major BGRA32 buffer.
/// Hit-testing walks the same layout maths recursively, so clicking always lands on the tile
/// visually under it.
/// </summary>
internal static class DiskTreemap
{
    private const double HeaderH = 18, Pad = 2;
    private const double MinHeaderW = 64, MinHeaderH = 46, MinDrillArea = 40;
    private const double MinLabelW = 64, MinLabelH = 26; // tile body label gate
    public static readonly (byte R, byte G, byte B) Background = (0x11, 0x11, 0x16);

    /// <summary>Content rect below a folder's 18 px header (2 px for small tiles).</summary>
    public static MapRect ContentRect(MapRect rc, bool isRoot)
        => isRoot ? rc : new MapRect(rc.X + Pad, rc.Y + (HasHeader(rc) ? HeaderH : Pad),
                                     Math.Max(0, rc.W - 2 * Pad), Math.Max(0, rc.H - (HasHeader(rc) ? HeaderH : Pad) - Pad));

    private static bool HasHeader(MapRect rc) => rc.W >= MinHeaderW && rc.H >= MinHeaderH;

    /// <summary>
    /// Follow single-child directory chains down for display: a directory whose only child is
    /// another directory is skipped and the chain's last directory is shown in its place.
    /// </summary>
    public static DiskNode Collapse(DiskNode node)
    {
        while (node is DiskDir { Items.Count: 1 } dd && dd.Items[0] is DiskDir d) node = d;
        return node;
    }

    /// <summary>
    /// Whether a node is drawn as a solid tile. Files, empty folders and zero-size folders always
    /// are; the root never is; any other folder is when its tile is too small to subdivide or its
    /// content area below the header would be under 3 px wide or high.
    /// </summary>
    private static bool DrawsAsTile(DiskNode node, MapRect rc, bool isRoot)
    {
        // A folder with no items or no size has nothing to subdivide, so it is painted like a
        // file.
        if (node is not DiskDir { Items.Count: > 0 } d || d.Size <= 0) return true;
        if (isRoot) return false;
        var content = ContentRect(rc, false);
        // Below 40 px² of area, or under 3 px of content either way, child tiles would be too
        // small to read.
        return rc.W * rc.H < MinDrillArea || content.W < 3 || content.H < 3;
    }

    /// <summary>Squarified layout: the directory's children with a size, in size order.</summary>
    public static List<(DiskNode Node, MapRect Rect)> Layout(DiskNode node, MapRect rc)
    {
        var result = new List<(DiskNode, MapRect)>();
        var children = node.Children;
        if (children == null || children.Count == 0 || node.Size <= 0 || rc.W <= 0 || rc.H <= 0) return result;
        int n = 0;
        while (n < children.Count && children[n].Size > 0) n++; // items without size sort last
        double total = 0;
        for (int i = 0; i < n; i++) total += children[i].Size;
        double left = rc.X, top = rc.Y, w = rc.W, h = rc.H;
        for (int i = 0; i < n && w > 0 && h > 0 && total > 0; )
        {
            // Pixels per byte of what is left. Recomputed per strip because area and total shrink
            // together.
            double scale = w * h / total;
            bool horizontal = w >= h; // stack tiles along the shorter side
            double side = horizontal ? h : w;
            // The squarified invariant: stack the next item only while doing so does not worsen
            // the strip's worst aspect ratio.
            int j = i;
            double sRow = 0, worst = double.MaxValue;
            while (j < n)
            {
                double sj = sRow + children[j].Size, fj = sj * scale;
                double a = children[i].Size * scale, b = children[j].Size * scale;
                // Worst aspect = max(side²·a/row², row²/(side²·b)), where a is the strip's first
                // (largest) item and b the newest (smallest).
                double w2 = Math.Max(side * side * a / (fj * fj), fj * fj / (side * side * b)); // worst aspect with j added
                if (fj <= 0 || w2 > worst) break;
                worst = w2; sRow = sj; j++;
            }
            // Guarantees progress: if even the first item fails the test, it still takes a strip
            // of its own.
            if (j == i) { sRow = children[i].Size; j = i + 1; }
            // The last strip takes the whole remaining length, so rounding leaves no gap at the
            // far edge.
            double aLen = j >= n ? (horizontal ? w : h) : sRow * scale / side;
            double pos = horizontal ? top : left;
            for (int k = i; k < j; k++)
            {
                // The strip's last tile ends exactly at the strip edge, absorbing accumulated
                // floating-point drift.
                double size = k == j - 1 ? (horizontal ? top + h : left + w) - pos : side * children[k].Size / sRow;
                result.Add((children[k], horizontal ? new MapRect(left, pos, aLen, size) : new MapRect(pos, top, size, aLen)));
                pos = pos + size;
            }
            if (horizontal) { left = left + aLen; w = w - aLen; }
            else { top = top + aLen; h = h - aLen; }
            total = total - sRow;
            i = j;
        }
        return result;
    }

    /// <summary>Tile under a page point (the root's header yields nothing).</summary>
    public static DiskNode? HitTest(DiskNode root, double width, double height, double px, double py)
    {
        var rc = new MapRect(0, 0, width, height);
        if (!rc.Contains(px, py) || root.Size <= 0) return null;
        var node = root;
        bool isRoot = true;
        while (true)
        {
            // Uses the same collapse as Recurse, so a hit matches the painted tile.
            if (!isRoot) node = Collapse(node);
            if (DrawsAsTile(node, rc, isRoot)) break;
            var content = ContentRect(rc, isRoot);
            // A point on a folder's header strip or border returns that folder.
            if (!content.Contains(px, py)) return node; // folder header strip / border
            DiskNode? hit = null;
            foreach (var (child, crc) in Layout(node, content))
                if (crc.Contains(px, py)) { hit = child; rc = crc; break; }
            // A point in a gap between child tiles returns the enclosing folder, or nothing at
            // root level.
            if (hit == null) return isRoot ? null : node;
            node = hit;
            isRoot = false;
        }
        // If the root itself draws as a tile, there is no child to report.
        return ReferenceEquals(node, root) ? null : node;
    }

    /// <summary>Page rect of a node's tile (folders: their whole tile), or null when not visible.</summary>
    public static MapRect? RectOf(DiskNode root, DiskNode target, double width, double height)
    {
        if (!target.IsUnder(root)) return null;
        var path = new List<DiskNode>();
        for (var n = target; n != null && !ReferenceEquals(n, root); n = n.Parent) path.Add(n);
        var rc = new MapRect(0, 0, width, height);
        var node = root;
        bool isRoot = true;
        for (int i = path.Count - 1; i >= 0; i--)
        {
            var child = path[i];
            // Mirrors Collapse: a single-child directory link takes no layout step, so the child
            // inherits its parent's rect.
            if (!isRoot && node is DiskDir { Items.Count: 1 } cd && ReferenceEquals(cd.Items[0], child) && child is DiskDir)
            { node = child; continue; }
            MapRect? crc = null;
            foreach (var (c, r) in Layout(node, ContentRect(rc, isRoot))) if (ReferenceEquals(c, child)) { crc = r; break; }
            if (crc == null) return null;
            rc = crc.Value;
            node = child;
            isRoot = false;
        }
        return rc;
    }

    /// <summary>
    /// Paints the whole map (tiles, folder rings and folder header strips) into
    /// <paramref name="bgra"/> and returns the labels to draw on top of it. Tiles whose extension
    /// is not marked in <paramref name="keep"/> are drawn dimmed.
    /// </summary>
    public static List<MapLabel> Render(DiskNode root, int width, int height, byte[] bgra,
        Func<int, (byte R, byte G, byte B)> colorOf, bool[]? keep)
    {
        Fill(bgra, width, height, 0, 0, width, height, Background);
        var labels = new List<MapLabel>();
        if (root.Size <= 0 || width <= 0 || height <= 0) return labels;
        Recurse(root, new MapRect(0, 0, width, height), 0, true, width, height, bgra, colorOf, keep, labels);
        return labels;
    }

    private static void Recurse(DiskNode node, MapRect rc, int depth, bool isRoot, int width, int height,
        byte[] bgra, Func<int, (byte R, byte G, byte B)> colorOf, bool[]? keep, List<MapLabel> labels)
    {
        int l = (int)Math.Round(rc.X), t = (int)Math.Round(rc.Y), r = (int)Math.Round(rc.X + rc.W), b = (int)Math.Round(rc.Y + rc.H);
        if (r <= l || b <= t) return;
        // Single-child chains are skipped below the first level drawn (see Collapse).
        var nodeC = node;
        if (!isRoot) node = Collapse(node);
        if (DrawsAsTile(node, rc, isRoot))
        {
            // Extensions outside keep's range, including folders' -1, count as not kept and are
            // dimmed.
            bool dim = keep != null && ((uint)node.Ext >= (uint)keep.Length || !keep[node.Ext]);
            DrawTile(l, t, r, b, colorOf(node.Ext), dim, node.IsDir, width, height, bgra);
            if (rc.W >= MinLabelW && rc.H >= MinLabelH) labels.Add(new MapLabel(node, rc, false));
            return;
        }
        if (!isRoot)
        {
            // Ring gray rises by 5 per level, capped at 60; depth 2 gives 36.
            byte gray = (byte)Math.Min(60, 26 + depth * 5); // folder ring: the map's backbone
            Fill(bgra, width, height, l, t, r - 1, b - 1, (gray, gray, (byte)Math.Min(255, gray + 8)));
            if (HasHeader(rc))
            {
                byte h = (byte)Math.Min(78, 38 + depth * 5);
                Fill(bgra, width, height, l, t, r - 1, Math.Min(b - 1, t + (int)HeaderH - 1), (h, h, (byte)Math.Min(255, h + 10)));
                // Labels with nodeC, the chain's first directory, not the collapsed node that
                // supplies the children.
                labels.Add(new MapLabel(nodeC, new MapRect(rc.X, rc.Y, rc.W, HeaderH), true)); // the chain's own path
            }
        }
        foreach (var (child, crc) in Layout(node, ContentRect(rc, isRoot)))
            Recurse(child, crc, depth + 1, false, width, height, bgra, colorOf, keep, labels);
    }

    private static void DrawTile(int left, int top, int right, int bottom, (byte R, byte G, byte B) color,
        bool dim, bool isFolderTile, int width, int height, byte[] bgra)
    {
        int r = right - 1, b = bottom - 1; // 1 px gap between tiles
        if (r - left < 1 || b - top < 1) { r = right; b = bottom; } // too small for a gap
        int w = r - left, h = b - top;
        int bands = w >= 12 && h >= 12 ? 3 : w >= 6 && h >= 6 ? 1 : 0; // bevelled corners
        double fade = dim ? 0.18 : isFolderTile ? 0.72 : 1;
        for (int y = Math.Max(0, top); y < Math.Min(b, height); y++)
        {
            int dist = y - top, x0 = 0;
            // Insets rows near the top and bottom to bevel the corners. With 3 bands, the first
            // and last rows lose 3 px per side, the next rows 2 px, then 1 px.
            if (bands > 0) { int fromBottom = (b - 1) - y, fromBand = Math.Min(dist, fromBottom); if (fromBand < bands) x0 = bands - fromBand; }
            double vt = h > 1 ? (double)dist / (h - 1) : 0; // gentle vertical gradient: depth reads at a glance
            // Shade runs from 1.08 at the top row to 0.88 at the bottom, scaled by fade.
            double shade = fade * (1.08 - 0.20 * vt);
            if (dist == 0 && h >= 6 && !dim) shade *= 1.22;   // bright top border on every visible tile
            byte cr = Clamp(color.R * shade), cg = Clamp(color.G * shade), cb = Clamp(color.B * shade);
            // Dimmed tiles blend half and half with the background after shading.
            if (dim) { cr = (byte)(cr / 2 + Background.R / 2); cg = (byte)(cg / 2 + Background.G / 2); cb = (byte)(cb / 2 + Background.B / 2); }
            int p = (y * width + Math.Max(0, left + x0)) * 4;
            for (int x = Math.Max(0, left + x0); x < Math.Min(r - x0, width); x++, p += 4)
            { bgra[p] = cb; bgra[p + 1] = cg; bgra[p + 2] = cr; bgra[p + 3] = 255; }
        }
    }

    private static void Fill(byte[] bgra, int width, int height, int left, int top, int right, int bottom, (byte R, byte G, byte B) c)
    {
        for (int y = Math.Max(0, top); y < Math.Min(bottom, height); y++)
        {
            int p = (y * width + Math.Max(0, left)) * 4;
            for (int x = Math.Max(0, left); x < Math.Min(right, width); x++, p += 4)
            { bgra[p] = c.B; bgra[p + 1] = c.G; bgra[p + 2] = c.R; bgra[p + 3] = 255; }
        }
    }

    /// <summary>
    /// Casting truncates, so 254.9 becomes 254.
    /// </summary>
    private static byte Clamp(double v) => v >= 255 ? (byte)255 : v <= 0 ? (byte)0 : (byte)v;
}
