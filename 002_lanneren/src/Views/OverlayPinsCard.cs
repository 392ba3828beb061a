using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.UI.Content;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using WinRT;

namespace lanneren.Views;

[WinRTRuntimeClassName("Microsoft.UI.Xaml.IUIElementOverrides")]
public sealed partial class OverlayPinsCard : UserControl, IComponentConnector
{
	private sealed class PinRow
	{
		public required string Id;

		public required FontIcon Eye;

		public required ToggleSwitch Aspect;

		public required Slider Size;

		public required Slider SizeY;

		public required Slider Opacity;

		public required TextBlock SizeText;

		public required TextBlock SizeYText;

		public required TextBlock OpacityText;

		public required FrameworkElement HeightHost;

		public required FrameworkElement OpacityHost;

		public required FrameworkElement Root;

		public bool Syncing;

		public void Paint(OverlayPin pin)
		{
			Syncing = true;
			Eye.Glyph = ((!pin.Visible) ? "\uED1A" : "\uE890");
			Root.Opacity = ((!pin.Visible) ? 0.55 : 1.0);
			if (Aspect.IsOn != pin.KeepAspect)
			{
				Aspect.IsOn = pin.KeepAspect;
			}
			bool fitsHeight = !pin.KeepAspect;
			HeightHost.Visibility = ((!fitsHeight) ? Visibility.Collapsed : Visibility.Visible);
			Grid.SetRow(OpacityHost, fitsHeight ? 1 : 0);
			Grid.SetColumn(OpacityHost, fitsHeight ? 0 : 1);
			Grid.SetColumnSpan(OpacityHost, fitsHeight ? 2 : 1);
			if (Math.Abs(Size.Value - pin.Size) > 0.5)
			{
				Size.Value = pin.Size;
			}
			if (Math.Abs(Opacity.Value - pin.Opacity) > 0.5)
			{
				Opacity.Value = pin.Opacity;
			}
			SizeText.Text = LangExtension.Get(fitsHeight ? "overlay_pins_width" : "overlay_chip_size") + ": " + pin.Size + "%";
			if (fitsHeight)
			{
				int y = ((pin.SizeY >= OverlayPinPrefs.MinSize) ? pin.SizeY : OverlayPinPrefs.SizeYFromAspect(pin));
				if (Math.Abs(SizeY.Value - y) > 0.5)
				{
					SizeY.Value = y;
				}
				SizeYText.Text = LangExtension.Get("overlay_pins_height") + ": " + y + "%";
			}
			OpacityText.Text = LangExtension.Get("overlay_chip_opacity") + ": " + pin.Opacity + "%";
			Syncing = false;
		}
	}

	private bool _syncing;

	private string _listen;

	private string _layout = "";

	public OverlayPinsCard()
	{
		InitializeComponent();
		PresetName.PlaceholderText = LangExtension.Get("overlay_pins_preset_name");
		base.Loaded += delegate
		{
			OverlayPinPrefs.Changed -= OnChanged;
			OverlayPinPrefs.Changed += OnChanged;
			_layout = "";
			Bind();
		};
		base.Unloaded += delegate
		{
			OverlayPinPrefs.Changed -= OnChanged;
		};
	}

	private void OnChanged()
	{
		base.DispatcherQueue?.TryEnqueue(delegate
		{
			Bind();
		});
	}

