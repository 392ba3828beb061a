using System.Threading.Tasks;
using lanneren.Core.Compat;
using lanneren.Domain.Tools;

namespace lanneren.Engine.Windows;

public sealed partial class DiskUsageWindow : AppWindowBase
{
    /// <summary>
    /// Zoom avant : la tuile du nouveau nœud s'agrandit jusqu'à remplir la carte
    /// pendant que la nouvelle frame est calculée en parallèle.
    /// </summary>
    private async Task ZoomInAsync(DiskDir oldRoot, DiskDir newRoot)
    {
        // Rectangle of the new root's tile in map units, computed against the old layout; null
        // when it cannot be located, in which case no animation plays.
        MapRect? target = DiskTreemap.RectOf(oldRoot, newRoot, _mapW, _mapH);
        // Rendering starts before the animation so both run in parallel; the frame is awaited only
        // after the zoom ends.
        Task<Frame> pending = RenderFrameAsync(newRoot);
        // Tiles 2 units or smaller are skipped, since scaling them up to the host would give huge
        // factors.
        if (target is MapRect r && r.W > 2d && r.H > 2d)
        {
            BeginAnimation();
            double hostW = MapHost.ActualWidth;
            double hostH = MapHost.ActualHeight;
            // Map units are converted to host pixels, e.g. a 100-unit tile on a 1000-unit map in a
            // 800px host becomes 80px, giving a scale of 10.
            double x = r.X * hostW / _mapW;
            double y = r.Y * hostH / _mapH;
            double w = r.W * hostW / _mapW;
            double h = r.H * hostH / _mapH;
            double sx = hostW / w;
            double sy = hostH / h;
            await AnimateTransformAsync(1d, 1d, 0d, 0d, sx, sy, -x * sx, -y * sy);
        }

        Frame frame = await pending;
        // The transform is reset before the new frame is applied so it shows unscaled.
        ResetTransform();
        EndAnimation();
        if (frame != null) ApplyFrame(frame);
    }

    /// <summary>
    /// Zoom arrière : la nouvelle frame est appliquée, puis l'ancien nœud se
    /// rétracte depuis la carte entière jusqu'à sa tuile.
    /// </summary>
    private async Task ZoomOutAsync(DiskDir oldRoot, DiskDir newRoot)
    {
        Frame frame = await RenderFrameAsync(newRoot);
        if (frame == null) return;

        // Source tile is taken from the new frame's layout, as the old node sits inside the new
        // root.
        MapRect? source = DiskTreemap.RectOf(newRoot, oldRoot, frame.W, frame.H);
        BeginAnimation();
        // If the frame is refused, the animation state is ended without zooming.
        if (!ApplyFrame(frame))
        {
            EndAnimation();
            return;
        }

        if (source is MapRect r && r.W > 2d && r.H > 2d)
        {
            double hostW = MapHost.ActualWidth;
            double hostH = MapHost.ActualHeight;
            double x = r.X * hostW / frame.W;
            double y = r.Y * hostH / frame.H;
            double w = r.W * hostW / frame.W;
            double h = r.H * hostH / frame.H;
            double sx = hostW / w;
            double sy = hostH / h;
            await AnimateTransformAsync(sx, sy, -x * sx, -y * sy, 1d, 1d, 0d, 0d);
        }

        ResetTransform();
        EndAnimation();
    }
}
