/*
 * Shows one monitor's EDID as an editable EdidDocument. The document is loaded from the driver
 * override when one can be read, and otherwise from the EDID Windows reports. After every
 * structural edit, Render rebuilds the whole Body panel from the shared _doc, and UpdateStatus
 * re-serializes it and compares the bytes with the active override or the monitor EDID to decide
 * which toolbar buttons are enabled. Saving runs a confirm-or-revert flow whose apply, keep and
 * revert delegates differ between the Intel path and the EdidOverride path. After a save or
 * remove, LoadCurrent reads the driver again. Import and export move raw .bin bytes through native
 * file dialogs, while _busy blocks the toolbar during driver work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using lanneren.Services;
using lanneren.Views;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows
{
	/// <summary>
	/// Reads and edits the EDID of one monitor and saves it to the graphics driver as
	/// an override. A saved change comes back on its own unless it is confirmed.
	/// </summary>
	public sealed partial class EdidEditorWindow : AppWindowBase
	{
		private readonly DisplayMonitors.MonitorInfo _monitor;
		/// <summary>
		/// EDID read from Windows once at construction; it is the comparison reference when no
		/// override exists and the target of Reset.
		/// </summary>
		private readonly byte[] _monitorEdid;
		/// <summary>
		/// Selects the IntelEdidOverride calls for every read, save and remove; any other GPU goes
		/// through EdidOverride with _instance.
		/// </summary>
		private readonly bool _intel;
		private readonly string _instance;
		/// <summary>
		/// Override bytes last read from the driver, or null; refreshed by LoadCurrent and used to
		/// enable Remove and as the preferred comparison reference.
		/// </summary>
		private byte[] _override;
		/// <summary>
		/// True while a save or remove runs; UpdateStatus then disables Save, Remove, Reset and
		/// Import.
		/// </summary>
		private bool _busy;
		/// <summary>
		/// Null when the loaded bytes did not parse; the mode lists inside it are changed in place
		/// by the row buttons.
		/// </summary>
		private EdidDocument _doc;
		/// <summary>
		/// Shown under the header; Reset is enabled whenever it differs from the monitor-EDID
		/// label.
		/// </summary>
		private string _source = "";
		/// <summary>
		/// Passed to TrialApply and quoted in the save confirmation text.
		/// </summary>
		private const int WatchdogSeconds = 120;
		private const string IcoScreen = "M3,5 H21 V17 H3 Z M5,7 V15 H19 V7 Z M9,19 H15 V21 H9 Z";
		private const string IcoMonitor = "M2,3 H22 V17 H2 Z M4,5 H20 V15 H4 Z M10.5,17 H13.5 V19.5 H10.5 Z M7,19.5 H17 V21 H7 Z M6,11.4 L9,8 L12,11.6 L15,8 L18,11.4 L18,13.2 L15,9.8 L12,13.4 L9,9.8 L6,13.2 Z";
		/// <summary>
		/// Description and pattern are separated by NUL characters and the list ends with two of
		/// them.
		/// </summary>
		private const string BinFilter = "EDID (*.bin)\0*.bin\0\0";

		internal EdidEditorWindow(DisplayMonitors.MonitorInfo monitor)
		{
			InitializeComponent();
			UsePopupChromeBelowOthers(true);
			SetTitleBar(TitleBar);
			SetSize(820, 760);
			SetMinSize(640, 520);
			CenterOnScreen();
			if (AppWindow.Presenter is OverlappedPresenter p)
			{
				p.IsResizable = true;
				p.IsMaximizable = true;
			}
			_monitor = monitor;
			// A GPU string that names both Intel and NVIDIA counts as non-Intel.
			_intel = monitor.Gpu.Contains("Intel", StringComparison.OrdinalIgnoreCase)
				&& !monitor.Gpu.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase);
			TitleText.Text = string.Format(LangExtension.Get("edid_title_for", "EDID editor: {0}"), monitor.Name);
			// Both _monitorEdid and _instance must be set before LoadCurrent, which reads the
			// override through _instance and falls back to _monitorEdid.
			_monitorEdid = DisplayMonitors.EdidOf(monitor.Device);
			_instance = EdidOverride.InstanceOf(monitor.Device);
			LoadCurrent();
		}

		/// <summary>
		/// Replaces the document and any unsaved edits with what the driver holds now, falling back
		/// to the monitor EDID.
		/// </summary>
		private void LoadCurrent()
		{
			_override = ReadOverride();
			if (_override != null)
				Load(_override, LangExtension.Get("edid_source_override", "Active EDID override (driver)"));
			else
				Load(_monitorEdid, LangExtension.Get("edid_source_monitor", "Monitor EDID (from Windows)"));
		}

		private byte[] ReadOverride()
		{
			if (!_intel) return EdidOverride.Read(_instance);
			// Any nonzero status from the Intel read is treated as "no override".
			if (IntelEdidOverride.Read(_monitor.Device, out _, out var bytes) != 0) return null;
			return bytes;
		}

		/// <summary>
		/// Parse may return null, and Render then shows the "No EDID" row instead of the editor.
		/// </summary>
		private void Load(byte[] edid, string source)
		{
			_doc = EdidDocument.Parse(edid);
			_source = source;
			Render();
		}

		/// <summary>
		/// Clears and rebuilds every row, so the indexes captured by the row buttons always match
		/// the current lists.
		/// </summary>
		private void Render()
		{
			try
			{
				Body.Children.Clear();
				if (_doc == null)
				{
					Body.Children.Add(SwUi.Row(IcoScreen, LangExtension.Get("edid_none_title", "No EDID"),
						LangExtension.Get("edid_none_hint", "Windows has no valid EDID for this monitor. You can import a .bin file."), null, true));
					ExportButton.IsEnabled = false;
					UpdateStatus();
					return;
				}
				ExportButton.IsEnabled = true;
				Body.Children.Add(Header());
				Body.Children.Add(new TextBlock
				{
					Text = LangExtension.Get("edid_warn", "For advanced users. A wrong timing gives a black screen. Changes stay in this editor and in the .bin file until you save them to the driver."),
					Style = SwUi.StyleOf("SwSetRowHint"),
					TextWrapping = TextWrapping.Wrap,
					Foreground = SwUi.Brush("SwWarnBrush"),
				});
				// The example is the native (first base-block) mode; an EDID with none gets no example,
				// so it still renders and can be given one with Add.
				if (_doc.BaseModes.Count > 0) Body.Children.Add(Help());
				// Shows how many of the block's detailed-timing slots are in use, for example 2 of
				// 4.
				Body.Children.Add(SwUi.Section(string.Format(LangExtension.Get("edid_base_modes", "Detailed resolutions, base block ({0} of {1})"), _doc.BaseModes.Count, _doc.BaseCapacity)));
				AddModes(_doc.BaseModes, _doc.BaseCapacity, true);
				// The CTA section exists only when the document has a CTA-861 extension block.
				if (_doc.HasCta)
				{
					Body.Children.Add(SwUi.Section(string.Format(LangExtension.Get("edid_cta_modes", "Detailed resolutions, CTA-861 extension ({0} of {1})"), _doc.CtaModes.Count, _doc.CtaCapacity)));
					AddModes(_doc.CtaModes, _doc.CtaCapacity, false);
				}
				Body.Children.Add(SwUi.Section(LangExtension.Get("edid_range", "Range limits")));
				Body.Children.Add(RangeRow());
				UpdateStatus();
			}
			catch (Exception ex)
			{
				// On any failure, the half-built panel is replaced by a single row with the
				// exception message.
				CrashProbe.Fail("EDID editor render", ex);
				Body.Children.Clear();
				Body.Children.Add(SwUi.Row(IcoScreen, LangExtension.Get("edid_title", "EDID editor"), ex.Message, null, true));
			}
		}

		private FrameworkElement Header()
		{
			var doc = _doc;
			// With no extension blocks a fixed label is shown; otherwise the block types are
			// comma-joined.
			var exts = doc.Extensions == 0 ? LangExtension.Get("edid_no_ext", "no extension blocks") : string.Join(", ", doc.ExtensionTypes);
			// Empty parts are dropped before joining, so a Year of 0 leaves no doubled separator;
			// the product code shows as four hex digits, for example 4660 as "1234".
			var meta = string.Join(" · ", new[]
			{
				doc.Manufacturer + " " + doc.ProductCode.ToString("X4"),
				doc.Year > 0 ? doc.Year.ToString(CultureInfo.InvariantCulture) : "",
				"EDID " + doc.Version,
				exts,
			}.Where(s => s.Length > 0));
			// The status chip shows the monitor's current Windows mode, not a mode from the
			// document.
			return SwUi.Hero(new Viewbox
			{
				Width = 26, Height = 26,
				Child = SwUi.Icon(IcoMonitor, "SwAccHiBrush"),
			}, SwUi.HeroTitle(doc.Name.Length > 0 ? doc.Name : _monitor.Name), meta + "\n" + _source,
				SwUi.StatusChip(_monitor.Width + " × " + _monitor.Height + ", " + _monitor.CurrentHzText + " Hz", false));
		}

		/// <summary>
		/// Called only when the base block has at least one mode, since it reads index 0.
		/// </summary>
		private FrameworkElement Help()
		{
			// Explains the numbers with the native mode of this monitor as the example.
			var native = _doc.BaseModes[0].Timing;
			// PixelClock is divided by 1000 for MHz, so it holds kHz. For example, 148500 with
			// HTotal 2200 gives 67.5 kHz, and with VTotal 1125 that gives 67.5 × 1000 ÷ 1125 = 60
			// Hz.
			var mhz = native.PixelClock / 1000.0;
			// Math.Max(1, …) keeps a zero total from dividing by zero.
			var hKHz = native.PixelClock / (double)Math.Max(1, native.Timing.HTotal);
			var hz = hKHz * 1000.0 / Math.Max(1, native.Timing.VTotal);
			var help = new TextBlock
			{
				Text = string.Format(CultureInfo.CurrentCulture, LangExtension.Get("edid_help_body",
					"Pixel clock (MHz) is how many pixels are sent per second, including the invisible blanking. Horizontal frequency (kHz) is how many lines per second: pixel clock ÷ horizontal total. Refresh rate (Hz) is how many frames per second: kHz ÷ vertical total, so pixel clock ÷ (horizontal total × vertical total). Example, native mode of this monitor: {0:0.##} MHz ÷ {1} = {2:0.##} kHz, {2:0.##} kHz ÷ {3} = {4:0.###} Hz. More Hz at the same resolution needs a higher pixel clock or less blanking (CVT-RB). Range limits must cover the mode's kHz and MHz, or the driver skips it."), mhz, native.Timing.HTotal, hKHz, native.Timing.VTotal, hz),
				Style = SwUi.StyleOf("SwSetRowHint"),
				TextWrapping = TextWrapping.Wrap,
				IsTextSelectionEnabled = true,
			};
			// An Expander collapses the block again, so a reader who knows the numbers
			// is not looking at them every time.
			var expander = new Expander
			{
				Header = LangExtension.Get("edid_help_title", "How to read the numbers (MHz, kHz, Hz)"),
				Content = help,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				HorizontalContentAlignment = HorizontalAlignment.Stretch,
			};
			AutomationProperties.SetAutomationId(expander, "EdidHelp");
			return expander;
		}

		/// <summary>
		/// The modes argument is the document's own list, so Edit, Delete and Add change _doc
		/// directly before Render redraws.
		/// </summary>
		private void AddModes(List<EdidDocument.Mode> modes, int capacity, bool isBase)
		{
			for (int i = 0; i < modes.Count; i++)
			{
				// A copy of the loop variable; the handlers would otherwise all see the final
				// value of i.
				int index = i;
				var m = modes[i];
				var t = m.Timing;
				var title = string.Format(CultureInfo.CurrentCulture, "{0} × {1} @ {2:0.###} Hz{3}", t.Width, t.Height, m.Hz, m.Interlaced ? " i" : "");
				// The kHz value ({3}) is computed the same way as in Help: pixel clock divided by
				// horizontal total.
				var hint = string.Format(CultureInfo.CurrentCulture, LangExtension.Get("edid_mode_hint", "Pixel clock {0:0.##} MHz · {3:0.##} kHz · total {1} × {2}"), t.PixelClock / 1000.0, t.Timing.HTotal, t.Timing.VTotal, t.PixelClock / (double)Math.Max(1, t.Timing.HTotal));
				if (isBase && index == 0) hint += " · " + LangExtension.Get("edid_native", "native (preferred)");
				var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
				var edit = new Button { Content = LangExtension.Get("edid_edit", "Edit"), Style = SwUi.StyleOf("SwBtn2") };
				AutomationProperties.SetAutomationId(edit, (isBase ? "EdidBaseEdit_" : "EdidCtaEdit_") + index);
				edit.Click += async (_, _) =>
				{
					var edited = await ModeDialog.ShowAsync(Content.XamlRoot, _doc, m.Timing);
					// A null result means the dialog was cancelled; otherwise the mode is replaced
					// at the same slot.
					if (edited != null) { modes[index] = edited; Render(); }
				};
				var delete = new Button
				{
					Content = LangExtension.Get("edid_delete", "Delete"), Style = SwUi.StyleOf("SwBtn2"),
					IsEnabled = !isBase || modes.Count > 1,
				};
				AutomationProperties.SetAutomationId(delete, (isBase ? "EdidBaseDelete_" : "EdidCtaDelete_") + index);
				// Removing shifts later indexes, which is safe only because Render rebuilds every
				// button right after.
				delete.Click += (_, _) => { modes.RemoveAt(index); Render(); };
				actions.Children.Add(edit);
				actions.Children.Add(delete);
				Body.Children.Add(SwUi.Row(IcoScreen, title, hint, actions, false));
			}
			var add = new Button
			{
				Content = LangExtension.Get("edid_add", "Add resolution"), Style = SwUi.StyleOf("SwBtn2"),
				IsEnabled = modes.Count < capacity, HorizontalAlignment = HorizontalAlignment.Left,
			};
			AutomationProperties.SetAutomationId(add, isBase ? "EdidBaseAdd" : "EdidCtaAdd");
			add.Click += async (_, _) =>
			{
				// The suggestion starts from the native mode or, when the base block is empty,
				// from a CVT-RB timing for the monitor's current Windows mode.
				var current = _doc.BaseModes.Count > 0 ? _doc.BaseModes[0].Timing
					: AmdCustomDisplay.CvtRb(_monitor.Width, _monitor.Height, _monitor.CurrentHz, 0);
				// Proposes the same resolution 5 Hz faster, for example 60 Hz becomes 65 Hz.
				var next = AmdCustomDisplay.CvtRb(current.Width, current.Height, Math.Max(1, current.RefreshRate) + 5, 0);
				var mode = await ModeDialog.ShowAsync(Content.XamlRoot, _doc, next);
				// The capacity is checked again after the dialog, so this handler never adds
				// beyond the slot count.
				if (mode != null && modes.Count < capacity) { modes.Add(mode); Render(); }
			};
			if (modes.Count >= capacity)
				Body.Children.Add(new TextBlock { Text = LangExtension.Get("edid_full", "No free slot here. Delete a resolution first."), Style = SwUi.StyleOf("SwSetRowHint") });
			Body.Children.Add(add);
		}

		private FrameworkElement RangeRow()
		{
			// Null when the EDID has no range-limits descriptor; the tuple holds min Hz, max Hz,
			// min kHz, max kHz and max MHz, in that order.
			var r = _doc.Range;
			if (r == null)
				return SwUi.Row(IcoScreen, LangExtension.Get("edid_range", "Range limits"),
					LangExtension.Get("edid_range_none", "This EDID has no range limits descriptor."), null, false);
			var v = r.Value;
			NumberBox minV = Num("EdidMinV", LangExtension.Get("edid_min_v", "Min Hz"), v.Item1, 510);
			NumberBox maxV = Num("EdidMaxV", LangExtension.Get("edid_max_v", "Max Hz"), v.Item2, 510);
			NumberBox minH = Num("EdidMinH", LangExtension.Get("edid_min_h", "Min kHz"), v.Item3, 510);
			NumberBox maxH = Num("EdidMaxH", LangExtension.Get("edid_max_h", "Max kHz"), v.Item4, 510);
			NumberBox clock = Num("EdidMaxClock", LangExtension.Get("edid_max_clock", "Max MHz"), v.Item5, 2550);
			var hint = new TextBlock { Style = SwUi.StyleOf("SwSetRowHint"), TextWrapping = TextWrapping.Wrap };
			// One handler serves all five boxes and pushes all five values at once. When SetRange
			// reports false, the hint turns into a warning.
			void Changed(NumberBox _, NumberBoxValueChangedEventArgs __)
			{
				var ok = _doc.SetRange(Num(minV), Num(maxV), Num(minH), Num(maxH), Num(clock));
				hint.Text = ok ? "" : LangExtension.Get("edid_range_bad", "Min must not be above max.");
				hint.Foreground = SwUi.Brush(ok ? "SwMutedBrush" : "SwWarnBrush");
				UpdateStatus();
			}
			foreach (var b in new[] { minV, maxV, minH, maxH, clock }) b.ValueChanged += Changed;
			var grid = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 156 };
			foreach (var b in new[] { minV, maxV, minH, maxH, clock }) grid.Children.Add(b);
			var stack = new StackPanel { Spacing = 6 };
			stack.Children.Add(new TextBlock
			{
				Text = LangExtension.Get("edid_range_hint", "Drivers skip modes outside these limits. Raise Max Hz and Max MHz for a faster mode."),
				Style = SwUi.StyleOf("SwSetRowHint"), TextWrapping = TextWrapping.Wrap,
			});
			stack.Children.Add(grid);
			stack.Children.Add(hint);
			return new Border { Style = SwUi.StyleOf("SwSetRow"), Child = stack };
		}

		/// <summary>
		/// Builds a box that accepts whole steps from 1 to max; InvalidInputOverwritten puts the
		/// previous value back when typed text is invalid.
		/// </summary>
		internal static NumberBox Num(string id, string header, int value, int max)
		{
			// Plus and minus are at the side, so a digit is never covered by an arrow.
			var n = new NumberBox
			{
				Header = header, Value = value, Minimum = 1, Maximum = max, SmallChange = 1,
				SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
				ValidationMode = NumberBoxValidationMode.InvalidInputOverwritten,
				MinWidth = 140, Margin = new Thickness(0, 0, 8, 12),
			};
			AutomationProperties.SetAutomationId(n, id);
			return n;
		}

		/// <summary>
		/// A cleared NumberBox has NaN as its value, which maps to 0; other values are rounded, so
		/// 59.6 becomes 60.
		/// </summary>
		internal static int Num(NumberBox b) => double.IsNaN(b.Value) ? 0 : (int)Math.Round(b.Value);

		/// <summary>
		/// Recomputes the bytes on every call, so each status line and button state reflects the
		/// document as it is now.
		/// </summary>
		private void UpdateStatus()
		{
			RemoveButton.IsEnabled = !_busy && _override != null;
			if (_doc == null)
			{
				StatusText.Text = "";
				SaveButton.IsEnabled = false;
				return;
			}
			var bytes = _doc.ToBytes();
			var reference = _override ?? _monitorEdid;
			// With neither an override nor a monitor EDID, any valid bytes count as a change.
			var changed = bytes != null && (reference == null || !bytes.AsSpan().SequenceEqual(reference));
			StatusText.Text = bytes == null ? LangExtension.Get("edid_status_invalid", "The base block needs at least one resolution.")
				: changed ? LangExtension.Get("edid_status_changed", "Changed, not saved. Save to the driver or export a .bin file.")
				: LangExtension.Get("edid_status_same", "No changes.");
			ExportButton.IsEnabled = bytes != null;
			SaveButton.IsEnabled = !_busy && changed;
			// Compares against the localized monitor label, so Reset is also offered after loading
			// an override or a file.
			ResetButton.IsEnabled = !_busy && (_doc.Changed || _source != LangExtension.Get("edid_source_monitor", "Monitor EDID (from Windows)"));
			ImportButton.IsEnabled = !_busy;
		}

		private async void Save_Click(object sender, RoutedEventArgs _)
		{
			var bytes = _doc?.ToBytes();
			if (bytes == null || _busy) return;
			// The adapter name is shown only in the confirmation; "?" stands in when it cannot be
			// found.
			var card = _intel ? "Intel" : (EdidOverride.AdapterName(_instance) ?? "?");
			var confirm = new ContentDialog
			{
				Title = LangExtension.Get("edid_save_title", "Save EDID to the driver?"),
				Content = new TextBlock
				{
					Text = string.Format(LangExtension.Get(_intel ? "edid_save_body_intel" : "edid_save_body", "The graphics card {0} restarts: its screens go black for a few seconds and games on them may close. Without Keep, the previous EDID comes back in {1} s (or after {2} s if the app stops responding)."), card, 15, WatchdogSeconds),
					TextWrapping = TextWrapping.Wrap, MaxWidth = 440,
				},
				PrimaryButtonText = LangExtension.Get(_intel ? "edid_save_go_intel" : "edid_save_go", "Save and restart the card"),
				CloseButtonText = LangExtension.Get("mon_oc_cancel", "Cancel"),
				DefaultButton = ContentDialogButton.Close,
				XamlRoot = Content.XamlRoot,
			};
			if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
			// Set before the dialog flow so the toolbar is locked while the card restarts.
			_busy = true;
			UpdateStatus();
			StatusText.Text = LangExtension.Get("edid_saving", "Saving and restarting the graphics card...");
			// The delegates use these locals instead of the fields.
			var device = _monitor.Device;
			var instance = _instance;
			// The override that was active before saving; the Intel revert writes it back, or
			// undoes the override when there was none.
			var previousIntel = _intel ? _override : null;
			Func<int> apply = _intel ? () => IntelEdidOverride.Override(device, bytes)
				: () => EdidOverride.TrialApply(instance, bytes, WatchdogSeconds);
			// On Intel, Keep has no driver work to do and only reports success.
			Func<int> keep = _intel ? () => 0 : EdidOverride.Keep;
			Func<int> revert = _intel ? () => previousIntel != null ? IntelEdidOverride.Override(device, previousIntel) : IntelEdidOverride.Undo(device) : EdidOverride.Revert;
			try
			{
				// The change comes back on its own if Keep is not pressed in time, so a
				// wrong EDID cannot stay in the driver. Modal: the user decides first.
				var result = await RefreshRateFlow.ConfirmChangeAsync(_monitor.Name, apply, keep, revert, Content.XamlRoot,
					DispatcherQueue, LangExtension.Get("edid_keep_title", "Keep the new EDID?"), EdidText,
					left => string.Format(LangExtension.Get("edid_keep_body", "{0} uses the new EDID. If the picture is fine, click Keep. Without a click the previous EDID comes back in {1} s."), _monitor.Name, left));
				// Errors are reported with a zero code, since the flow gives only a message.
				if (result.IsError) MonitorOcReporter.Report(VendorName(), _monitor, "edid_save", 0, 0, result.Message ?? "");
				StatusText.Text = result.Saved ? LangExtension.Get("edid_saved", "Saved in the driver.") : result.Message ?? "";
			}
			catch (Exception ex)
			{
				CrashProbe.Fail("EDID save", ex);
				StatusText.Text = ex.Message;
			}
			finally
			{
				// LoadCurrent renders and calls UpdateStatus, which overwrites StatusText, so the
				// save message is kept and restored afterwards.
				_busy = false;
				// Reading it back shows what the driver really holds now.
				var status = StatusText.Text;
				LoadCurrent();
				if (status.Length > 0) StatusText.Text = status;
			}
		}

		private async void Remove_Click(object sender, RoutedEventArgs _)
		{
			// Without a read-back override there is nothing to remove.
			if (_override == null || _busy) return;
			var confirm = new ContentDialog
			{
				Title = LangExtension.Get("edid_remove_title", "Remove the EDID override?"),
				Content = new TextBlock { Text = LangExtension.Get("edid_remove_body", "The monitor's own EDID comes back. The graphics card restarts, so its screens go black for a few seconds."), TextWrapping = TextWrapping.Wrap, MaxWidth = 440 },
				PrimaryButtonText = LangExtension.Get(_intel ? "edid_remove" : "edid_remove_go", "Remove and restart the card"),
				CloseButtonText = LangExtension.Get("mon_oc_cancel", "Cancel"),
				DefaultButton = ContentDialogButton.Close,
				XamlRoot = Content.XamlRoot,
			};
			if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
			_busy = true;
			UpdateStatus();
			var device = _monitor.Device;
			var instance = _instance;
			// The driver call runs on a worker thread so the window stays responsive during the
			// card restart.
			var code = await Task.Run(() => _intel ? IntelEdidOverride.Undo(device) : EdidOverride.Remove(instance));
			if (code != 0) MonitorOcReporter.Report(VendorName(), _monitor, "edid_remove", code, 0, "");
			_busy = false;
			// Reloads before setting the status text, because LoadCurrent would overwrite it.
			LoadCurrent();
			StatusText.Text = code == 0 ? LangExtension.Get("edid_removed", "Override removed, the monitor's EDID is back.") : EdidText(code);
		}

		private string VendorName() => _intel ? "intel" : _monitor.Gpu.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? "nvidia" : "amd";

		/// <summary>
		/// Maps the editor's negative status codes to text. Codes from -3100 down to -23099 carry a
		/// pnputil exit code, for example -3105 gives 5; anything else goes to NvText.
		/// </summary>
		private static string EdidText(int code) => code switch
		{
			-3001 => LangExtension.Get("edid_err_monitor", "Windows has no device path for this monitor"),
			-3002 => LangExtension.Get("edid_err_adapter", "The graphics card of this monitor was not found"),
			-3003 => LangExtension.Get("edid_err_registry", "Could not write the registry (administrator rights?)"),
			-3004 => LangExtension.Get("edid_import_bad", "This file is not a valid EDID."),
			-3005 => LangExtension.Get("edid_err_busy", "Another EDID test is still running"),
			-3006 => LangExtension.Get("mon_oc_pro_only", "Monitor overclock is a PRO feature."),
			<= -3100 and > -23100 => string.Format(LangExtension.Get("edid_err_restart", "The graphics card did not restart (pnputil {0})"), -3100 - code),
			_ => MonitorOcFlow.NvText(code),
		};

		/// <summary>
		/// An EDID that cannot be serialized is not exported.
		/// </summary>
		private void Export_Click(object sender, RoutedEventArgs _)
		{
			var bytes = _doc?.ToBytes();
			if (bytes == null) return;
			// Characters not allowed in file names become '_', and an empty monitor name becomes
			// "monitor".
			var name = string.Concat((_monitor.Name.Length > 0 ? _monitor.Name : "monitor").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
			var path = NativeFileDialog.Save(WinRT.Interop.WindowNative.GetWindowHandle(this),
				LangExtension.Get("edid_export", "Export .bin"), BinFilter, "bin", name + ".bin");
			if (path == null) return;
			try
			{
				File.WriteAllBytes(path, bytes);
				StatusText.Text = string.Format(LangExtension.Get("edid_exported", "Saved {0}"), path);
			}
			catch (Exception ex) { StatusText.Text = ex.Message; }
		}

		private void Import_Click(object sender, RoutedEventArgs _)
		{
			var path = NativeFileDialog.Open(WinRT.Interop.WindowNative.GetWindowHandle(this),
				LangExtension.Get("edid_import", "Import .bin"), BinFilter, "bin");
			if (path == null) return;
			try
			{
				var info = new FileInfo(path);
				// Only files of 128 to 4096 bytes are read at all.
				var bytes = info.Length is >= 128 and <= 4096 ? File.ReadAllBytes(path) : null;
				// The file is parsed here only as a check; Load parses it again and replaces any
				// unsaved edits.
				if (EdidDocument.Parse(bytes) == null)
				{
					StatusText.Text = LangExtension.Get("edid_import_bad", "This file is not a valid EDID.");
					return;
				}
				Load(bytes, string.Format(LangExtension.Get("edid_source_file", "File {0}"), info.Name));
			}
			catch (Exception ex) { StatusText.Text = ex.Message; }
		}

		/// <summary>
		/// Returns the editor to the monitor's own EDID even while an override is active; the
		/// driver keeps the override until Save or Remove.
		/// </summary>
		private void Reset_Click(object sender, RoutedEventArgs _) => Load(_monitorEdid, LangExtension.Get("edid_source_monitor", "Monitor EDID (from Windows)"));

		private void Exit_Click(object sender, RoutedEventArgs _) => Close();
	}
}