	private void Bind()
	{
		_syncing = true;
		PinsSwitch.IsOn = OverlayPinPrefs.Enabled;
		_syncing = false;
		OptionsHost.Opacity = (PinsSwitch.IsOn ? 1.0 : 0.5);
		OptionsHost.IsHitTestVisible = PinsSwitch.IsOn;
		System.Collections.Generic.IReadOnlyList<OverlayPin> pins = OverlayPinPrefs.Pins;
		CountText.Text = string.Format(LangExtension.Get("overlay_pins_count"), pins.Count, OverlayPinPrefs.MaxPins);
		bool full = pins.Count >= OverlayPinPrefs.MaxPins;
		AddBtn.IsEnabled = !full;
		PasteBtn.IsEnabled = !full;
		EmptyBox.Visibility = ((pins.Count != 0) ? Visibility.Collapsed : Visibility.Visible);
		string layout = string.Join("|", pins.Select((OverlayPin p) => p.Id + ":" + p.File));
		if (layout != _layout)
		{
			_layout = layout;
			PinRows.Children.Clear();
			foreach (OverlayPin pin in pins)
			{
				PinRows.Children.Add(BuildRow(pin));
			}
		}
		else
		{
			foreach (PinRow row in PinRows.Children.OfType<FrameworkElement>().Select((FrameworkElement e) => e.Tag as PinRow).Where<PinRow>((PinRow r) => r != null)
				.ToList())
			{
				OverlayPin pin = OverlayPinPrefs.Find(row.Id);
				if (pin != null)
				{
					row.Paint(pin);
				}
			}
		}
		PaintPresets();
		PaintBinds();
	}

