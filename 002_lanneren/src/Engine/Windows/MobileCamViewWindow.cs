 /*
  * Shows a live preview of the phone camera in a resizable window that holds only the picture and
  * a close button, with at most one instance open at a time. A 15 ms DispatcherTimer drives
  * OnTick. Each tick, SyncCrop first reads the crop from MobileCamPump and, if it changed,
  * rebuilds the pixel buffer and bitmap. The frame is then copied into that buffer and pushed to
  * the bitmap. The shared static _open is set by ShowOrFocusCore and cleared when the window
  * closes.
  */
 using lanneren.Core.Compat;
 using lanneren.Properties.Langs;
 using System;
 using System.Runtime.InteropServices.WindowsRuntime;
 using Microsoft.UI.Windowing;
 using Microsoft.UI.Xaml;
 using Microsoft.UI.Xaml.Controls;
 using Microsoft.UI.Xaml.Input;
 using Microsoft.UI.Xaml.Media.Imaging;
 using lanneren.Core;
using Windows.Storage.Streams;

 namespace lanneren.Engine.Windows
 {
    // Okno podgladu kamery telefonu: podglad wideo na zywo
    // bez stepperow/paskow — tylko sam widok i przycisk zamkniecia.
    public sealed partial class MobileCamViewWindow : AppWindowBase
    {
        /// <summary>
        /// Single open instance; the Closed handler clears it only when it still points at this
        /// window.
        /// </summary>
        private static MobileCamViewWindow? _open;

        /// <summary>
        /// Upper bound in pixels for the longer side of the preview bitmap.
        /// </summary>
        private const int PrevCap = 960;

        private readonly DispatcherTimer _timer;
        private WriteableBitmap? _bmp;
        private byte[]? _bgra;
        private int _bw;
        private int _bh;
        private int _cx, _cy, _cw, _ch;	// crop klatki kamery: x_off,y_off,w,h (0,0,0,0 = cala klatka)
        private uint _seq;

        public MobileCamViewWindow()
        {
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) }; // ~60 fps; _seq pomija powtorzona klatke
            _bmp = new WriteableBitmap(PrevCap, 540);
            _bgra = new byte[PrevCap * 540 * 4];
            _bw = PrevCap;
            _bh = 540;
            this.InitializeComponent();
            this.Title = lang.ResourceManager.GetString("mobile_cam_window_title", lang.Culture) ?? "";
            UseResizableViewerChrome();
            SetTitleBar(TitleBar);
            SetSize(962, 572);
            SetMinSize(320, 210);
            CenterOnScreen();
            if (this.AppWindow.Presenter is OverlappedPresenter op)
            {
                op.IsResizable = true;
                op.IsMaximizable = true;
                op.IsMinimizable = true;
            }
            CamView.Source = _bmp;
            // Unless the camera never reports geometry, this makes the first SyncCrop rebuild the
            // buffer.
            _cw = -1; // wymus odswiezenie cropu/WriteableBitmap (geometria kamery moze przyjsc po otwarciu okna)
            _timer.Tick += OnTick;
            _timer.Start();

            // Stopping the timer here keeps OnTick from writing into a window that has closed.
            this.Closed += (_, _) =>
            {
                _timer.Stop();
                _timer.Tick -= OnTick;
                if (ReferenceEquals(_open, this)) _open = null;
            };
            // Runs one tick at once, so the crop and first frame apply without waiting for the
            // timer.
            OnTick(_timer, this);
        }

        public static void ShowOrFocus()
        {
            // Window creation must run on the UI thread, so calls from other threads are queued to
            // it.
            if (UiDispatcher.CheckAccess()) { ShowOrFocusCore(); return; }
            UiDispatcher.BeginInvoke(ShowOrFocusCore);
        }

        internal static void ShowOrFocusCore()
        {
            if (_open == null) _open = new MobileCamViewWindow();
            _open.ActivatePainted();
        }

        // Geometria cropu z silnika; przy zmianie realokuje bufor i bitmape podgladu.
        private void SyncCrop()
        {
            if (!MobileCamPump.TryGetCamContent(out int px, out int py, out int pw, out int ph)) px = py = pw = ph = 0;
            // Unchanged geometry keeps the current buffer and bitmap.
            if (px == _cx && py == _cy && pw == _cw && ph == _ch) return;
            _cx = px; _cy = py; _cw = pw; _ch = ph;
            // Example: no crop gives 1280x720, fit = 960/1280 = 0.75, so the bitmap is 960x540. A
            // 1001x500 crop gives fit ≈ 0.959, so it becomes 960x478. Results are rounded down to
            // even and are at least 2.
            int cw = pw > 0 ? pw : 1280, ch = ph > 0 ? ph : 720;
            double fit = Math.Min(1.0, PrevCap / (double)Math.Max(cw, ch));
            _bw = Math.Max(2, ((int)(cw * fit)) & ~1);
            _bh = Math.Max(2, ((int)(ch * fit)) & ~1);
            _bgra = new byte[_bw * _bh * 4];
            _bmp = new WriteableBitmap(_bw, _bh);
            CamView.Source = _bmp;
            // Resetting the sequence lets the next copy fill the new buffer.
            _seq = 0;
        }

        private void OnTick(object? sender, object e)
        {
            SyncCrop();
            int res = MobileCamPump.TryCopyPreview(_bgra!, _bw, _bh, ref _seq, false, _cx, _cy, _cw, _ch);
            // Result 2 leaves the wait hint and the bitmap untouched.
            if (res == 2) return;
            WaitHint.Visibility = res == 1 ? Visibility.Collapsed : Visibility.Visible;
            // Negative results show the wait hint and skip the copy. Result 0 shows the hint but
            // still draws.
            if (res < 0) return;
            try
            {
                // Overwrites the whole pixel buffer from its start, then Invalidate redraws the
                // image. Any failure drops that frame silently.
                using var s = _bmp!.PixelBuffer.AsStream();
                s.Seek(0, System.IO.SeekOrigin.Begin);
                s.Write(_bgra!, 0, _bgra!.Length);
                _bmp.Invalidate();
            }
            catch
            {
            }
        }

        private void Exit_func(object sender, RoutedEventArgs e) => SafeDismiss();
    }
 }
