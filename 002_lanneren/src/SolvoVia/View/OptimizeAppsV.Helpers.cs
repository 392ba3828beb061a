/*
 * Wraps single framework and app calls for the OptimizeAppsV control in private static helpers.
 * They cover file and resource access, GDI+ image loading and resizing, WPF bitmap decoding, wheel
 * scrolling and click routing, paywall upsell text, and the text blocks that show an app's
 * executable, priority and install folder. No helper keeps state of its own; state lives in the
 * view's controls and in the optimizeGames instances the creator helpers return. Several helpers
 * repeat the same call under different names. Order matters around resources: an image loaded from
 * a file must be disposed before that file is deleted, and a BitmapImage's properties must be set
 * between BeginInit and EndInit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using Hardware.Info;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Properties;
using lanneren.Services;
using WpfAnimatedGif;

namespace lanneren.SolvoVia.View;

public partial class OptimizeAppsV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
{
    /// <summary>
    /// Returns false rather than throwing when the path is null, empty, malformed or not
    /// accessible, so false does not prove the file is absent.
    /// </summary>
    private static bool FileExists(string path)
    {
        return System.IO.File.Exists(path);
    }

    /// <summary>
    /// Returns -1 when value is absent and 0 when value is empty; for example, "Game.exe" searched
    /// for ".EXE" with OrdinalIgnoreCase gives 4. A null text or value throws.
    /// </summary>
    private static int IndexOfText(string text, string value, StringComparison comparison)
    {
        return text.IndexOf(value, comparison);
    }

    /// <summary>
    /// Throws UriFormatException when the string does not parse for the given kind, so a resource
    /// path without a scheme needs UriKind.Relative.
    /// </summary>
    private static Uri CreateUri(string uri, UriKind kind)
    {
        return new Uri(uri, kind);
    }

    /// <summary>
    /// The returned info carries an open stream that the caller must dispose after reading.
    /// </summary>
    private static StreamResourceInfo GetAppResourceStream(Uri uri)
    {
        return Application.GetResourceStream(uri);
    }

    /// <summary>
    /// Hands out the stream object held by the info, not a copy; GetResourceStreamForCopy returns
    /// the same object, so reading through one moves the position the other sees.
    /// </summary>
    private static Stream GetResourceStreamData(StreamResourceInfo info)
    {
        return info.Stream;
    }

    /// <summary>
    /// Creates the file or truncates an existing one to zero length; the caller owns the returned
    /// stream and must dispose it.
    /// </summary>
    private static System.IO.FileStream CreateFile(string path)
    {
        return System.IO.File.Create(path);
    }

    private static Stream GetResourceStreamForCopy(StreamResourceInfo info)
    {
        return info.Stream;
    }

    /// <summary>
    /// Copies from the source's current position to its end, so a stream that has already been
    /// partly read yields only the remainder.
    /// </summary>
    private static void CopyStream(Stream source, Stream destination)
    {
        source.CopyTo(destination);
    }

    /// <summary>
    /// A null argument throws here, so callers need a non-null resource before disposing it.
    /// </summary>
    private static void DisposeResource(IDisposable resource)
    {
        resource.Dispose();
    }

    private static string GetExceptionMessage(Exception exception)
    {
        return exception.Message;
    }

    /// <summary>
    /// Joins the parts in argument order; a null part becomes empty, so "a", null, "b", "c" gives
    /// "abc".
    /// </summary>
    private static string ConcatFour(string first, string second, string third, string fourth)
    {
        return first + second + third + fourth;
    }

    /// <summary>
    /// Writes to standard output, which a windowed process without an attached console does not
    /// display.
    /// </summary>
    private static void WriteConsole(string text)
    {
        Console.WriteLine(text);
    }

    /// <summary>
    /// Forwards url and path unchanged to DownloadImage on the given instance; any exception it
    /// raises reaches the caller.
    /// </summary>
    private static void DownloadImageTo(Functions functions, string url, string path)
    {
        functions.DownloadImage(url, path);
    }

    /// <summary>
    /// GDI+ keeps the source file locked until the returned image is disposed, so DisposeImage must
    /// run before DeleteFile on the same path or the delete fails.
    /// </summary>
    private static System.Drawing.Image LoadImageFromFile(string path)
    {
        return System.Drawing.Image.FromFile(path);
    }

    private static void DisposeImage(IDisposable image)
    {
        image.Dispose();
    }

    private static void DeleteFile(string path)
    {
        System.IO.File.Delete(path);
    }

    /// <summary>
    /// A static bridge to the view's instance ResizeImage; png is passed through unchanged with the
    /// source, target and size.
    /// </summary>
    private static void CallResizeImage(OptimizeAppsV view, string source, string target, int size, bool png)
    {
        view.ResizeImage(source, target, size, png);
    }

    private static string GetEmptyString()
    {
        return string.Empty;
    }

    /// <summary>
    /// Returns the bool from RemoteImageHelper.TryResizeImage; quality is passed through unchanged.
    /// </summary>
    private static bool TryResizeRemoteImage(string source, string target, int size, bool png, int quality)
    {
        return RemoteImageHelper.TryResizeImage(source, target, size, png, quality);
    }

    /// <summary>
    /// The same lock rule applies as for LoadImageFromFile: while this image is open, its file
    /// cannot be deleted or overwritten. A resize that writes back to its own source must dispose
    /// the image first.
    /// </summary>
    private static System.Drawing.Image LoadImageForResize(string path)
    {
        return System.Drawing.Image.FromFile(path);
    }

    private static bool ResizeTargetExists(string path)
    {
        return System.IO.File.Exists(path);
    }

    /// <summary>
    /// Does nothing when the file is absent, but throws when the directory is missing or the file
    /// is locked or read-only.
    /// </summary>
    private static void DeleteResizeTarget(string path)
    {
        System.IO.File.Delete(path);
    }

    /// <summary>
    /// Width in pixels. Together with GetImageHeight it gives the aspect ratio; for example, 400 by
    /// 200 scaled to width 100 keeps a height of 50.
    /// </summary>
    private static int GetImageWidth(System.Drawing.Image image)
    {
        return image.Width;
    }

    private static int GetImageHeight(System.Drawing.Image image)
    {
        return image.Height;
    }

    /// <summary>
    /// Returns the Size boxed as object, so a caller must cast it back to System.Drawing.Size
    /// before passing it to CreateResizedBitmap.
    /// </summary>
    private static object CreateSize(int width, int height)
    {
        return new System.Drawing.Size(width, height);
    }

    /// <summary>
    /// Stretches the whole image to exactly the given size, so a size that ignores the source
    /// aspect ratio distorts the picture. The new bitmap does not depend on the source, which may
    /// be disposed afterwards.
    /// </summary>
    private static System.Drawing.Bitmap CreateResizedBitmap(System.Drawing.Image image, System.Drawing.Size size)
    {
        return new System.Drawing.Bitmap(image, size);
    }

    private static System.Drawing.Imaging.ImageFormat GetPngFormat()
    {
        return System.Drawing.Imaging.ImageFormat.Png;
    }

    /// <summary>
    /// Encodes in the given format whatever the path's extension, so a .jpg path saved with the PNG
    /// format holds PNG data.
    /// </summary>
    private static void SaveImage(System.Drawing.Image image, string path, System.Drawing.Imaging.ImageFormat format)
    {
        image.Save(path, format);
    }

    private static System.Drawing.Imaging.ImageFormat GetJpegFormat()
    {
        return System.Drawing.Imaging.ImageFormat.Jpeg;
    }

    /// <summary>
    /// Releases the bitmap's native GDI+ memory, which the garbage collector does not account for
    /// promptly.
    /// </summary>
    private static void DisposeBitmap(IDisposable bitmap)
    {
        bitmap.Dispose();
    }

    /// <summary>
    /// Takes only the message text; the exception type and stack trace are not included.
    /// </summary>
    private static string GetResizeErrorMessage(Exception exception)
    {
        return exception.Message;
    }

    private static string ConcatTwo(string first, string second)
    {
        return first + second;
    }

    private static void WriteResizeError(string text)
    {
        Console.WriteLine(text);
    }

    /// <summary>
    /// Controls must be read on the UI thread, because WPF elements throw when they are accessed
    /// from another thread.
    /// </summary>
    private static TextBox GetSearchBox(OptimizeAppsV view)
    {
        return view.SearchGame;
    }

    private static string GetSearchText(TextBox box)
    {
        return box.Text;
    }

    /// <summary>
    /// The context is typed object and is null when none is set or inherited, so callers cast it
    /// before reading OnClick.
    /// </summary>
    private static object GetDataContext(System.Windows.FrameworkElement element)
    {
        return element.DataContext;
    }

    private static Action GetAppClickAction(AppsListDataSimple app)
    {
        return app.OnClick;
    }

    /// <summary>
    /// Calls Invoke directly, so a null OnClick from GetAppClickAction throws here.
    /// </summary>
    private static void InvokeAction(Action action)
    {
        action.Invoke();
    }

    /// <summary>
    /// Setting Handled to true stops the routed event from reaching handlers further up the element
    /// tree.
    /// </summary>
    private static void SetHandled(RoutedEventArgs args, bool handled)
    {
        args.Handled = handled;
    }

    /// <summary>
    /// Delegates to the view's generic FindParent, with name selecting which ScrollViewer to match.
    /// </summary>
    private static ScrollViewer FindParentScrollViewer(OptimizeAppsV view, DependencyObject child, string name)
    {
        return view.FindParent<ScrollViewer>(child, name);
    }

    private static double GetVerticalOffset(ScrollViewer scroll)
    {
        return scroll.VerticalOffset;
    }

    /// <summary>
    /// Delta is positive when the wheel turns away from the user, commonly 120 per notch, so an
    /// offset of 300 minus 120 gives 180.
    /// </summary>
    private static int GetWheelDelta(MouseWheelEventArgs args)
    {
        return args.Delta;
    }

    /// <summary>
    /// The ScrollViewer keeps the offset between 0 and its scrollable height, so asking for a
    /// negative offset stops at the top.
    /// </summary>
    private static void ScrollToOffset(ScrollViewer scroll, double offset)
    {
        scroll.ScrollToVerticalOffset(offset);
    }

    /// <summary>
    /// Marking the wheel event handled keeps an enclosing ScrollViewer from scrolling as well.
    /// </summary>
    private static void SetWheelHandled(RoutedEventArgs args, bool handled)
    {
        args.Handled = handled;
    }

    private static ScrollViewer GetPaywallAppsScroll(OptimizeAppsV view)
    {
        return view.PaywallAppsScroll;
    }

    private static double GetPaywallScrollOffset(ScrollViewer scroll)
    {
        return scroll.VerticalOffset;
    }

    private static int GetPaywallWheelDelta(MouseWheelEventArgs args)
    {
        return args.Delta;
    }

    /// <summary>
    /// The same offset arithmetic applies as in ScrollToOffset, here on the paywall list.
    /// </summary>
    private static void ScrollPaywallTo(ScrollViewer scroll, double offset)
    {
        scroll.ScrollToVerticalOffset(offset);
    }

    private static object GetPaywallDataContext(System.Windows.FrameworkElement element)
    {
        return element.DataContext;
    }

    /// <summary>
    /// A static bridge to the view's instance ShowPaywallAppUpsell.
    /// </summary>
    private static void ShowUpsellFor(OptimizeAppsV view, PaywallMatchedApp app)
    {
        view.ShowPaywallAppUpsell(app);
    }

    /// <summary>
    /// Returns null when the element is not part of a window's visual tree.
    /// </summary>
    private static Window GetOwnerWindow(DependencyObject element)
    {
        return Window.GetWindow(element);
    }

    /// <summary>
    /// Resolved from localized resources for the current UI culture.
    /// </summary>
    private static string GetUpsellTitle()
    {
        return lanneren.Properties.Langs.lang.paywall_app_upsell_title;
    }

    private static string GetPaywallAppName(PaywallMatchedApp app)
    {
        return app.Name;
    }

    /// <summary>
    /// Substitutes arg for {0}; for example, "Get {0}" with "Chess" yields "Get Chess". A format
    /// containing {1} throws FormatException, because only one argument is given.
    /// </summary>
    private static string FormatText(string format, object arg)
    {
        return string.Format(format, arg);
    }

    private static string GetUpsellBody()
    {
        return lanneren.Properties.Langs.lang.paywall_app_upsell_body;
    }

    /// <summary>
    /// Null when no WPF Application object exists in the process.
    /// </summary>
    private static Application GetCurrentApplication()
    {
        return Application.Current;
    }

    /// <summary>
    /// Expects the App type rather than Application, so the value from GetCurrentApplication needs
    /// a cast first.
    /// </summary>
    private static bool CanOfferTrial(App app)
    {
        return TrialUiHelper.CanOfferTrial(app);
    }

    /// <summary>
    /// The upgrade and trial callbacks pass through unchanged; canOfferTrial decides whether the
    /// trial choice is offered.
    /// </summary>
    private static void ShowUpsellDialog(Window owner, string title, string body, Action onUpgrade, Action onTrial, bool canOfferTrial)
    {
        PaywallCatalogUpsellDialog.Show(owner, title, body, onUpgrade, onTrial, canOfferTrial);
    }

    private static object GetFoundDataContext(System.Windows.FrameworkElement element)
    {
        return element.DataContext;
    }

    private static Action GetFoundAppClickAction(AppFoundData app)
    {
        return app.OnClick;
    }

    private static void InvokeFoundAction(Action action)
    {
        action.Invoke();
    }

    private static ScrollViewer GetRightMainScroll(OptimizeAppsV view)
    {
        return view.Right_main_scroll;
    }

    /// <summary>
    /// A new BlurEffect starts with a radius of 5 until SetBlurRadius changes it.
    /// </summary>
    private static BlurEffect CreateBlurEffect()
    {
        return new BlurEffect();
    }

    private static void SetBlurRadius(BlurEffect effect, double radius)
    {
        effect.Radius = radius;
    }

    /// <summary>
    /// An element holds one Effect, so assigning replaces any previous one.
    /// </summary>
    private static void SetEffect(UIElement element, Effect effect)
    {
        element.Effect = effect;
    }

    private static Border GetLoadBox(OptimizeAppsV view)
    {
        return view.LoadBox;
    }

    /// <summary>
    /// Collapsed frees the element's layout space, while Hidden keeps it reserved.
    /// </summary>
    private static void SetVisibility(UIElement element, Visibility visibility)
    {
        element.Visibility = visibility;
    }

    /// <summary>
    /// Passing null removes the blur that SetEffect applied.
    /// </summary>
    private static void ClearEffect(UIElement element, Effect effect)
    {
        element.Effect = effect;
    }

    private static bool IconFileExists(string path)
    {
        return System.IO.File.Exists(path);
    }

    /// <summary>
    /// The share mode decides what other handles may do while the icon is read; for example, Read
    /// allows other readers only.
    /// </summary>
    private static System.IO.FileStream OpenFileStream(string path, System.IO.FileMode mode, System.IO.FileAccess access, System.IO.FileShare share)
    {
        return new System.IO.FileStream(path, mode, access, share);
    }

    private static BitmapImage CreateBitmapImage()
    {
        return new BitmapImage();
    }

    /// <summary>
    /// BitmapImage properties may only be set between BeginInit and EndInit; setting StreamSource
    /// outside that bracket throws.
    /// </summary>
    private static void BeginBitmapInit(BitmapImage image)
    {
        image.BeginInit();
    }

    /// <summary>
    /// With OnLoad the whole stream is decoded during EndInit, which lets DisposeIconStream run
    /// right afterwards without breaking the image.
    /// </summary>
    private static void SetBitmapCacheOption(BitmapImage image, BitmapCacheOption option)
    {
        image.CacheOption = option;
    }

    private static void SetBitmapStreamSource(BitmapImage image, Stream stream)
    {
        image.StreamSource = stream;
    }

    private static void EndBitmapInit(BitmapImage image)
    {
        image.EndInit();
    }

    /// <summary>
    /// A frozen bitmap is read-only and may be used from threads other than the one that created
    /// it.
    /// </summary>
    private static bool IsFrozen(System.Windows.Freezable freezable)
    {
        return freezable.IsFrozen;
    }

    /// <summary>
    /// Pixel size ignores DPI, unlike Width in device-independent units; for example, a 96-pixel
    /// icon at 192 DPI is 48 units wide.
    /// </summary>
    private static int GetPixelWidth(BitmapSource source)
    {
        return source.PixelWidth;
    }

    private static int GetPixelHeight(BitmapSource source)
    {
        return source.PixelHeight;
    }

    private static void DisposeIconStream(IDisposable stream)
    {
        stream.Dispose();
    }

    /// <summary>
    /// Returns a new optimizeGames on each call, so these creator helpers share no instance.
    /// </summary>
    private static optimizeGames CreateOptimizerForPriority()
    {
        return new optimizeGames();
    }

    private static TextBlock GetCurrentPrBlock(OptimizeAppsV view)
    {
        return view.CurrentPr;
    }

    private static TextBlock GetAppExeBlock(OptimizeAppsV view)
    {
        return view.APPEXE;
    }

    private static string GetAppExeText(TextBlock block)
    {
        return block.Text;
    }

    /// <summary>
    /// Returns whatever CheckPriority gives for the executable name; SetCurrentPrText shows that
    /// value in CurrentPr.
    /// </summary>
    private static string CheckPriorityOf(optimizeGames optimizer, string exe)
    {
        return optimizer.CheckPriority(exe);
    }

    private static void SetCurrentPrText(TextBlock block, string text)
    {
        block.Text = text;
    }

    private static TextBlock GetAppIdBlock(OptimizeAppsV view)
    {
        return view.APPID;
    }

    private static string GetAppIdText(TextBlock block)
    {
        return block.Text;
    }

    private static optimizeGames CreateOptimizerForFolder()
    {
        return new optimizeGames();
    }

    private static TextBlock GetInstallFolderBlock(OptimizeAppsV view)
    {
        return view.Right_InstallFolder;
    }

    private static TextBlock GetNameBlock(OptimizeAppsV view)
    {
        return view.Right_name;
    }

    private static string GetNameText(TextBlock block)
    {
        return block.Text;
    }

    /// <summary>
    /// The four strings go in the order id, name, path, mode; swapping two of them still compiles,
    /// so the order has to be checked at each call.
    /// </summary>
    private static string GetInstallFolderOf(optimizeGames optimizer, string id, string name, string path, string mode)
    {
        return optimizer.GetInstallFolder(id, name, path, mode);
    }

    private static void SetInstallFolderText(TextBlock block, string text)
    {
        block.Text = text;
    }

    /// <summary>
    /// Ordinal, case-sensitive and null-safe: two nulls compare equal, but "Path" and "path" do
    /// not.
    /// </summary>
    private static bool StringsEqual(string left, string right)
    {
        return left == right;
    }

    private static Button GetSetPathButton(OptimizeAppsV view)
    {
        return view.SetPath;
    }

    private static void SetSetPathVisibility(UIElement element, Visibility visibility)
    {
        element.Visibility = visibility;
    }

    private static Button GetResetPathButton(OptimizeAppsV view)
    {
        return view.ResetPath;
    }

    private static Border GetFuncConfigBorder(OptimizeAppsV view)
    {
        return view.func_config;
    }

    private static void SetFuncConfigVisibility(UIElement element, Visibility visibility)
    {
        element.Visibility = visibility;
    }

    private static TextBlock GetPathNotSetBlock(OptimizeAppsV view)
    {
        return view.PathNotSet;
    }

    private static void SetPathNotSetVisibility(UIElement element, Visibility visibility)
    {
        element.Visibility = visibility;
    }

    private static TextBlock GetAppIdBlockForReload(OptimizeAppsV view)
    {
        return view.APPID;
    }

    private static string GetAppIdTextForReload(TextBlock block)
    {
        return block.Text;
    }

    private static optimizeGames CreateOptimizerForReload()
    {
        return new optimizeGames();
    }

    private static TextBlock GetNameBlockForReload(OptimizeAppsV view)
    {
        return view.Right_name;
    }

    private static string GetNameTextForReload(TextBlock block)
    {
        return block.Text;
    }

    /// <summary>
    /// Same call as GetInstallFolderOf, with the name read through the reload accessors.
    /// </summary>
    private static string GetInstallFolderByName(optimizeGames optimizer, string id, string name, string path, string mode)
    {
        return optimizer.GetInstallFolder(id, name, path, mode);
    }

    private static TextBlock GetInstallFolderBlockForReload(OptimizeAppsV view)
    {
        return view.Right_InstallFolder;
    }

    private static string GetInstallFolderTextForReload(TextBlock block)
    {
        return block.Text;
    }

    private static string GetInstallFolderByCurrent(optimizeGames optimizer, string id, string name, string path, string mode)
    {
        return optimizer.GetInstallFolder(id, name, path, mode);
    }

    private static void SetInstallFolderTextForReload(TextBlock block, string text)
    {
        block.Text = text;
    }

    private static bool StringsEqualForReload(string left, string right)
    {
        return left == right;
    }

    private static Button GetSetPathButtonForReload(OptimizeAppsV view)
    {
        return view.SetPath;
    }

    private static void SetSetPathVisibilityForReload(UIElement element, Visibility visibility)
    {
        element.Visibility = visibility;
    }

    private static Button GetResetPathButtonForReload(OptimizeAppsV view)
    {
        return view.ResetPath;
    }

    private static Border GetFuncConfigBorderForReload(OptimizeAppsV view)
    {
        return view.func_config;
    }

    private static void SetFuncConfigVisibilityForReload(UIElement element, Visibility visibility)
    {
        element.Visibility = visibility;
    }

    private static TextBlock GetPathNotSetBlockForReload(OptimizeAppsV view)
    {
        return view.PathNotSet;
    }

    private static void SetPathNotSetVisibilityForReload(UIElement element, Visibility visibility)
    {
        element.Visibility = visibility;
    }

    private static TextBlock GetFuncBlock(OptimizeAppsV view)
    {
        return view.FUNC;
    }

    private static string GetFuncText(TextBlock block)
    {
        return block.Text;
    }

    /// <summary>
    /// Split keeps empty entries, so "a;;b" split on ';' gives three parts with an empty middle
    /// one, and a trailing separator adds a trailing empty part.
    /// </summary>
    private static string[] SplitText(string text, char[] separators)
    {
        return text.Split(separators);
    }

    private static bool IsNvidiaCpToken(string token)
    {
        return NvidiaControlPanel.HasNvidiaCpToken(token);
    }

    /// <summary>
    /// Removes only leading and trailing whitespace; inner spaces stay.
    /// </summary>
    private static string TrimText(string text)
    {
        return text.Trim();
    }

    private static bool TokensEqual(string left, string right)
    {
        return left == right;
    }

    private static bool TokensEqualAlt(string left, string right)
    {
        return left == right;
    }

    /// <summary>
    /// With a Func&lt;Task&gt; argument, the returned task completes when the async work finishes,
    /// not when it first yields. The work runs on the thread pool, so any UI access inside it must
    /// go through the dispatcher.
    /// </summary>
    private static System.Threading.Tasks.Task RunTask(Func<System.Threading.Tasks.Task> work)
    {
        return System.Threading.Tasks.Task.Run(work);
    }

    /// <summary>
    /// Reads the view's selectchangelock field directly, without synchronisation.
    /// </summary>
    private static bool IsSelectionLocked(OptimizeAppsV view)
    {
        return view.selectchangelock;
    }

    private static object GetSelectedItem(System.Windows.Controls.Primitives.Selector selector)
    {
        return selector.SelectedItem;
    }

    /// <summary>
    /// -1 when nothing is selected, while SelectedItem is then null.
    /// </summary>
    private static int GetSelectedIndex(System.Windows.Controls.Primitives.Selector selector)
    {
        return selector.SelectedIndex;
    }

    private static System.Threading.Tasks.Task RunSelectionTask(Func<System.Threading.Tasks.Task> work)
    {
        return System.Threading.Tasks.Task.Run(work);
    }

    private static optimizeGames CreatePriorityChanger()
    {
        return new optimizeGames();
    }

    private static TextBlock GetExeBlockForPriority(OptimizeAppsV view)
    {
        return view.APPEXE;
    }

    private static string GetExeTextForPriority(TextBlock block)
    {
        return block.Text;
    }

    /// <summary>
    /// Returns the bool from optimizer.Priority; the priority string is passed as given.
    /// </summary>
    private static bool ChangePriority(optimizeGames optimizer, string exe, string priority)
    {
        return optimizer.Priority(exe, priority);
    }

    private static TextBlock GetPriorityChangedBlock(OptimizeAppsV view)
    {
        return view.PriorityChangedText;
    }

    private static string GetPriorityChangedText(TextBlock block)
    {
        return block.Text;
    }

    /// <summary>
    /// Blocks the calling thread until the box closes; with its single OK button, the result is OK.
    /// </summary>
    private static MessageBoxResult ShowPriorityMessage(string text)
    {
        return MessageBox.Show(text);
    }

    private static TextBlock GetCurrentPrBlockForPriority(OptimizeAppsV view)
    {
        return view.CurrentPr;
    }

    private static string GetCurrentPrTextForPriority(TextBlock block)
    {
        return block.Text;
    }

    /// <summary>
    /// Goes through the view's CheckPr rather than calling optimizeGames directly.
    /// </summary>
    private static string CheckPrFor(OptimizeAppsV view, string exe)
    {
        return view.CheckPr(exe);
    }

    private static void SetCurrentPrTextForPriority(TextBlock block, string text)
    {
        block.Text = text;
    }

    private static optimizeGames CreatePriorityChangerSecond()
    {
        return new optimizeGames();
    }

    private static TextBlock GetExeBlockSecond(OptimizeAppsV view)
    {
        return view.APPEXE;
    }

    private static string GetExeTextSecond(TextBlock block)
    {
        return block.Text;
    }

    /// <summary>
    /// The same call as ChangePriority, used on a second path.
    /// </summary>
    private static bool ChangePrioritySecond(optimizeGames optimizer, string exe, string priority)
    {
        return optimizer.Priority(exe, priority);
    }

    private static TextBlock GetPriorityChangedBlockSecond(OptimizeAppsV view)
    {
        return view.PriorityChangedText;
    }

    private static string GetPriorityChangedTextSecond(TextBlock block)
    {
        return block.Text;
    }

    private static MessageBoxResult ShowPriorityMessageSecond(string text)
    {
        return MessageBox.Show(text);
    }

    private static TextBlock GetCurrentPrBlockSecond(OptimizeAppsV view)
    {
        return view.CurrentPr;
    }

    private static string GetCurrentPrTextSecond(TextBlock block)
    {
        return block.Text;
    }

    private static string CheckPrSecond(OptimizeAppsV view, string exe)
    {
        return view.CheckPr(exe);
    }

    private static void SetCurrentPrTextSecond(TextBlock block, string text)
    {
        block.Text = text;
    }

    private static optimizeGames CreatePriorityChangerThird()
    {
        return new optimizeGames();
    }

    private static TextBlock GetExeBlockThird(OptimizeAppsV view)
    {
        return view.APPEXE;
    }

    private static string GetExeTextThird(TextBlock block)
    {
        return block.Text;
    }

    /// <summary>
    /// The same call as ChangePriority, used on a third path.
    /// </summary>
    private static bool ChangePriorityThird(optimizeGames optimizer, string exe, string priority)
    {
        return optimizer.Priority(exe, priority);
    }

    private static TextBlock GetPriorityChangedBlockThird(OptimizeAppsV view)
    {
        return view.PriorityChangedText;
    }

    private static string GetPriorityChangedTextThird(TextBlock block)
    {
        return block.Text;
    }

    private static MessageBoxResult ShowPriorityMessageThird(string text)
    {
        return MessageBox.Show(text);
    }

    private static TextBlock GetCurrentPrBlockThird(OptimizeAppsV view)
    {
        return view.CurrentPr;
    }

    private static string GetCurrentPrTextThird(TextBlock block)
    {
        return block.Text;
    }

    private static string CheckPrThird(OptimizeAppsV view, string exe)
    {
        return view.CheckPr(exe);
    }

    /// <summary>
    /// Writes the refreshed priority text into CurrentPr, which ends the third priority path.
    /// </summary>
    private static void SetCurrentPrTextThird(TextBlock block, string text)
    {
        block.Text = text;
    }
}
