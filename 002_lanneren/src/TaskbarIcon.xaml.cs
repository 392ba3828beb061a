/*
 * Wraps, one expression each, the WPF, System.Drawing, resource and string calls that the window's
 * tray menu code relies on. These calls set MenuItem headers, tags, styles, icons and click
 * handlers, build Image, TextBlock, StackPanel, Border and Separator elements, read localized
 * strings, scale image files and join command-line text. Every helper is static and keeps no
 * state; those taking a TaskbarIcon either read its Main_TaskBar_Menu or forward to its instance
 * methods PopulateTraySubMenu, CreateMenuItem and ResizeImage. Used as a hand-written foreach, the
 * enumerator helpers must run in order: GetChildEnumerator, then MoveToNextChild before each
 * GetCurrentChild, then DisposeEnumerator after the loop.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using lanneren.Core;
using SWBrush = System.Windows.Media.Brush;
using SWColor = System.Windows.Media.Color;
using SWImage = System.Windows.Controls.Image;
using SWImageSource = System.Windows.Media.ImageSource;
using SWSolidColorBrush = System.Windows.Media.SolidColorBrush;
using SWStackPanel = System.Windows.Controls.StackPanel;
using SWStyle = System.Windows.Style;
using SWTextBlock = System.Windows.Controls.TextBlock;
using SWThickness = System.Windows.Thickness;
using SWBitmapImage = System.Windows.Media.Imaging.BitmapImage;
using SWRenderOptions = System.Windows.Media.RenderOptions;
using SWBitmapScalingMode = System.Windows.Media.BitmapScalingMode;
using SWVerticalAlignment = System.Windows.VerticalAlignment;

namespace lanneren
{
    public partial class TaskbarIcon : System.Windows.Window
    {
        private static void SetActionHeader(System.Windows.Controls.HeaderedItemsControl a, object b) => a.Header = b;
        private static string GetActionId(CockpitTrayAction a) => a.Id;
        private static void SetActionTag(FrameworkElement a, object b) => a.Tag = b;
        /// <summary>
        /// FindResource searches the element, then its ancestors, then application resources, and
        /// throws ResourceReferenceKeyNotFoundException when the key is absent instead of returning
        /// null. The result is typed object, so it has to be cast to Style before SetActionStyle
        /// accepts it.
        /// </summary>
        private static object FindActionResource(FrameworkElement a, object b) => a.FindResource(b);
        private static void SetActionStyle(FrameworkElement a, SWStyle b) => a.Style = b;
        private static string GetActionIconPath(CockpitTrayAction a) => a.IconPath;
        /// <summary>
        /// Null, empty and whitespace-only strings all count as blank here, so a path of "   " is
        /// treated the same as having no icon path at all.
        /// </summary>
        private static bool IsActionIconPathBlank(string a) => string.IsNullOrWhiteSpace(a);
        /// <summary>
        /// Forwards to the action's own GetIconSource; nothing here checks the result, so a null
        /// source reaches SetActionIconSource unchanged.
        /// </summary>
        private static SWImageSource GetActionIconSource(CockpitTrayAction a) => a.GetIconSource();
        private static SWImage CreateActionIconImage() => new SWImage();
        private static void SetActionIconWidth(FrameworkElement a, double b) => a.Width = b;
        private static void SetActionIconHeight(FrameworkElement a, double b) => a.Height = b;
        /// <summary>
        /// Device-pixel snapping, layout rounding and the bitmap scaling mode together keep a small
        /// icon on whole device pixels, so it is not blurred by sub-pixel placement.
        /// </summary>
        private static void SetActionIconSnapsToDevicePixels(UIElement a, bool b) => a.SnapsToDevicePixels = b;
        private static void SetActionIconUseLayoutRounding(FrameworkElement a, bool b) => a.UseLayoutRounding = b;
        private static void SetActionIconSource(SWImage a, SWImageSource b) => a.Source = b;
        /// <summary>
        /// BitmapScalingMode is an attached property, so it can be set on any DependencyObject; it
        /// picks the resampling used when the image is drawn at a size different from its source.
        /// </summary>
        private static void SetActionIconScalingMode(DependencyObject a, SWBitmapScalingMode b) => SWRenderOptions.SetBitmapScalingMode(a, b);
        private static void SetActionMenuIcon(MenuItem a, object b) => a.Icon = b;
        /// <summary>
        /// The += adds a handler rather than replacing one, so attaching the same handler twice to
        /// one MenuItem runs it twice per click.
        /// </summary>
        private static void AddActionClickHandler(MenuItem a, RoutedEventHandler b) => a.Click += b;
        private static System.Resources.ResourceManager GetLangResourceManager() => lanneren.Properties.Langs.lang.ResourceManager;
        private static System.Globalization.CultureInfo GetLangCulture() => lanneren.Properties.Langs.lang.Culture;
        /// <summary>
        /// ResourceManager.GetString returns null when the key has no entry in the culture or its
        /// fallbacks, and a null culture means the current UI culture is used; IsLocalizedTextBlank
        /// catches the null and empty results.
        /// </summary>
        private static string GetLocalizedString(System.Resources.ResourceManager a, string b, System.Globalization.CultureInfo c) => a.GetString(b, c);
        private static bool IsLocalizedTextBlank(string a) => string.IsNullOrWhiteSpace(a);
        private static MenuItem CreateTitleMenuItem() => new MenuItem();
        private static void SetTitleMenuItemName(FrameworkElement a, string b) => a.Name = b;
        private static void SetTitleMenuItemHeader(System.Windows.Controls.HeaderedItemsControl a, object b) => a.Header = b;
        /// <summary>
        /// A disabled, non-focusable item is still drawn but cannot be clicked or reached with
        /// keyboard navigation.
        /// </summary>
        private static void SetTitleMenuItemEnabled(UIElement a, bool b) => a.IsEnabled = b;
        private static void SetTitleMenuItemFocusable(UIElement a, bool b) => a.Focusable = b;
        private static object FindTitleResource(FrameworkElement a, object b) => a.FindResource(b);
        private static void SetTitleMenuItemStyle(FrameworkElement a, SWStyle b) => a.Style = b;
        private static string GetTrayItemIconPath(lanneren.Models.ITrayItem a) => a.IconPath;
        private static bool IsTrayItemIconPathBlank(string a) => string.IsNullOrWhiteSpace(a);
        private static string GetGroupEffectiveIconPath(lanneren.Models.TrayGroup a) => a.EffectiveIconPath;
        private static bool IsShortcutRunAsAdmin(lanneren.Models.TrayShortcut a) => a.RunAsAdmin;
        /// <summary>
        /// Forwards to TryGetPlacementSummary with the same out parameter, so b is assigned by that
        /// call whatever bool it returns.
        /// </summary>
        private static bool TryGetItemPlacementSummary(lanneren.Models.ITrayItem a, out string b) => TryGetPlacementSummary(a, out b);
        private static SWTextBlock CreateHeaderNameText() => new SWTextBlock();
        private static string GetHeaderItemName(lanneren.Models.ITrayItem a) => a.Name;
        private static void SetHeaderNameText(SWTextBlock a, string b) => a.Text = b;
        private static void SetHeaderNameVerticalAlignment(FrameworkElement a, SWVerticalAlignment b) => a.VerticalAlignment = b;
        private static SWStackPanel CreateHeaderPanel() => new SWStackPanel();
        private static void SetHeaderPanelOrientation(SWStackPanel a, System.Windows.Controls.Orientation b) => a.Orientation = b;
        /// <summary>
        /// The returned collection is live: elements added through AddToPanel or
        /// AddAdminBadgeToPanel show up in the panel at once.
        /// </summary>
        private static System.Windows.Controls.UIElementCollection GetPanelChildren(Panel a) => a.Children;
        private static SWTextBlock CreateHeaderLabelText() => new SWTextBlock();
        private static string GetHeaderLabelName(lanneren.Models.ITrayItem a) => a.Name;
        private static void SetHeaderLabelText(SWTextBlock a, string b) => a.Text = b;
        private static void SetHeaderLabelVerticalAlignment(FrameworkElement a, SWVerticalAlignment b) => a.VerticalAlignment = b;
        /// <summary>
        /// Returns the index of the added element. UIElementCollection.Add throws if the element
        /// already belongs to another panel, so each TextBlock or badge needs a fresh instance per
        /// header.
        /// </summary>
        private static int AddToPanel(System.Windows.Controls.UIElementCollection a, UIElement b) => a.Add(b);
        private static Border CreateAdminBadge() => new Border();
        private static void SetAdminBadgeWidth(FrameworkElement a, double b) => a.Width = b;
        private static void SetAdminBadgeHeight(FrameworkElement a, double b) => a.Height = b;
        /// <summary>
        /// Thickness takes its four values in left, top, right, bottom order.
        /// </summary>
        private static SWThickness CreateAdminBadgeMargin(double a, double b, double c, double d) => new SWThickness(a, b, c, d);
        private static void SetAdminBadgeMargin(FrameworkElement a, SWThickness b) => a.Margin = b;
        /// <summary>
        /// A single value rounds all four corners equally.
        /// </summary>
        private static System.Windows.CornerRadius CreateAdminBadgeCornerRadius(double a) => new System.Windows.CornerRadius(a);
        private static void SetAdminBadgeCornerRadius(Border a, System.Windows.CornerRadius b) => a.CornerRadius = b;
        /// <summary>
        /// FromRgb always yields a fully opaque color (alpha 255).
        /// </summary>
        private static SWColor CreateAdminBadgeColor(byte a, byte b, byte c) => SWColor.FromRgb(a, b, c);
        /// <summary>
        /// Each call makes a new, unfrozen brush, so badges built from separate calls do not share
        /// a brush instance.
        /// </summary>
        private static SWSolidColorBrush CreateAdminBadgeBrush(SWColor a) => new SWSolidColorBrush(a);
        private static void SetAdminBadgeBackground(Border a, SWBrush b) => a.Background = b;
        private static void SetAdminBadgeBorderBrush(Border a, SWBrush b) => a.BorderBrush = b;
        /// <summary>
        /// Unlike CreateAdminBadgeMargin, this single-value Thickness applies the same width to all
        /// four sides.
        /// </summary>
        private static SWThickness CreateAdminBadgeBorderThickness(double a) => new SWThickness(a);
        private static void SetAdminBadgeBorderThickness(Border a, SWThickness b) => a.BorderThickness = b;
        /// <summary>
        /// Reads the localized property at call time, so the tooltip text follows the culture set
        /// on the resource class when the badge is built.
        /// </summary>
        private static string GetRunAsAdminToolTip() => lanneren.Properties.Langs.lang.tray_setting_run_as_admin;
        private static void SetAdminBadgeToolTip(FrameworkElement a, object b) => a.ToolTip = b;
        private static void SetAdminBadgeVerticalAlignment(FrameworkElement a, SWVerticalAlignment b) => a.VerticalAlignment = b;
        private static SWTextBlock CreateAdminBadgeText() => new SWTextBlock();
        private static void SetAdminBadgeText(SWTextBlock a, string b) => a.Text = b;
        private static void SetAdminBadgeFontSize(SWTextBlock a, double b) => a.FontSize = b;
        private static System.Windows.FontWeight GetBoldFontWeight() => System.Windows.FontWeights.Bold;
        private static void SetAdminBadgeFontWeight(SWTextBlock a, System.Windows.FontWeight b) => a.FontWeight = b;
        private static SWColor CreateAdminBadgeTextColor(byte a, byte b, byte c) => SWColor.FromRgb(a, b, c);
        private static SWSolidColorBrush CreateAdminBadgeTextBrush(SWColor a) => new SWSolidColorBrush(a);
        private static void SetAdminBadgeForeground(SWTextBlock a, SWBrush b) => a.Foreground = b;
        private static void SetAdminBadgeTextHorizontalAlignment(FrameworkElement a, System.Windows.HorizontalAlignment b) => a.HorizontalAlignment = b;
        private static void SetAdminBadgeTextVerticalAlignment(FrameworkElement a, SWVerticalAlignment b) => a.VerticalAlignment = b;
        private static SWThickness CreateAdminBadgeTextMargin(double a, double b, double c, double d) => new SWThickness(a, b, c, d);
        private static void SetAdminBadgeTextMargin(FrameworkElement a, SWThickness b) => a.Margin = b;
        /// <summary>
        /// A Decorator holds one child; setting Child again replaces the previous one.
        /// </summary>
        private static void SetAdminBadgeChild(System.Windows.Controls.Decorator a, UIElement b) => a.Child = b;
        private static int AddAdminBadgeToPanel(System.Windows.Controls.UIElementCollection a, UIElement b) => a.Add(b);
        private static string GetTrayItemId(lanneren.Models.ITrayItem a) => a.Id;
        /// <summary>
        /// b is a regular expression, and in c any $ sequences refer to match groups; a null input
        /// or pattern throws ArgumentNullException. Example: ReplaceWithPattern("a-b c",
        /// "[^A-Za-z0-9_]", "_") returns "a_b_c".
        /// </summary>
        private static string ReplaceWithPattern(string a, string b, string c) => System.Text.RegularExpressions.Regex.Replace(a, b, c);
        private static lanneren.Models.TrayGroupMenuBehavior GetGroupMenuBehavior(lanneren.Models.TrayGroup a) => a.MenuBehavior;
        private static System.Collections.ObjectModel.ObservableCollection<lanneren.Models.ITrayItem> GetGroupChildren(lanneren.Models.TrayGroup a) => a.Children;
        /// <summary>
        /// Takes the Collection base type, so the ObservableCollection from GetGroupChildren can be
        /// passed straight in; an empty group gives 0.
        /// </summary>
        private static int GetGroupChildCount(System.Collections.ObjectModel.Collection<lanneren.Models.ITrayItem> a) => a.Count;
        private static MenuItem CreateItemMenuItem() => new MenuItem();
        private static void SetItemMenuItemTag(FrameworkElement a, object b) => a.Tag = b;
        private static object FindItemResource(FrameworkElement a, object b) => a.FindResource(b);
        private static void SetItemMenuItemStyle(FrameworkElement a, SWStyle b) => a.Style = b;
        /// <summary>
        /// String + treats null as empty, so ConcatItemName("x", null) returns "x" instead of
        /// throwing.
        /// </summary>
        private static string ConcatItemName(string a, string b) => a + b;
        private static void SetItemMenuItemName(FrameworkElement a, string b) => a.Name = b;
        private static UIElement BuildItemHeader(lanneren.Models.ITrayItem a) => BuildTrayMenuHeader(a);
        private static void SetItemMenuItemHeader(System.Windows.Controls.HeaderedItemsControl a, object b) => a.Header = b;
        /// <summary>
        /// Forwards to GetItemIconPath; the result is checked by IsMenuItemIconPathBlank, which
        /// treats null and whitespace as no icon.
        /// </summary>
        private static string ResolveMenuItemIconPath(lanneren.Models.ITrayItem a) => GetItemIconPath(a);
        private static bool IsMenuItemIconPathBlank(string a) => string.IsNullOrWhiteSpace(a);
        /// <summary>
        /// Returns a new converter on every call, so each menu item gets its own converter
        /// instance.
        /// </summary>
        private static IconPathToImageSourceConverter CreateIconConverter() => new IconPathToImageSourceConverter();
        private static SWImage CreateItemIconImage() => new SWImage();
        private static void SetItemIconWidth(FrameworkElement a, double b) => a.Width = b;
        private static void SetItemIconHeight(FrameworkElement a, double b) => a.Height = b;
        private static void SetItemIconSnapsToDevicePixels(UIElement a, bool b) => a.SnapsToDevicePixels = b;
        private static void SetItemIconUseLayoutRounding(FrameworkElement a, bool b) => a.UseLayoutRounding = b;
        private static void SetItemIconScalingMode(DependencyObject a, SWBitmapScalingMode b) => SWRenderOptions.SetBitmapScalingMode(a, b);
        /// <summary>
        /// Returns the Type for a runtime handle, such as one taken from typeof, in the shape
        /// needed for ConvertIconPath's target-type argument.
        /// </summary>
        private static System.Type GetTypeFromHandle(RuntimeTypeHandle a) => System.Type.GetTypeFromHandle(a);
        private static System.Globalization.CultureInfo GetInvariantCulture() => System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Calls IValueConverter.Convert directly, outside any binding; the result is typed object
        /// and has to be cast to ImageSource before SetItemIconSource accepts it.
        /// </summary>
        private static object ConvertIconPath(IconPathToImageSourceConverter a, object b, Type c, object d, System.Globalization.CultureInfo e) => a.Convert(b, c, d, e);
        private static void SetItemIconSource(SWImage a, SWImageSource b) => a.Source = b;
        private static DependencyProperty GetImageSourceProperty() => SWImage.SourceProperty;
        /// <summary>
        /// The string is a property path read from the binding source, not a value.
        /// </summary>
        private static Binding CreateBinding(string a) => new Binding(a);
        /// <summary>
        /// An explicit Source overrides the target's DataContext for this binding. Source,
        /// Converter and ConverterParameter must all be set before ApplyBinding, because a Binding
        /// that is already in use throws InvalidOperationException when changed.
        /// </summary>
        private static void SetBindingSource(Binding a, object b) => a.Source = b;
        private static void SetBindingConverter(Binding a, IValueConverter b) => a.Converter = b;
        private static void SetBindingConverterParameter(Binding a, object b) => a.ConverterParameter = b;
        /// <summary>
        /// SetBinding replaces any local value or earlier binding on that property and returns the
        /// new binding expression.
        /// </summary>
        private static System.Windows.Data.BindingExpressionBase ApplyBinding(DependencyObject a, DependencyProperty b, System.Windows.Data.BindingBase c) => System.Windows.Data.BindingOperations.SetBinding(a, b, c);
        private static void SetItemMenuIcon(MenuItem a, object b) => a.Icon = b;
        /// <summary>
        /// With UriKind.Absolute a relative string throws UriFormatException, and with
        /// UriKind.Relative an absolute one does.
        /// </summary>
        private static Uri CreateItemIconUri(string a, UriKind b) => new Uri(a, b);
        /// <summary>
        /// The BitmapImage constructor starts loading from the Uri right away, so a bad path or
        /// file surfaces here rather than at render time.
        /// </summary>
        private static SWBitmapImage CreateItemBitmap(Uri a) => new SWBitmapImage(a);
        private static void SetItemBitmapSource(SWImage a, SWImageSource b) => a.Source = b;
        private static void AddItemClickHandler(MenuItem a, RoutedEventHandler b) => a.Click += b;
        /// <summary>
        /// Forwards to the window's PopulateTraySubMenu with the same menu item, group and string.
        /// </summary>
        private static void FillTraySubMenu(TaskbarIcon a, MenuItem b, lanneren.Models.TrayGroup c, string d) => a.PopulateTraySubMenu(b, c, d);
        private static System.Collections.ObjectModel.ObservableCollection<lanneren.Models.ITrayItem> GetSubMenuChildren(lanneren.Models.TrayGroup a) => a.Children;
        /// <summary>
        /// Modifying the ObservableCollection while this enumerator is live makes the next
        /// MoveToNextChild throw InvalidOperationException.
        /// </summary>
        private static System.Collections.Generic.IEnumerator<lanneren.Models.ITrayItem> GetChildEnumerator(System.Collections.ObjectModel.Collection<lanneren.Models.ITrayItem> a) => a.GetEnumerator();
        /// <summary>
        /// Current is only valid after MoveToNextChild has returned true.
        /// </summary>
        private static lanneren.Models.ITrayItem GetCurrentChild(System.Collections.Generic.IEnumerator<lanneren.Models.ITrayItem> a) => a.Current;
        private static System.Windows.Controls.ItemCollection GetSubMenuItems(ItemsControl a) => a.Items;
        private static MenuItem CreateChildMenuItem(TaskbarIcon a, lanneren.Models.ITrayItem b, string c) => a.CreateMenuItem(b, c);
        /// <summary>
        /// ItemCollection.Add throws InvalidOperationException if the ItemsControl has an
        /// ItemsSource set, since then Items is read-only.
        /// </summary>
        private static int AddSubMenuItem(System.Windows.Controls.ItemCollection a, object b) => a.Add(b);
        private static bool MoveToNextChild(System.Collections.IEnumerator a) => a.MoveNext();
        /// <summary>
        /// Disposing after the loop, including when it exits early or throws, releases the
        /// enumerator the same way foreach would.
        /// </summary>
        private static void DisposeEnumerator(IDisposable a) => a.Dispose();
        private static int GetSubMenuChildCount(System.Collections.ObjectModel.Collection<lanneren.Models.ITrayItem> a) => a.Count;
        private static System.Windows.Controls.Separator CreateSubMenuSeparator() => new System.Windows.Controls.Separator();
        private static SWColor CreateSeparatorColor(byte a, byte b, byte c) => SWColor.FromRgb(a, b, c);
        private static SWSolidColorBrush CreateSeparatorBrush(SWColor a) => new SWSolidColorBrush(a);
        private static void SetSeparatorBackground(System.Windows.Controls.Control a, SWBrush b) => a.Background = b;
        /// <summary>
        /// Margin values are in left, top, right, bottom order.
        /// </summary>
        private static SWThickness CreateSeparatorMargin(double a, double b, double c, double d) => new SWThickness(a, b, c, d);
        private static void SetSeparatorMargin(FrameworkElement a, SWThickness b) => a.Margin = b;
        private static int AddSubMenuSeparator(System.Windows.Controls.ItemCollection a, object b) => a.Add(b);
        private static MenuItem CreateRunAllMenuItem() => new MenuItem();
        private static string GetRunAllText() => lanneren.Properties.Langs.lang.tray_group_run_all;
        private static void SetRunAllHeader(System.Windows.Controls.HeaderedItemsControl a, object b) => a.Header = b;
        /// <summary>
        /// Tag accepts any object; a click handler can read it back from the sender MenuItem.
        /// </summary>
        private static void SetRunAllTag(FrameworkElement a, object b) => a.Tag = b;
        private static object FindRunAllResource(FrameworkElement a, object b) => a.FindResource(b);
        private static void SetRunAllStyle(FrameworkElement a, SWStyle b) => a.Style = b;
        private static void AddRunAllClickHandler(MenuItem a, RoutedEventHandler b) => a.Click += b;
        private static MenuItem CreateExtraMenuItem() => new MenuItem();
        private static string ConcatExtraName(string a, string b) => a + b;
        private static void SetExtraMenuItemName(FrameworkElement a, string b) => a.Name = b;
        private static void SetExtraMenuItemHeader(System.Windows.Controls.HeaderedItemsControl a, object b) => a.Header = b;
        private static object FindExtraResource(FrameworkElement a, object b) => a.FindResource(b);
        private static void SetExtraMenuItemStyle(FrameworkElement a, SWStyle b) => a.Style = b;
        private static void AddExtraClickHandler(MenuItem a, RoutedEventHandler b) => a.Click += b;
        /// <summary>
        /// Replaces every ordinal occurrence of b. A null a throws NullReferenceException, an empty
        /// b throws ArgumentException, and a null c removes the matches.
        /// </summary>
        private static string ReplaceText(string a, string b, string c) => a.Replace(b, c);
        /// <summary>
        /// File.Exists returns false for a null, empty, malformed or inaccessible path instead of
        /// throwing.
        /// </summary>
        private static bool ExtraIconFileExists(string a) => System.IO.File.Exists(a);
        /// <summary>
        /// Forwards all four arguments, unchanged and in order, to the window's ResizeImage.
        /// </summary>
        private static void ResizeIconImage(TaskbarIcon a, string b, string c, int d, bool e) => a.ResizeImage(b, c, d, e);
        private static string GetExtraErrorMessage(Exception e) => e.Message;
        private static string ConcatExtraMessage(string a, string b) => a + b;
        private static void WriteExtraLog(string a) => Console.WriteLine(a);
        private static SWImage CreateExtraIconImage() => new SWImage();
        private static Uri CreateExtraIconUri(string a, UriKind b) => new Uri(a, b);
        private static SWBitmapImage CreateExtraBitmap(Uri a) => new SWBitmapImage(a);
        private static void SetExtraIconSource(SWImage a, SWImageSource b) => a.Source = b;
        private static void SetExtraIconWidth(FrameworkElement a, double b) => a.Width = b;
        private static void SetExtraIconHeight(FrameworkElement a, double b) => a.Height = b;
        private static void SetExtraIconSnapsToDevicePixels(UIElement a, bool b) => a.SnapsToDevicePixels = b;
        private static void SetExtraIconUseLayoutRounding(FrameworkElement a, bool b) => a.UseLayoutRounding = b;
        private static void SetExtraMenuIcon(MenuItem a, object b) => a.Icon = b;
        /// <summary>
        /// Reads the window's Main_TaskBar_Menu context menu, whose Items collection is reached
        /// through GetMainMenuItems.
        /// </summary>
        private static ContextMenu GetMainMenu(TaskbarIcon a) => a.Main_TaskBar_Menu;
        private static System.Windows.Controls.ItemCollection GetMainMenuItems(ItemsControl a) => a.Items;
        /// <summary>
        /// An index equal to Count appends; anything larger or negative throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static void InsertMainMenuItem(System.Windows.Controls.ItemCollection a, int b, object c) => a.Insert(b, c);
        /// <summary>
        /// Image.FromFile keeps the file locked until the Image is disposed, so deleting or
        /// overwriting that same path before DisposeImage fails.
        /// </summary>
        private static System.Drawing.Image LoadImageFromFile(string a) => System.Drawing.Image.FromFile(a);
        private static bool ResizedFileExists(string a) => System.IO.File.Exists(a);
        /// <summary>
        /// File.Delete does not throw when the file is already missing, but it does throw if
        /// another handle still holds the file open.
        /// </summary>
        private static void DeleteResizedFile(string a) => System.IO.File.Delete(a);
        private static int GetImageWidth(System.Drawing.Image a) => a.Width;
        private static int GetImageHeight(System.Drawing.Image a) => a.Height;
        /// <summary>
        /// The Size comes back boxed as object, so it must be unboxed to System.Drawing.Size before
        /// CreateResizedBitmap takes it.
        /// </summary>
        private static object CreateImageSize(int a, int b) => new System.Drawing.Size(a, b);
        /// <summary>
        /// Scales the whole image to exactly the given size with no aspect correction; for example,
        /// 256x128 drawn into 32x32 is squashed vertically.
        /// </summary>
        private static System.Drawing.Bitmap CreateResizedBitmap(System.Drawing.Image a, System.Drawing.Size b) => new System.Drawing.Bitmap(a, b);
        private static System.Drawing.Imaging.ImageFormat GetPngFormat() => System.Drawing.Imaging.ImageFormat.Png;
        /// <summary>
        /// The format argument, not the file extension, decides the encoding: PNG data saved to a
        /// ".jpg" path is still PNG.
        /// </summary>
        private static void SaveImage(System.Drawing.Image a, string b, System.Drawing.Imaging.ImageFormat c) => a.Save(b, c);
        private static System.Drawing.Imaging.ImageFormat GetJpegFormat() => System.Drawing.Imaging.ImageFormat.Jpeg;
        /// <summary>
        /// Placeholders {0} and {1} receive b and c; a format string that refers to {2} or beyond
        /// throws FormatException.
        /// </summary>
        private static string FormatResizeMessage(string a, object b, object c) => string.Format(a, b, c);
        private static void WriteResizeLog(string a) => Console.WriteLine(a);
        /// <summary>
        /// Disposing a System.Drawing image frees its GDI+ handle and releases any file lock taken
        /// by Image.FromFile.
        /// </summary>
        private static void DisposeImage(IDisposable a) => a.Dispose();
        private static string GetResizeErrorMessage(Exception e) => e.Message;
        private static string ConcatResizeMessage(string a, string b) => a + b;
        private static string GetShortcutCommand(lanneren.Models.TrayShortcut a) => a.Command;
        /// <summary>
        /// Needs a non-null string; a null command throws NullReferenceException.
        /// </summary>
        private static string TrimText(string a) => a.Trim();
        private static string GetEmptyString() => string.Empty;
        private static string GetShortcutArguments(lanneren.Models.TrayShortcut a) => a.Arguments;
        /// <summary>
        /// IsNullOrEmpty, unlike the IsNullOrWhiteSpace checks above, counts a whitespace-only
        /// string such as " " as non-empty.
        /// </summary>
        private static bool IsArgumentsEmpty(string a) => string.IsNullOrEmpty(a);
        /// <summary>
        /// Null parts count as empty, so ConcatCommandLine("tool.exe", " ", "-v") gives "tool.exe
        /// -v" and ConcatCommandLine("tool.exe", null, null) gives "tool.exe".
        /// </summary>
        private static string ConcatCommandLine(string a, string b, string c) => a + b + c;
    }
}
