/*
 * Stores icon outlines as SVG path-data strings, one public static string per settings section or
 * option, for a UI to read by name and draw. No code here parses or checks the strings, so a
 * malformed path shows up only where it is rendered. The class is partial, so other members of it
 * can sit in other files.
 */
using System.Collections.Concurrent;

namespace lanneren.Core.Compat
{
    public static partial class SysOptIconData
    {
        /// <summary>
        /// Lowercase commands move relative to the current point and uppercase ones to absolute
        /// coordinates, and the two can be mixed within one string. A space-led M starts a new
        /// subpath.
        /// </summary>
        public static string SectionBasic        = "M1.015 12C1.015 6.131 5.777 1.369 11.646 1.369c4.194 0 7.846 2.4 9.619 5.904m10.484 8.73c0 5.87-4.761 10.631-10.63 10.631-4.194 0-7.846-2.399-9.62-5.904m-2.315-3.499h5.912v-5.912M23.477 14.111h-5.913v5.912 M8.685 2.543v19.223";

        public static string SectionRegistry     = "M4 19V5a2 2 0 012-2h12a2 2 0 012 2v14 M4 19h16v2H4v-2zm2-9h2m3 0h2m3 0h3 M6 9v1m4-1v1m4-1v1m4-1v1 M6 12v2m4-2v2m4-2v2m4-2v2";
        public static string Telemetry            = "M3 6a3 3 0 0 1 3 -3h12a3 3 0 0 1 3 3v9a3 3 0 0 1 -3 3h-7v2h3a1 1 0 1 1 0 2H9a1 1 0 0 1 0 -2h3v-2H6a3 3 0 0 1 -3 -3v-9zm3 -1a1 1 0 0 0 -1 1v9a1 1 0 0 0 1 1h12a1 1 0 0 0 1 -1v-9a1 1 0 0 0 -1 -1h-12z";
        public static string Privacy              = "M12 3l8 4v5c0 5-3.58 9.74-8 11-4.42-1.26-8-6-8-11V7l8-4zm0 2.2L6 8.06V12c0 4.27 2.57 8.37 6 9.55 3.43-1.18 6-5.28 6-9.55V8.06l-6-2.86zM10.2 12.4l1.4 1.4 3.4-4.2 1.4 1.2-4.8 6-2.8-2.8 1.4-1z";
        /// <summary>
        /// Arc flags are single digits and may run into the next number without a separator. So "a5
        /// 5 0 1110 0" parses as radii 5 and 5, rotation 0, large-arc 1, sweep 1, then an end point
        /// 10 right and 0 down.
        /// </summary>
        public static string Ui                   = "M7 7V5a5 5 0 1110 0v2h1a2 2 0 012 2v8a2 2 0 01-2 2H6a2 2 0 01-2-2V9a2 2 0 012-2h1v1z";
        public static string Monitor              = "M21 2H3C1.9 2 1 2.9 1 4v12c0 1.1.9 2 2 2h7v2H7c-.55 0-1 .45-1 1s.45 1 1 1h10c.55 0 1-.45 1-1s-.45-1-1-1h-3v-2h7c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm0 14H3V4h18v12z";
        public static string MenuDelay            = "M12 2C6.49 2 2 6.49 2 12s4.49 10 10 10 10-4.49 10-10S17.51 2 12 2zm.5 5v5.25l4.5 2.67-.75 1.23L11 13V7h1.5z";
        public static string StartMenu            = "M2 2h20v20H2V2zm2 2v16h16V4H4zm4 4h4v4H8V8zm6 0h4v4h-4V8zm-6 6h4v4H8v-4zm6 0h4v4h-4v-4z";
        public static string Mouse                = "M13 1.07V9h7a8 8 0 0 0-7-7.93z M6 13c0-3.87 3.13-7 7-7V1.07C6.06 1.56 2 6.64 2 13v2a8 8 0 0 0 16 0v-2h-2v2a6 6 0 0 1-12 0v-2z";
        /// <summary>
        /// Trace of the first subpath: M4 6 starts at (4,6), h16 reaches (20,6), v2 reaches (20,8),
        /// H4 goes back to (4,8), V6 returns to (4,6), and z closes the shape as a 16 by 2
        /// rectangle.
        /// </summary>
        public static string Keyboard             = "M4 6h16v2H4V6zm0 4h16v2H4v-2zm0 4h10v2H4v-2z";
        public static string Explorer             = "M3 4a1 1 0 011-1h16a1 1 0 011 1v4H3V4zM3 10h18v10a1 1 0 01-1 1H4a1 1 0 01-1-1V10z";
        /// <summary>
        /// Spaces separate every token here. Path syntax accepts whitespace or commas, or no
        /// separator where the boundary is unambiguous, so this parses the same way as the compact
        /// strings.
        /// </summary>
        public static string Hags                 = "M4 2 h 16 a 2 2 0 0 1 2 2 v 12 a 2 2 0 0 1 -2 2 h -4.465 l 1.255 3.765 a 1 1 0 1 1 -1.9 0.63 L 12 18.485 l -3.89 1.31 a 1 1 0 1 1 -1.9 -0.63 L 7.465 18 H 3 a 2 2 0 0 1 -2 -2 V 4 a 2 2 0 0 1 2 -2 Z m 0 2 v 12 h 16 V 4 Z";
        /// <summary>
        /// Only move and line commands appear, with no closing z, so the result is bare segments
        /// with no area. It shows only if the renderer strokes the path.
        /// </summary>
        public static string Usb                  = "M12 2L12 14M6 10L18 10M7 14L17 14";
        public static string Vbs                  = "M12 2 L4 5 V12 C4 16.42 7.58 20 12 20 C16.42 20 20 16.42 20 12 V5 L12 2 Z";
        public static string Update               = "M19 12h-7M22 6v5c0 1.1-.9 2-2 2h-7M3 12h7M2 6v5c0 1.1.9 2 2 2h7 M3 18v-5M6 22v-5M9 18v-5M15 18v-5M18 22v-5M21 18v-5 M22 18H2";
        public static string GameMode             = "M17 8C8 10 5.9 16.17 3.82 21.34L5.71 22l1-2.3A4.49 4.49 0 008 20C19 20 22 3 22 3c-1 2-8 2-8 2-3-3-9-1-9 1z";
        /// <summary>
        /// Coordinates reach 0 and 24 at the edges, so the bounds the renderer maps to decide
        /// whether the outer lines are clipped.
        /// </summary>
        public static string Ram                  = "M7 10C7 8.34 8.34 7 10 7L21 7C22.66 7 24 8.34 24 10L24 21C24 22.66 22.66 24 21 24L10 24C8.34 24 7 22.66 7 21ZM10 2C10 .9 .9 0 2 0h19c1.1 0 2 .9 2 2v19c0 1.1-.9 2-2 2h-3v-2h3V2H2v3H0V2zM0 14v-2h2v2zm0 2v-2h2v2zm0 2v-2h2v2zm0 2v-2h2v2z";
        /// <summary>
        /// Drivers, FastStartup and GameDvr hold identical text, so the three render as the same
        /// shape.
        /// </summary>
        public static string Drivers              = "M11 21H8a2 2 0 01-2-2v-3l2-2h5v7zm8 0h-3a2 2 0 01-2-2v-3l2-2h5v3a2 2 0 01-2 2zM13 4h5a2 2 0 012 2v3l-2 2h-5V4z";
        public static string FastStartup          = "M11 21H8a2 2 0 01-2-2v-3l2-2h5v7zm8 0h-3a2 2 0 01-2-2v-3l2-2h5v3a2 2 0 01-2 2zM13 4h5a2 2 0 012 2v3l-2 2h-5V4z";
        public static string GameDvr              = "M11 21H8a2 2 0 01-2-2v-3l2-2h5v7zm8 0h-3a2 2 0 01-2-2v-3l2-2h5v3a2 2 0 01-2 2zM13 4h5a2 2 0 012 2v3l-2 2h-5V4z";
        public static string Recall               = "M12 2a7 7 0 0 0-7 7c0 5.25 7 13 7 13s7-7.75 7-13a7 7 0 0 0-7-7z M12 13a2.5 2.5 0 1 1 0-5 2.5 2.5 0 0 1 0 5z";
        public static string Widgets              = "M4 4h7v7H4V4zm9 0h7v7h-7V4zm-9 9h7v7H4v-7zm9 0h7v7h-7v-7z";
        public static string CopilotButton        = "M12 2a10 10 0 0 0-9.46 13.31L2 22l6.69-.54A10 10 0 1 0 12 2zm-4 9h8v2H8v-2z";
        public static string SearchHighlights     = "M12 8v4l3 2-1.5 2.5L11 16V8h1zm0-6a10 10 0 1 0 0 20 10 10 0 0 0 0-20z";
        public static string DeliveryOpt          = "M12 23a1 1 0 0 1 -1 -1v-2h-7a3 3 0 0 1 -3 -3v-9a3 3 0 0 1 3 -3h16a3 3 0 0 1 3 3v9a3 3 0 0 1 -3 3h-7v2a1 1 0 0 1 -1 1z";
        public static string Network              = "M1 9l2 2c4.97-4.97 13.03-4.97 18 0l2-2C16.93 2.93 7.08 2.93 1 9zm8 8l3 3 3-3a4.237 4.237 0 0 0-6 0zm-4-4l2 2a7.074 7.074 0 0 1 10 0l2-2C15.14 9.14 8.87 9.14 5 13z";
    }
}
