/*
 * Holds vector icon outlines for system options as path strings in the SVG/XAML path mini-language
 * (M move, L line, H and V horizontal and vertical, C cubic curve, A arc, Z close). Each is a
 * const, so its text is compiled into every caller that reads it. Every coordinate lies between 0
 * and 22.
 */
namespace lanneren.Core.Compat
{
    public static class SysOptIconData
    {
        public const string Vbs = "M12,2 L20,6 V12 C20,17 16.5,20.5 12,22 C7.5,20.5 4,17 4,12 V6 Z M8,12 L11,15 L16,9";
        public const string Usb = "M8,3 H16 V8 H14 V11 H18 V13 H14 V21 H10 V13 H6 V11 H10 V8 H8 Z";
        public const string Network = "M2,17 H6 V21 H2 Z M9,12 H13 V21 H9 Z M16,7 H20 V21 H16 Z M3,10 C8,5 16,5 21,10 L19.5,11.5 C15.5,7.5 8.5,7.5 4.5,11.5 Z";
        public const string FastStartup = "M13,2 L4,14 H11 L10,22 L20,10 H13 Z";
        /// <summary>
        /// The inner circle is an arc ending at 12.01,8 rather than 12,8, because an arc whose
        /// start and end points coincide draws nothing. Later icons use the same offset for their
        /// dots and circles.
        /// </summary>
        public const string Drivers = "M9,2 H15 L17,6 H21 V10 H19 V14 H21 V18 H17 L15,22 H9 L7,18 H3 V14 H5 V10 H3 V6 H7 Z M12,8 A4,4 0 1 0 12.01,8 Z";
        public const string Ram = "M3,8 H21 V16 H18 V18 H16 V16 H14 V18 H12 V16 H10 V18 H8 V16 H6 V18 H4 V16 H3 Z M5,10 H7 V14 H5 Z M9,10 H11 V14 H9 Z M13,10 H15 V14 H13 Z M17,10 H19 V14 H17 Z";
        /// <summary>
        /// The arc sweeps from 12,2 round to 21.5,14. The run from 12,7 to 16,3.5 to 12,0 then
        /// forms the arrowhead at the top.
        /// </summary>
        public const string Update = "M12,2 A10,10 0 1 0 21.5,14 H19 A8,8 0 1 1 12,4 V7 L16,3.5 L12,0 V2 Z M11,10 H13 V18 H11 Z";
        public const string GameMode = "M6,8 H18 A4,4 0 0 1 22,12 V13 A4,4 0 0 1 18,17 H6 A4,4 0 0 1 2,13 V12 A4,4 0 0 1 6,8 Z M8,11 V15 H10 V11 Z M14,12 A1.2,1.2 0 1 0 14.01,12 Z M17,12 A1.2,1.2 0 1 0 17.01,12 Z";
        /// <summary>
        /// The four short subpaths after the squares are open lines with no area, so they show only
        /// where the path is stroked, not filled.
        /// </summary>
        public const string Hags = "M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H20 V20 H14 Z M10,7 H14 M7,10 V14 M17,10 V14 M10,17 H14";
        public const string Mouse = "M12,2 C8.5,2 6,4.8 6,8.5 V15.5 C6,19.2 8.5,22 12,22 C15.5,22 18,19.2 18,15.5 V8.5 C18,4.8 15.5,2 12,2 Z M11,4.2 H13 V9 H11 Z";
        public const string GameDvr = "M4,6 H14 L18,10 V18 H4 Z M16,8 H20 V16 H16 Z M8,12 A2,2 0 1 0 8.01,12 Z";
        public const string Explorer = "M3,6 H10 L12,8 H21 V18 H3 Z M5,10 H19 V16 H5 Z";
        public const string Keyboard = "M3,7 H21 V17 H3 Z M5,9 H7 V11 H5 Z M8,9 H10 V11 H8 Z M11,9 H13 V11 H11 Z M14,9 H16 V11 H14 Z M17,9 H19 V11 H17 Z M5,13 H19 V15 H5 Z";
        public const string StartMenu = "M4,3 H20 V21 H4 Z M7,7 H17 V9 H7 Z M7,11 H14 V13 H7 Z M7,15 H12 V17 H7 Z";
        public const string MenuDelay = "M4,6 H20 V8 H4 Z M4,11 H20 V13 H4 Z M4,16 H14 V18 H4 Z";
        public const string Ui = "M3,5 H21 V9 H3 Z M3,11 H13 V19 H3 Z M15,11 H21 V19 H15 Z";
        public const string DeliveryOpt = "M11,2 L17,9 H14 V13 H8 V9 H5 Z M3,16 H10 V21 H3 Z M14,14 H21 V21 H14 Z";
        /// <summary>
        /// The inner radius-5 circle sweeps opposite to the outer radius-7 one, so it cuts a hole
        /// under either fill rule.
        /// </summary>
        public const string SearchHighlights = "M10,3 A7,7 0 1 1 10,17 A7,7 0 1 1 10,3 Z M10,5 A5,5 0 1 0 10,15 A5,5 0 1 0 10,5 Z M14.2,15.6 L15.6,14.2 L21.4,20 L20,21.4 Z";
        public const string CopilotButton = "M12,2 L13.6,8.6 L20,10 L13.6,11.4 L12,18 L10.4,11.4 L4,10 L10.4,8.6 Z";
        public const string Widgets = "M3,3 H11 V11 H3 Z M13,3 H21 V11 H13 Z M3,13 H11 V21 H3 Z M13,13 H21 V21 H13 Z";
        public const string Recall = "M4,7 H8 L10,5 H14 L16,7 H20 V19 H4 Z M12,10 A3.5,3.5 0 1 0 12.01,10 Z";
        /// <summary>
        /// Uses the same shield outline as Vbs, with a different inner mark.
        /// </summary>
        public const string Privacy = "M12,2 L20,6 V12 C20,17 16.5,20.5 12,22 C7.5,20.5 4,17 4,12 V6 Z M11,10 H13 V16 H11 Z M11,7 H13 V9 H11 Z";
        public const string Telemetry = "M12,2 A10,10 0 1 1 2,12 A10,10 0 0 1 12,2 Z M12,6 A6,6 0 0 0 6,12 H8 A4,4 0 0 1 12,8 Z M11,11 H13 V18 H11 Z M11,19 H13 V21 H11 Z";
    }
}
