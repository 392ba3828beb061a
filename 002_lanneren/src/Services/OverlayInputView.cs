using System.Collections.Generic;

namespace lanneren.Services;

/// <summary>Which part of the input overlay a window shows: the keyboard, or the mouse.</summary>
internal enum OverlayInputPart { Keyboard, Mouse, Both, Keys = Keyboard, Altogether = Both }

/// <summary>Everything an input overlay window needs to draw its part fresh.</summary>
internal readonly record struct OverlayInputView(
    OverlayInputPart Part,
    int Keys,
    int Style,
    bool Plate,
    bool ShowCps,
    bool Edit,
    System.Func<int, bool> IsDown,
    int Cps,
    bool WheelUp,
    bool WheelDown,
    IReadOnlySet<string> Custom = null,
    bool KeyFill = true,
    int KeyFillOpacity = 100);
