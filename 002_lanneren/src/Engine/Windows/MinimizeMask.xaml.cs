using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows;

public sealed partial class MinimizeMask : AppWindowBase {
	/// <summary>
	/// Passed as hWndInsertAfter, this value puts the window at the bottom of the Z order, behind
	/// other windows.
	/// </summary>
	private const int HWND_BOTTOM = 1;

	/// <summary>
	/// The flags combine bitwise: NOSIZE | NOMOVE | NOACTIVATE = 1 + 2 + 16 = 19, the value passed
	/// in the "show" branch.
	/// </summary>
	private const uint SWP_NOSIZE = 1u;

	private const uint SWP_NOMOVE = 2u;

	private const uint SWP_NOACTIVATE = 16u;

	private const uint SWP_NOZORDER = 4u;

	private const int WM_WINDOWPOSCHANGING = 70;

	private bool _hookAdded;

	/// <summary>
	/// nCmdShow values for ShowWindow: 0 hides the window and 5 shows it in its current size and
	/// position.
	/// </summary>
	private const int SW_HIDE = 0;

	private const int SW_SHOW = 5;

	private static IntPtr[] _pointerTable1;

	private static IntPtr[] _pointerTable2;

	private static IntPtr[] _pointerTable3;

	private static IntPtr[] _pointerTable4;

	private static IntPtr[] _pointerTable5;

	private static IntPtr[] _pointerTable6;

	private static IntPtr[] _pointerTable7;

	private static IntPtr[] _pointerTable8;

	private static IntPtr[] _pointerTable9;

	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

	[DllImport("user32.dll")]
	private static extern IntPtr DefWindowProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

	[DllImport("user32.dll")]
	private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

	private static void CallInitializeComponent(MinimizeMask a) {
		a.InitializeComponent();
	}

	public MinimizeMask() {
		InitializeComponent();
		UseDesktopMaskChrome();
	}

	private static Task CallWindowManager(MinimizeMask a, string b) {
		return a.WINDOW_MANAGER(b);
	}

	private static bool CallSetWindowPos(IntPtr a, int b, int c, int d, int e, int f, uint g) {
		return SetWindowPos(a, b, c, d, e, f, g);
	}

	private static IntPtr GetZeroPointer() {
		return IntPtr.Zero;
	}

	private static Task RunTask(Func<Task> a) {
		return Task.Run(a);
	}

	private static Task CallWindowManagerAgain(MinimizeMask a, string b) {
		return a.WINDOW_MANAGER(b);
	}

	private static Uri CreateUri(string a, UriKind b) {
		return new Uri(a, b);
	}

	private static void LoadComponent(object a, Uri b) {
		Application.LoadComponent(a, b);
	}

	private static void AddLoadedHandler(FrameworkElement a, RoutedEventHandler b) {
		a.Loaded += b;
	}


	private static Button GetShowInterfaceNow(MinimizeMask a) {
		return a.ShowInterfaceNow;
	}

	private static void AddClickHandler(ButtonBase a, RoutedEventHandler b) {
		a.Click += b;
	}

	private static Task CallShowInterfaceTask(MinimizeMask a) {
		return a.ShowinterfaceimmediatelyTask();
	}

	/// <summary>
	/// The method contains no await, so it runs synchronously on the calling thread. Because it
	/// sets WPF properties, that must be the UI thread. Any task string other than "hide" or "show"
	/// does nothing.
	/// </summary>
	private async Task WINDOW_MANAGER(string task) {
		// The handle stays IntPtr.Zero until the window's native source exists.
		IntPtr handle = WinRT.Interop.WindowNative.GetWindowHandle(this);
		switch (task) {
		case "hide":
			// The app window is hidden first, then the native window is hidden, so both agree that
			// the mask is invisible.
			AppWindow.Hide();
			ShowWindow(handle, SW_HIDE);
			break;
		case "show":
			if (AppWindow.Presenter is OverlappedPresenter op) op.Restore();
			// WorkArea leaves out the taskbar, so the mask covers the desktop without overlapping
			// the taskbar.
			AppWindow.MoveAndResize(DisplayArea.Primary.WorkArea);
			AppWindow.Show(false);
			ShowWindow(handle, SW_SHOW);
			// With flag 19, only the Z order changes: the window moves to the bottom without
			// stealing focus, and the size just set is kept.
			SetWindowPos(handle, HWND_BOTTOM, 0, 0, 0, 0, 19u);
			break;
		}
	}

	private async Task ShowinterfaceimmediatelyTask() {
		// The engine is created on first use and stored on the App, so later clicks reuse the same
		// instance.
		if (((App)Application.Current).optimizeProApp == null)
			((App)Application.Current).optimizeProApp = new Engine.optimizePRO();
		Console.WriteLine("OptimizeProBackup_click");
		((App)Application.Current).optimizeProApp.ForceTurnOffCleanter();
	}

	private void ShowinterfaceimmediatelyButton_Click(object sender, RoutedEventArgs e) {
		// The returned task is not awaited, so the click handler returns before the work finishes.
		ShowinterfaceimmediatelyTask();
	}
}