	/// <summary>
	/// A card per pin: the thumbnail, the name, the eye that says whether it is on,
	/// and its size and opacity sliders.
	/// </summary>
	private FrameworkElement BuildRow(OverlayPin pin)
	{
		string id = pin.Id;
		ResourceDictionary res = Application.Current.Resources;
		Border wrap = new Border
		{
			Background = (Brush)res["SwBgBrush"],
			BorderBrush = (Brush)res["SwTileBorderBrush"],
			BorderThickness = new Thickness(1.0),
			CornerRadius = (CornerRadius)res["SwRadiusS"],
			Padding = new Thickness(12.0, 10.0, 10.0, 10.0)
		};
		StackPanel col = new StackPanel
		{
			Spacing = 8.0
		};
		wrap.Child = col;
		Grid top = new Grid
		{
			ColumnSpacing = 10.0
		};
		top.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		top.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		top.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		top.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		Border thumb = new Border
		{
			Width = 64.0,
			Height = 44.0,
			CornerRadius = new CornerRadius(6.0),
			Background = (Brush)res["SwCardHiBrush"],
			Child = new Image
			{
				Source = Thumb(pin.File),
				Stretch = Stretch.Uniform
			}
		};
		top.Children.Add(thumb);
		TextBox name = new TextBox
		{
			Text = pin.Name,
			MaxLength = 32,
			VerticalAlignment = VerticalAlignment.Center,
			PlaceholderText = LangExtension.Get("overlay_pins_name")
		};
		name.LostFocus += delegate
		{
			OverlayPinPrefs.Update(id, delegate(OverlayPin p)
			{
				p.Name = name.Text.Trim();
			});
		};
		name.KeyDown += delegate(object _, KeyRoutedEventArgs e)
		{
			if (e.Key == VirtualKey.Enter)
			{
				OverlayPinPrefs.Update(id, delegate(OverlayPin p)
				{
					p.Name = name.Text.Trim();
				}, notify: true);
				e.Handled = true;
			}
		};
		Grid.SetColumn(name, 1);
		top.Children.Add(name);
		FontIcon eye = new FontIcon
		{
			FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
			FontSize = 15.0
		};
		Button eyeBtn = new Button
		{
			Width = 36.0,
			Height = 36.0,
			Padding = new Thickness(0.0),
			Style = (Style)res["SwGhostButton"],
			Content = eye
		};
		ToolTipService.SetToolTip(eyeBtn, LangExtension.Get("overlay_pins_show"));
		AutomationProperties.SetName(eyeBtn, LangExtension.Get("overlay_pins_show"));
		eyeBtn.Click += delegate
		{
			OverlayPinPrefs.Update(id, delegate(OverlayPin p)
			{
				p.Visible = !p.Visible;
			}, notify: true);
		};
		Grid.SetColumn(eyeBtn, 2);
		top.Children.Add(eyeBtn);
		Button remove = new Button
		{
			Width = 36.0,
			Height = 36.0,
			Padding = new Thickness(0.0),
			Style = (Style)res["SwGhostButton"],
			Content = new FontIcon
			{
				Glyph = "\uE74D",
				FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
				FontSize = 14.0
			}
		};
		ToolTipService.SetToolTip(remove, LangExtension.Get("overlay_pins_remove"));
		AutomationProperties.SetName(remove, LangExtension.Get("overlay_pins_remove"));
		remove.Click += delegate
		{
			OverlayPinPrefs.Remove(id);
		};
		Grid.SetColumn(remove, 3);
		top.Children.Add(remove);
		col.Children.Add(top);
		Grid aspectRow = new Grid
		{
			ColumnSpacing = 12.0
		};
		aspectRow.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		aspectRow.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		StackPanel aspectText = new StackPanel
		{
			Spacing = 2.0,
			VerticalAlignment = VerticalAlignment.Center
		};
		aspectText.Children.Add(new TextBlock
		{
			Text = LangExtension.Get("overlay_pins_aspect"),
			FontSize = 13.0,
			Foreground = (Brush)res["SwFgBrush"]
		});
		aspectText.Children.Add(new TextBlock
		{
			Text = LangExtension.Get("overlay_pins_aspect_hint"),
			FontSize = 11.0,
			Foreground = (Brush)res["SwMutedBrush"],
			TextWrapping = TextWrapping.Wrap
		});
		ToggleSwitch aspect = new ToggleSwitch
		{
			Style = (Style)res["ToggleSwitchStyle"],
			OnContent = "",
			OffContent = "",
			MinWidth = 0.0,
			IsOn = pin.KeepAspect,
			VerticalAlignment = VerticalAlignment.Center
		};
		AutomationProperties.SetName(aspect, LangExtension.Get("overlay_pins_aspect"));
		Grid.SetColumn(aspect, 1);
		aspectRow.Children.Add(aspectText);
		aspectRow.Children.Add(aspect);
		col.Children.Add(aspectRow);
		Grid sizeRow = new Grid
		{
			ColumnSpacing = 14.0,
			RowSpacing = 4.0
		};
		sizeRow.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		sizeRow.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		sizeRow.RowDefinitions.Add(new RowDefinition
		{
			Height = GridLength.Auto
		});
		sizeRow.RowDefinitions.Add(new RowDefinition
		{
			Height = GridLength.Auto
		});
		TextBlock sizeText = new TextBlock
		{
			FontSize = 12.0,
			Foreground = (Brush)res["SwMutedBrush"]
		};
		Slider size = new Slider
		{
			Minimum = OverlayPinPrefs.MinSize,
			Maximum = OverlayPinPrefs.MaxSize,
			StepFrequency = 1.0
		};
		TextBlock sizeYText = new TextBlock
		{
			FontSize = 12.0,
			Foreground = (Brush)res["SwMutedBrush"]
		};
		Slider sizeY = new Slider
		{
			Minimum = OverlayPinPrefs.MinSize,
			Maximum = OverlayPinPrefs.MaxSize,
			StepFrequency = 1.0
		};
		TextBlock opacityText = new TextBlock
		{
			FontSize = 12.0,
			Foreground = (Brush)res["SwMutedBrush"]
		};
		Slider opacity = new Slider
		{
			Minimum = 15.0,
			Maximum = 100.0,
			StepFrequency = 5.0
		};
		StackPanel sizeHost = new StackPanel();
		sizeHost.Children.Add(sizeText);
		sizeHost.Children.Add(size);
		StackPanel sizeYHost = new StackPanel();
		sizeYHost.Children.Add(sizeYText);
		sizeYHost.Children.Add(sizeY);
		Grid.SetColumn(sizeYHost, 1);
		StackPanel opacityHost = new StackPanel();
		opacityHost.Children.Add(opacityText);
		opacityHost.Children.Add(opacity);
		Grid.SetColumn(opacityHost, 1);
		sizeRow.Children.Add(sizeHost);
		sizeRow.Children.Add(sizeYHost);
		sizeRow.Children.Add(opacityHost);
		col.Children.Add(sizeRow);
		PinRow row = new PinRow
		{
			Id = id,
			Eye = eye,
			Aspect = aspect,
			Size = size,
			SizeY = sizeY,
			Opacity = opacity,
			SizeText = sizeText,
			SizeYText = sizeYText,
			OpacityText = opacityText,
			HeightHost = sizeYHost,
			OpacityHost = opacityHost,
			Root = wrap
		};
		wrap.Tag = row;
		aspect.Toggled += delegate
		{
			if (!row.Syncing)
			{
				bool on = aspect.IsOn;
				OverlayPinPrefs.Update(id, delegate(OverlayPin p)
				{
					if (!on)
					{
						p.SizeY = OverlayPinPrefs.SizeYFromAspect(p);
					}
					p.KeepAspect = on;
				}, notify: true);
			}
		};
		size.ValueChanged += delegate(object _, RangeBaseValueChangedEventArgs e)
		{
			if (!row.Syncing)
			{
				string label = (aspect.IsOn ? "overlay_chip_size" : "overlay_pins_width");
				sizeText.Text = LangExtension.Get(label) + ": " + (int)e.NewValue + "%";
				OverlayPinPrefs.Update(id, delegate(OverlayPin p)
				{
					p.Size = (int)e.NewValue;
				}, notify: true);
			}
		};
		sizeY.ValueChanged += delegate(object _, RangeBaseValueChangedEventArgs e)
		{
			if (!row.Syncing)
			{
				sizeYText.Text = LangExtension.Get("overlay_pins_height") + ": " + (int)e.NewValue + "%";
				OverlayPinPrefs.Update(id, delegate(OverlayPin p)
				{
					p.SizeY = (int)e.NewValue;
				}, notify: true);
			}
		};
		opacity.ValueChanged += delegate(object _, RangeBaseValueChangedEventArgs e)
		{
			if (!row.Syncing)
			{
				opacityText.Text = LangExtension.Get("overlay_chip_opacity") + ": " + (int)e.NewValue + "%";
				OverlayPinPrefs.Update(id, delegate(OverlayPin p)
				{
					p.Opacity = (int)e.NewValue;
				}, notify: true);
			}
		};
		row.Paint(pin);
		return wrap;
	}

