namespace lanneren.Services;

/// <summary>Mouse events an overlay surface hands to its handler (with screen x, y and the wheel delta).</summary>
internal enum OverlayMouse { Down, Move, Up, Lost, Right, Wheel }
