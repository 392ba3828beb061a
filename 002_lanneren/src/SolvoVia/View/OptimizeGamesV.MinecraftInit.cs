/*
 * Builds the Minecraft game-optimization view: after the XAML loads, it fills a panel with one
 * clickable category chip per entry of _mcCategoryOrder and refreshes the search hint. Clicking a
 * chip passes its category to ShowMinecraftVersions, and the tab then registers itself with
 * SettingsManager.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using lanneren.Core;
using lanneren.Engine;
using Ookii.Dialogs.Wpf;
/// <summary>
/// OptimizeGamesV.xaml 的交互逻辑
/// </summary>

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeGamesV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        public OptimizeGamesV()
        {
            // Must run first, since the version section below uses the named panels that the XAML
            // creates.
            InitializeComponent();
            // 初始化 Minecraft 下载区（版本卡片）
            InitializeMinecraftVersionSection();
            // The task is discarded rather than awaited, so the constructor returns before
            // registration finishes.
            _ = SettingsManager.RegisterTabAsync(this);
        }

        /// <summary>
        /// Minecraft 版本区域：构建版本标签与版本卡片
        /// </summary>
        private void InitializeMinecraftVersionSection()
        {
            // Clearing both panels makes a repeat call rebuild the chips instead of duplicating
            // them.
            MinecraftVersionCategoryChips.Children.Clear();
            MinecraftVersionTiles.Children.Clear();

            // Chips are added in the order of _mcCategoryOrder.
            foreach (var category in _mcCategoryOrder)
            {
                var chip = CreateMinecraftCategoryChip(category);
                MinecraftVersionCategoryChips.Children.Add(chip);
            }

            UpdateMinecraftVersionSearchHint();
        }

        // 创建单个版本分类标签（按版本号分类）
        private Border CreateMinecraftCategoryChip(string category)
        {
            var border = new Border
            {
                Width = 44,
                Height = 26,
                Margin = new Thickness(0, 0, 8, 8),
                Cursor = Cursors.Hand,
                CornerRadius = new CornerRadius(12)
            };

            border.Tag = category;
            // The lambda captures this call's category, so each chip opens its own category.
            border.MouseLeftButtonUp += (_, _) => ShowMinecraftVersions(category);

            var label = new TextBlock
            {
                Text = category,
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(0x7b, 0x2d, 0x20)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            border.Child = label;
            return border;
        }
    }
}
