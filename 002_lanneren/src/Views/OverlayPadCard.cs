/*
 * Builds the settings card for the gamepad overlay: a header switch, then an options panel with a
 * live preview, a connection status line, controller slot segments, a size slider and a
 * reset-position button, followed by an OverlayBrowserRow. On Loaded it subscribes to
 * OverlayPadPrefs.Changed, turns on the listener preview, loads the controls from prefs and starts
 * a 50 ms timer; Unloaded undoes each of these steps. While _syncing is true, the control event
 * handlers skip writing back to prefs. Each tick stamps the pad state and skin into a key and
 * re-renders the preview only when that key changes, and _rev discards renders that finish out of
 * order.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Services;
using static lanneren.Core.LangExtension;

namespace lanneren.Views;

public sealed class OverlayPadCard : UserControl
{
    static string SeenId = "overlay" + "-" + "pad";

    readonly ToggleSwitch _switch;
	readonly Border _newBadge;
	readonly StackPanel _options;
	readonly Image _preview;
	readonly TextBlock _status;
	readonly RadioButton[] _slots;
	readonly TextBlock _scaleLabel;
	readonly Slider _scale;
	/// <summary>
	/// Created by StartTimer on Loaded and set to null on Unloaded, so the next Loaded creates a
	/// fresh timer.
	/// </summary>
	DispatcherQueueTimer? _timer;
	/// <summary>
	/// Increases once per started render, so a render applies its image only if no later render has
	/// started since.
	/// </summary>
	int _rev;
	/// <summary>
	/// True while code copies prefs into the controls, so Toggled and ValueChanged do not write the
	/// same values back.
	/// </summary>
	bool _syncing;
	/// <summary>
	/// Key of the last painted state; setting it to empty forces the next Tick to repaint.
	/// </summary>
	string _shown = "";

	public OverlayPadCard()
	{
		var res = Application.Current.Resources;

		var card = new Border { Style = (Style)res["SwCard"], Padding = new Thickness(20) };
		var stack = new StackPanel { Spacing = 16 };
		card.Child = stack;

		var head = new Grid();
		head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		var texts = new StackPanel();
		var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
		titleRow.Children.Add(new TextBlock { Text = Get("overlay_pad_title", "Gamepad"), Style = (Style)res["SwSetRowTitle"], VerticalAlignment = VerticalAlignment.Center });
		_newBadge = Badge("SwNavNewMini", "SwNavNewText", Get("nav_badge_new", "New"));
		titleRow.Children.Add(_newBadge);
		texts.Children.Add(titleRow);
		texts.Children.Add(new TextBlock
		{
			Text = Get("overlay_pad_hint", ""), Style = (Style)res["SwSetRowHint"],
			Margin = new Thickness(0, 4, 12, 0), TextWrapping = TextWrapping.Wrap,
		});
		head.Children.Add(texts);

		_switch = new ToggleSwitch
		{
			Style = (Style)res["ToggleSwitchStyle"], OnContent = "", OffContent = "",
		};
		AutomationProperties.SetName(_switch, Get("overlay_pad_title", "Gamepad"));
		_switch.Toggled += Switch_Toggled;
		Grid.SetColumn(_switch, 1);
		head.Children.Add(_switch);

		stack.Children.Add(head);

		// Опции контроллера — одна панель, зависящая от общего переключателя.
            _options = new StackPanel { Spacing = 16 };
            stack.Children.Add(_options);

        // Preview над настройками — обзор виджета.
		var previewCard = new Border
		{
			Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 11, 13, 16)),
			BorderBrush = (Brush)res["SwTileBorderBrush"], BorderThickness = new Thickness(1),
			CornerRadius = (CornerRadius)res["SwRadiusS"], Padding = new Thickness(16),
			MinHeight = 150,
		};
		var previewGrid = new Grid();
		previewGrid.Children.Add(new TextBlock
		{
			Text = Get("overlay_input_preview", "Preview"), FontSize = 11,
			Foreground = (Brush)res["SwDimBrush"],
			HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
		});
		_preview = new Image
		{
			Stretch = Stretch.Uniform, MaxHeight = 230,
			HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 14, 0, 0),
		};
		previewGrid.Children.Add(_preview);
		previewCard.Child = previewGrid;
		_options.Children.Add(previewCard);

		_status = new TextBlock { Style = (Style)res["SwSetRowHint"], TextWrapping = TextWrapping.Wrap };
		_options.Children.Add(_status);

		// Слот — нормальные обычные кнопки.
		var slotBlock = new StackPanel { Spacing = 8 };
		slotBlock.Children.Add(new TextBlock { Text = Get("overlay_pad_slot", "Controller"), Style = (Style)res["SwSetRowTitle"] });
		var slotBar = new Border { Style = (Style)res["SwSegBar"], HorizontalAlignment = HorizontalAlignment.Left };
		var slotPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
		// Index i maps to slot value i - 1: index 0 is Auto (-1), and indexes 1 to 4 show "1" to
		// "4" for values 0 to 3.
		_slots = new RadioButton[5];
		for (int i = 0; i < _slots.Length; i++)
		{
			int value = i - 1; // -1 = авто, 0..3 = контроллер N
			var slotRb = new RadioButton
			{
				GroupName = "OverlayPadSlot", Tag = value,
				Content = value < 0 ? Get("overlay_pad_slot_auto", "Auto") : (value + 1).ToString(),
				Style = (Style)res["SwSeg"],
			};
			slotRb.Click += Slot_Click;
			_slots[i] = slotRb;
			slotPanel.Children.Add(slotRb);
		}
		slotBar.Child = slotPanel;
		slotBlock.Children.Add(slotBar);
		_options.Children.Add(slotBlock);

		// Размер: подпись отдельной строкой над ползунком.
		var sizeStack = new StackPanel { Spacing = 2 };
		_scaleLabel = new TextBlock { FontSize = 12, Foreground = (Brush)res["SwMutedBrush"] };
		_scale = new Slider
		{
			Minimum = 70, Maximum = 150,
			StepFrequency = 5,
		};
		_scale.ValueChanged += Scale_Changed;
		sizeStack.Children.Add(_scaleLabel);
		sizeStack.Children.Add(_scale);
		sizeStack.Children.Add(new TextBlock
		{
			Text = Get("overlay_pad_shared_own", ""), Style = (Style)res["SwSetRowHint"],
			TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
		});
		_options.Children.Add(sizeStack);

		var reset = new Button
		{
			Content = Get("overlay_chip_reset_pos", "Reset position"),
			Style = (Style)res["SwGhostButton"], HorizontalAlignment = HorizontalAlignment.Left,
		};
		reset.Click += (_, _) => OverlayHudService.ResetPadPosition();
		_options.Children.Add(reset);

		var root = new StackPanel { Spacing = 14 };
		root.Children.Add(card);
		root.Children.Add(new OverlayBrowserRow { Module = "pad" });

		Content = root;

		// Removing the handler before adding it keeps a single subscription if Loaded fires again.
		// The listener slot is set before the preview turns on, so the first state read uses the
		// stored slot.
		Loaded += (_, _) =>
		{
			OverlayPadPrefs.Changed -= OnOutsideChange;
			OverlayPadPrefs.Changed += OnOutsideChange;
			OverlayPadListener.Slot = OverlayPadPrefs.Slot;
			OverlayPadListener.SetPreview(true);
			Bind();
			StartTimer();
		};
		Unloaded += (_, _) =>
		{
			OverlayPadPrefs.Changed -= OnOutsideChange;
			OverlayPadListener.SetPreview(false);
			_timer?.Stop(); _timer = null;
		};
	}

	static Border Badge(string style, string text_style, string text) => new()
	{
		Style = (Style)Application.Current.Resources[style],
		Child = new TextBlock { Text = text, Style = (Style)Application.Current.Resources[text_style] },
	};

	/// <summary>
	/// Sets the controls while _syncing is true. A stored slot that matches no segment Tag leaves
	/// every segment unchecked. _shown is cleared so Tick repaints even if the pad state has not
	/// changed.
	/// </summary>
	void Bind()
	{
		_syncing = true;
		_switch.IsOn = OverlayPadPrefs.Enabled;
		int slot = OverlayPadPrefs.Slot;
		foreach (var segment in _slots)
			segment.IsChecked = segment.Tag is int value && value == slot;
		_scale.Value = OverlayPadPrefs.Scale;
		_syncing = false;

		_newBadge.Visibility = SeenNew.Has("overlay-pad") ? Visibility.Collapsed : Visibility.Visible;
		PaintState();
		PaintScale();
		_shown = "";
		Tick();
	}

	/// <summary>
	/// Changed may be raised off the UI thread, so the method re-posts itself to this control's
	/// queue. Only the switch and the enabled state are refreshed here; the slot and scale are not
	/// read again.
	/// </summary>
	void OnOutsideChange()
	{
		if (DispatcherQueue is null) return;
		if (!DispatcherQueue.HasThreadAccess)
		{
			DispatcherQueue.TryEnqueue(OnOutsideChange);
			return;
		}
		_syncing = true;
		_switch.IsOn = OverlayPadPrefs.Enabled;
		_syncing = false;
		PaintState();
	}

	/// <summary>При выключенном переключателе панель опций затемнена и не
	/// принимает ввод.</summary>
	void PaintState()
	{
		// Dims the options to half opacity and blocks their input while the switch is off.
		bool on = _switch.IsOn;
		_options.Opacity = on ? 1 : 0.5;
		_options.IsHitTestVisible = on;
	}

	/// <summary>
	/// With the slider at 115, for example, this shows "Controller size: 115%" using the localized
	/// prefix.
	/// </summary>
	void PaintScale() => _scaleLabel.Text = $"{Get("overlay_pad_size", "Controller size")}: {(int)_scale.Value}%";

	/// <summary>
	/// The pref is written before ApplyEnabled runs. The new badge is marked seen only when the
	/// switch turns on, not when it turns off.
	/// </summary>
	void Switch_Toggled(object sender, RoutedEventArgs e)
	{
		if (_syncing) return;
		OverlayPadPrefs.Enabled = _switch.IsOn;
		if (_switch.IsOn)
		{
			SeenNew.Mark("overlay-pad");
			_newBadge.Visibility = Visibility.Collapsed;
		}
		OverlayHudService.ApplyEnabled();
		PaintState();
	}

	void Slot_Click(object sender, RoutedEventArgs e)
	{
		// Also returns when the sender is not a RadioButton whose Tag is an int, so only the slot
		// segments get past this check.
		if (_syncing || sender is not RadioButton { Tag: int value }) return;
		OverlayPadPrefs.Slot = value;
		OverlayHudService.RefreshChips();
		// Clearing _shown repaints the preview and status at once, without waiting for the next
		// timer tick.
		_shown = ""; Tick();
	}

	void Scale_Changed(object sender, RangeBaseValueChangedEventArgs e)
	{
		// The value is cast to int, so a step of 5 within 70 to 150 stores whole percentages such
		// as 85.
		if (_syncing || _scaleLabel is null) return;
		OverlayPadPrefs.Scale = (int)_scale.Value;
		PaintScale();
		OverlayHudService.RefreshChips();
	}

	void StartTimer()
	{
		// Does nothing if a timer is already running or the control has no dispatcher queue yet.
		if (_timer != null || DispatcherQueue is null) return;
		_timer = DispatcherQueue.CreateTimer();
		_timer.Interval = TimeSpan.FromMilliseconds(50);
		_timer.IsRepeating = true;
		_timer.Tick += (_, _) => Tick();
		_timer.Start();
	}

	void Tick()
	{
		// The style, plate and fill come from OverlayInputPrefs, while state and slot come from
		// the pad listener and pad prefs.
		var state = OverlayPadListener.State;
		int slot = OverlayPadPrefs.Slot;
		var view = new OverlayPadView(state,
			OverlayInputPrefs.Style, OverlayInputPrefs.Plate,
			false,
			OverlayInputPrefs.KeyFill, OverlayInputPrefs.KeyFillOpacity,
			OverlayHudService.PadNoneText(), OverlayHudService.PadSlotText(slot));
		string skin = OverlayPrefs.NormalizeSkin((Application.Current as App)?.OverlaySkin);
		// Кэш меряет 100% — множитель в нём не участвует.
		string key = OverlayInputChip.StampPad(view, 100) + "|" + skin;
		if (key == _shown) return;
		_shown = key;

		// The slot is zero-based, so slot 0 is shown as "controller 1".
		_status.Text = view.State.Connected
			? string.Format(Get("overlay_pad_connected", "Connected: controller {0}"), view.State.Slot + 1)
			: Get("overlay_pad_waiting", "Connect an Xbox or XInput controller.");
		// The render is not awaited, so the timer tick returns at once and PaintPreviewAsync sets
		// the image later.
		_ = PaintPreviewAsync(view, skin);
	}

	async Task PaintPreviewAsync(OverlayPadView view, string skin)
	{
		// For example, ticks start renders 3 and then 4. If render 3 completes last, _rev is
		// already 4, so its image is dropped.
		int mine = ++_rev;
		var image = await RenderAsync(view, skin);
		if (mine == _rev) _preview.Source = image;
	}

	/// <summary>Картинка той же отрисовкой, что у виджета, в масштабе 100%,
	/// а не _scale.Value: превью это обзор раскладки, не настройка размера.</summary>
	static async Task<ImageSource?> RenderAsync(OverlayPadView view, string skin)
	{
		// The image is drawn into a premultiplied ARGB bitmap cleared to transparent and saved as
		// PNG. The stream is rewound to 0 so that SetSourceAsync reads from the start. Any
		// exception returns null, which clears the preview if this is still the latest render.
		try
		{
			var size = OverlayInputChip.MeasurePad(100);
			var accent = OverlayLayeredSurface.SkinAccent(skin);
			using var bmp = new System.Drawing.Bitmap(size.Width, size.Height,
				System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
			using (var g = System.Drawing.Graphics.FromImage(bmp))
			{
				g.Clear(System.Drawing.Color.Transparent);
				OverlayInputChip.DrawPad(g, size.Width, size.Height, view, accent, 100);
			}
			using var mem = new System.IO.MemoryStream();
			bmp.Save(mem, System.Drawing.Imaging.ImageFormat.Png);
			mem.Position = 0;
			var img = new BitmapImage();
			await img.SetSourceAsync(mem.AsRandomAccessStream());
			return img;
		}
		catch { return null; }
	}
}
