/*
 * Static setup for the disk usage window runs once, in a fixed order, before the type is first
 * used, and also supplies a visibility test for treemap cells. The test asks DiskTreemap for a
 * node's rectangle and keeps only cells whose smaller side reaches MinVisiblePx.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Core.Compat;
using lanneren.Domain.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace lanneren.Engine.Windows
{
    public sealed partial class DiskUsageWindow : AppWindowBase, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        static DiskUsageWindow()
        {
            // The five helpers run in this order, before the two tab ids and the glyph table below
            // are assigned.
            InitAnimationDuration();
            InitSizeUnits();
            InitDateFormat();
            InitMoreGlyph();
            InitBucketGlyph();
            // Each character is the XOR of two integer constants, so edit the pairs only as whole
            // pairs.
            TabFoldersId = new string(new[]
            {
                (char)(881794872u ^ 881794910u),
                (char)(1950883957u ^ 1950883866u),
                (char)(1457928656u ^ 1457928636u),
                (char)(401755344u ^ 401755316u),
                (char)(1840967846u ^ 1840967875u),
                (char)(666520146u ^ 666520096u),
                (char)(2136756440u ^ 2136756395u),
            });
            TabFilesId = new string(new[]
            {
                (char)(2030859210u ^ 2030859174u),
                (char)(588428293u ^ 588428388u),
                (char)(503214297u ^ 503214251u),
                (char)(1569516726u ^ 1569516753u),
                (char)(1892767511u ^ 1892767602u),
                (char)(787137740u ^ 787137727u),
                (char)(81202461u ^ 81202537u),
            });
            // Eleven private-use characters, in a fixed order.
            CategoryGlyphs = new string[] { "\uE714", "\uE7FC", "\uECAA", "\uEDA2", "\uEB9F", "\uF012", "\uE8D6", "\uE8A5", "\uE943", "\uE81E", "\uE7C3" };
        }

        /// <summary>True when the node's treemap cell is big enough to see.</summary>
        private static bool IsNodeVisible(DiskDir root, DiskNode node, double w, double h)
        {
            // A null result means there is no rectangle for this node, so it is reported as not
            // visible.
            MapRect? rect = DiskTreemap.RectOf(root, node, w, h);
            if (rect.HasValue)
            {
                MapRect r = rect.GetValueOrDefault();
                // A 40 by 3 cell counts as visible only if MinVisiblePx is 3 or less.
                return Math.Min(r.W, r.H) >= MinVisiblePx;
            }
            return false;
        }
    }
}