	private static BitmapImage Thumb(string file)
	{
		try
		{
			if (!File.Exists(file))
			{
				return null;
			}
			return new BitmapImage(new Uri(file))
			{
				DecodePixelWidth = 128
			};
		}
		catch
		{
			return null;
		}
	}

	private void PaintPresets()
	{
		PresetChips.Children.Clear();
		string active = OverlayPinPrefs.ActivePreset;
		ResourceDictionary res = Application.Current.Resources;
		foreach (OverlayPinPreset p in OverlayPinPrefs.Presets)
		{
			string name = p.Name;
			bool applied = name == active;
			StackPanel chip = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 0.0,
				Margin = new Thickness(0.0, 0.0, 6.0, 6.0)
			};
			Button load = new Button
			{
				Content = name,
				Style = (Style)res[applied ? "SwAccentButton" : "SwGhostButton"],
				Padding = new Thickness(12.0, 6.0, 10.0, 6.0)
			};
			load.Click += delegate
			{
				if (name == OverlayPinPrefs.ActivePreset)
				{
					OverlayPinPrefs.Detach();
				}
				else
				{
					OverlayPinPrefs.ApplyPreset(name);
				}
			};
			if (applied)
			{
				ToolTipService.SetToolTip(load, LangExtension.Get("overlay_pins_preset_detach", "Click to detach"));
			}
			Button del = new Button
			{
				Width = 30.0,
				Height = 30.0,
				Padding = new Thickness(0.0),
				Margin = new Thickness(2.0, 0.0, 0.0, 0.0),
				VerticalAlignment = VerticalAlignment.Center,
				Style = (Style)res["SwGhostButton"],
				Content = new FontIcon
				{
					Glyph = "\uE711",
					FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
					FontSize = 10.0
				}
			};
			ToolTipService.SetToolTip(del, LangExtension.Get("overlay_pins_preset_delete"));
			AutomationProperties.SetName(del, LangExtension.Get("overlay_pins_preset_delete") + " " + name);
			del.Click += delegate
			{
				OverlayPinPrefs.DeletePreset(name);
			};
			chip.Children.Add(load);
			chip.Children.Add(del);
			PresetChips.Children.Add(chip);
		}
		bool attached = active.Length > 0 && OverlayPinPrefs.Presets.Any((OverlayPinPreset p) => p.Name == active);
		PresetLive.Visibility = (attached ? Visibility.Visible : Visibility.Collapsed);
		if (attached)
		{
			PresetLive.Text = "● " + string.Format(LangExtension.Get("overlay_pins_preset_live", "Changes save to preset \"{0}\" automatically."), active);
		}
		if (OverlayPinPrefs.Presets.Count == 0)
		{
			PresetChips.Children.Add(new TextBlock
			{
				Text = LangExtension.Get("overlay_pins_presets_none"),
				FontSize = 12.0,
				Foreground = (Brush)res["SwDimBrush"]
			});
		}
	}

	private void Pins_Toggled(object sender, RoutedEventArgs e)
	{
		if (!_syncing)
		{
			OverlayPinPrefs.Enabled = PinsSwitch.IsOn;
			OverlayHudService.ApplyEnabled();
			Bind();
		}
	}

	private void Add_Click(object sender, RoutedEventArgs e)
	{
		string path = NativeFileDialog.Open(HostHwnd(), LangExtension.Get("overlay_pins_add"), "Obrazy (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.svg)\0*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.svg\0\0", "png");
		if (string.IsNullOrWhiteSpace(path))
		{
			return;
		}
		OverlayPin pin = null;
		try
		{
			pin = OverlayPinPrefs.Add(path, "");
		}
		catch
		{
		}
		Say((pin == null) ? LangExtension.Get("overlay_pins_add_fail") : "");
	}

	private async void Paste_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			DataPackageView view = Clipboard.GetContent();
			if (view.Contains(StandardDataFormats.StorageItems))
			{
				foreach (IStorageItem item in await view.GetStorageItemsAsync())
				{
					if (item is StorageFile file && OverlayPinPrefs.Add(file.Path, "") != null)
					{
						Say("");
						return;
					}
				}
			}
			if (view.Contains(StandardDataFormats.Bitmap))
			{
				IRandomAccessStream source = await (await view.GetBitmapAsync()).OpenReadAsync();
				try
				{
					BitmapDecoder decoder = await BitmapDecoder.CreateAsync(source);
					SoftwareBitmap shot = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
					try
					{
						string path = Path.Combine(OverlayPinPrefs.Folder, "clip-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
						StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(OverlayPinPrefs.Folder);
						StorageFile file = await folder.CreateFileAsync(Path.GetFileName(path), CreationCollisionOption.ReplaceExisting);
						IRandomAccessStream dest = await file.OpenAsync(FileAccessMode.ReadWrite);
						try
						{
							BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, dest);
							encoder.SetSoftwareBitmap(shot);
							await encoder.FlushAsync();
						}
						finally
						{
							((System.IDisposable)dest)?.Dispose();
						}
						Say((OverlayPinPrefs.AddStored(path, LangExtension.Get("overlay_pins_clip_name")) == null) ? LangExtension.Get("overlay_pins_add_fail") : "");
						return;
					}
					finally
					{
						((System.IDisposable)shot)?.Dispose();
					}
				}
				finally
				{
					((System.IDisposable)source)?.Dispose();
				}
			}
		}
		catch
		{
		}
		Say(LangExtension.Get("overlay_pins_paste_none"));
	}

	private void Say(string text)
	{
		StatusText.Text = text;
		StatusText.Visibility = (string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible);
	}

	private IntPtr HostHwnd()
	{
		try
		{
			ContentIslandEnvironment env = base.XamlRoot?.ContentIslandEnvironment;
			if (env != null)
			{
				return Microsoft.UI.Win32Interop.GetWindowFromWindowId(env.AppWindowId);
			}
		}
		catch
		{
		}
		return IntPtr.Zero;
	}

	private void SavePreset_Click(object sender, RoutedEventArgs e)
	{
		SavePreset();
	}

	private void PresetName_KeyDown(object sender, KeyRoutedEventArgs e)
	{
		if (e.Key == VirtualKey.Enter)
		{
			SavePreset();
			e.Handled = true;
		}
	}

	private void SavePreset()
	{
		string name = PresetName.Text.Trim();
		if (name.Length == 0)
		{
			name = string.Format(LangExtension.Get("overlay_pins_preset_auto"), OverlayPinPrefs.Presets.Count + 1);
		}
		OverlayPinPrefs.SavePreset(name);
		PresetName.Text = "";
	}

	private void PaintBinds()
	{
		string press = LangExtension.Get("hotkey_press", "Press a key…");
		ToggleBindBtn.Content = ((_listen == "toggle") ? press : OverlayHotkeyCombo.Shown(OverlayPinPrefs.ToggleKey, "Alt+O"));
		PresetBindBtn.Content = ((_listen == "preset") ? press : OverlayHotkeyCombo.Shown(OverlayPinPrefs.PresetKey, "Alt+Shift+O"));
		MarkClear(ToggleClearBtn, OverlayPinPrefs.ToggleKey, _listen == "toggle");
		MarkClear(PresetClearBtn, OverlayPinPrefs.PresetKey, _listen == "preset");
	}

	private static void MarkClear(Button button, string stored, bool listening)
	{
		button.Visibility = ((listening || OverlayHotkeyCombo.IsOff(stored)) ? Visibility.Collapsed : Visibility.Visible);
		ToolTipService.SetToolTip(button, OverlayHotkeyCombo.ClearTip());
	}

	private void Clear_Click(object sender, RoutedEventArgs e)
	{
		if (sender is Button { Tag: var tag } button && tag is string which)
		{
			if (which == "toggle")
			{
				OverlayPinPrefs.ToggleKey = "-";
			}
			else
			{
				OverlayPinPrefs.PresetKey = "-";
			}
			if (_listen == which)
			{
				EndListen();
			}
			else
			{
				OverlayHudService.RebindHotkeys();
				PaintBinds();
			}
		}
	}

	private void Bind_Click(object sender, RoutedEventArgs e)
	{
		if (!(sender is Button button) || !(button.Tag is string which))
		{
			return;
		}
		_listen = which;
		OverlayHudService.PauseHotkeys(pause: true);
		FpsSessionService.PauseHotkey(pause: true);
		PaintBinds();
		button.Focus(FocusState.Programmatic);
	}

	private void Bind_LostFocus(object sender, RoutedEventArgs e)
	{
		if (_listen != null)
		{
			EndListen();
		}
	}

	private void EndListen()
	{
		_listen = null;
		OverlayHudService.PauseHotkeys(pause: false);
		FpsSessionService.PauseHotkey(pause: false);
		OverlayHudService.RebindHotkeys();
		PaintBinds();
	}

	private void Bind_KeyDown(object sender, KeyRoutedEventArgs e)
	{
		if (_listen == null || !(sender is Button { Tag: string which }) || which != _listen)
		{
			return;
		}
		if (e.Key == VirtualKey.Escape)
		{
			EndListen();
			e.Handled = true;
		}
		else if (OverlayHotkeyCombo.TryFromRouted(e, out var modifiers, out var key))
		{
			string combo = OverlayHotkeyCombo.Format(modifiers, key);
			if (_listen == "toggle")
			{
				OverlayPinPrefs.ToggleKey = combo;
			}
			else
			{
				OverlayPinPrefs.PresetKey = combo;
			}
			e.Handled = true;
			EndListen();
		}
	}
}
