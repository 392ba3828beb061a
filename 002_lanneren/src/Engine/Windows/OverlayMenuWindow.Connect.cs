/*
 * Connects the elements of the overlay menu's markup to the window's fields and event handlers.
 * The XAML loader calls Connect once for each element that carries a connection id, passing the id
 * and the element. A switch on the id casts the element to its expected type with WinRT's As<T>,
 * stores it in a field of this partial class and subscribes the matching handler. Pointer-driven
 * dragging and resizing funnel release, cancel and capture loss into one handler per gesture.
 * Every call ends by setting _contentLoaded.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using WinRT;

namespace lanneren.Engine.Windows
{
    public sealed partial class OverlayMenuWindow : lanneren.Core.Compat.AppWindowBase, Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// Takes one element per call. An id that matches no case stores nothing and subscribes
        /// nothing, but still sets _contentLoaded. For example, Connect(31, grip) stores the grid
        /// in ResizeGrip and attaches six pointer handlers, while Connect(157, button) only
        /// attaches Color_Click and keeps no reference.
        /// </summary>
        public void Connect(int connectionId, object target)
        {
            // Every local helper captures this call's target, so each one acts only on the element
            // passed to the current call. El<T> does the cast alone, for elements that need a
            // field but no handler.
            T El<T>() => target.As<T>();
            // Casts, subscribes Click and then returns the same instance, so the caller can both
            // store it and rely on the handler being attached. The ButtonBase constraint lets one
            // helper serve Button, CheckBox and RadioButton, which all derive from it.
            T Click<T>(RoutedEventHandler onClick) where T : ButtonBase { var b = target.As<T>(); b.Click += onClick; return b; }
            // Subscribes ValueChanged, which hands the handler the old and new values through
            // RangeBaseValueChangedEventArgs.
            Slider Slide(RangeBaseValueChangedEventHandler onChange) { var s = target.As<Slider>(); s.ValueChanged += onChange; return s; }
            // ToggleSwitch raises Toggled, not Click, so it needs its own helper instead of
            // Click<T>.
            ToggleSwitch Toggle(RoutedEventHandler onToggle) { var t = target.As<ToggleSwitch>(); t.Toggled += onToggle; return t; }
            // NumberBox's ValueChanged is a typed event whose handler receives the NumberBox
            // itself and NumberBoxValueChangedEventArgs, so its signature differs from the
            // slider's.
            NumberBox Num(global::Windows.Foundation.TypedEventHandler<NumberBox, NumberBoxValueChangedEventArgs> onChange) { var n = target.As<NumberBox>(); n.ValueChanged += onChange; return n; }

            // Each case pairs an id with one element. Assigning an id to a different kind of
            // element means changing the type argument here as well.
            switch (connectionId)
            {
                case 2:
                    // The menu's root grid listens for PointerPressed on the whole surface through
                    // Menu_PointerPressed.
                    Root = El<Grid>();
                    Root.PointerPressed += Menu_PointerPressed;
                    break;
                case 15: Sheet = El<Grid>(); break;
                case 16:
                    // Press, move and exit go to the Edge_* handlers, but release, cancel and
                    // capture loss all go to Resize_Released, the same handler ResizeGrip uses. A
                    // resize therefore ends through one path whether it began at the frame edge or
                    // at the grip.
                    SheetFrame = El<Border>();
                    SheetFrame.PointerPressed += Edge_Pressed;
                    SheetFrame.PointerMoved += Edge_Moved;
                    SheetFrame.PointerExited += Edge_Exited;
                    // Routing all three ways a pointer interaction can end to one handler means
                    // the resize stops even if the pointer is cancelled or loses capture instead
                    // of being released.
                    SheetFrame.PointerReleased += Resize_Released;
                    SheetFrame.PointerCanceled += Resize_Released;
                    SheetFrame.PointerCaptureLost += Resize_Released;
                    break;
                case 17:
                    // The drag chrome follows the same pattern as the resize code. Release, cancel
                    // and capture loss all end the drag through Drag_PointerReleased.
                    DragChrome = El<Grid>();
                    DragChrome.PointerPressed += Drag_PointerPressed;
                    DragChrome.PointerMoved += Drag_PointerMoved;
                    DragChrome.PointerReleased += Drag_PointerReleased;
                    DragChrome.PointerCanceled += Drag_PointerReleased;
                    DragChrome.PointerCaptureLost += Drag_PointerReleased;
                    break;
                case 18: Cs2FocusTip = El<Border>(); break;
                // The next run of cases only stores ScrollViewer hosts for the menu's panels. None
                // of them subscribes an event.
                case 19: PanelScroll = El<ScrollViewer>(); break;
                case 20: MusicPanel = El<ScrollViewer>(); break;
                case 21: StreamPanel = El<ScrollViewer>(); break;
                case 22: InputPanel = El<ScrollViewer>(); break;
                case 23: MixerPanel = El<ScrollViewer>(); break;
                case 24: ThermalPanel = El<ScrollViewer>(); break;
                case 25: PinsPanel = El<ScrollViewer>(); break;
                case 26: PadPanel = El<ScrollViewer>(); break;
                case 27: ManualProPanel = El<ScrollViewer>(); break;
                case 28: SensPanel = El<ScrollViewer>(); break;
                case 29: WebPanel = El<ScrollViewer>(); break;
                // SeekPanel is a Grid, unlike the ScrollViewer panels above it.
                case 30: SeekPanel = El<Grid>(); break;
                case 31:
                    // The grip handles enter, press and move itself and shares Resize_Released
                    // with SheetFrame. Unlike SheetFrame it has no PointerExited handler.
                    ResizeGrip = El<Grid>();
                    ResizeGrip.PointerEntered += Grip_Entered;
                    ResizeGrip.PointerPressed += Resize_Pressed;
                    ResizeGrip.PointerMoved += Resize_Moved;
                    ResizeGrip.PointerReleased += Resize_Released;
                    ResizeGrip.PointerCanceled += Resize_Released;
                    ResizeGrip.PointerCaptureLost += Resize_Released;
                    break;
                case 32: SeekStepsScroll = El<ScrollViewer>(); break;
                case 33: SeekResult = El<TextBlock>(); break;
                // Start and stop have separate handlers. Every other seek button below shares a
                // handler with its group.
                case 34: SeekStartBtn = Click<Button>(SeekStart_Click); break;
                case 35: SeekStopBtn = Click<Button>(SeekStop_Click); break;
                case 36: SeekWarnCard = El<Border>(); break;
                case 37: SeekBody = El<TextBlock>(); break;
                case 38: SeekLiveCard = El<Border>(); break;
                case 39: SeekResultCard = El<Border>(); break;
                case 40: SeekRows = El<StackPanel>(); break;
                case 41: SeekSetup = El<StackPanel>(); break;
                // The nine seek option check boxes, ids 42 to 53 except 43, 45 and 51, all route
                // to SeekOpt_Click. Any difference in what a click does has to come from the
                // sender the handler receives.
                case 42: SeekOptSuspend = Click<CheckBox>(SeekOpt_Click); break;
                case 43: SeekSuspendHint = El<TextBlock>(); break;
                case 44: SeekOptPro = Click<CheckBox>(SeekOpt_Click); break;
                case 45: SeekProOpts = El<StackPanel>(); break;
                case 46: SeekOptPrio = Click<CheckBox>(SeekOpt_Click); break;
                case 47: SeekOptTimer = Click<CheckBox>(SeekOpt_Click); break;
                case 48: SeekOptFocus = Click<CheckBox>(SeekOpt_Click); break;
                case 49: SeekOptCores = Click<CheckBox>(SeekOpt_Click); break;
                case 50: SeekOptShell = Click<CheckBox>(SeekOpt_Click); break;
                case 51: SeekBasicTitle = El<TextBlock>(); break;
                case 52: SeekOptPlan = Click<CheckBox>(SeekOpt_Click); break;
                case 53: SeekOptSvc = Click<CheckBox>(SeekOpt_Click); break;
                // The seek seconds slider is the only slider in the seek section.
                case 54: SeekSecSlider = Slide(SeekSec_Changed); break;
                case 55: SeekTotal = El<TextBlock>(); break;
                case 56: SeekSecLabel = El<TextBlock>(); break;
                case 57: SeekSecTitle = El<TextBlock>(); break;
                case 58: SeekSecHint = El<TextBlock>(); break;
                case 59: SeekResultTitle = El<TextBlock>(); break;
                case 60: SeekPicksTitle = El<TextBlock>(); break;
                case 61: SeekPicks = El<StackPanel>(); break;
                case 62: SeekNotes = El<TextBlock>(); break;
                case 63: SeekSuspendBtn = Click<Button>(SeekSuspend_Click); break;
                case 64: SeekApplyBox = El<StackPanel>(); break;
                case 65: SeekApplied = El<TextBlock>(); break;
                // Three apply buttons share SeekApply_Click. Each is stored in its own field, so
                // the handler can compare the sender against SeekApplyProfileBtn, SeekApplyNewBtn
                // or SeekApplyBasicBtn.
                case 66: SeekApplyProfileBtn = Click<Button>(SeekApply_Click); break;
                case 67: SeekApplyNewBtn = Click<Button>(SeekApply_Click); break;
                case 68: SeekApplyBasicBtn = Click<Button>(SeekApply_Click); break;
                case 69: SeekDiscardBtn = Click<Button>(SeekDiscard_Click); break;
                case 70: SeekGainChip = El<Border>(); break;
                case 71: SeekGain = El<TextBlock>(); break;
                case 72: SeekGainLow = El<TextBlock>(); break;
                case 73: SeekAfterLabel = El<TextBlock>(); break;
                case 74: SeekAfter = El<TextBlock>(); break;
                case 75: SeekAfterLow = El<TextBlock>(); break;
                case 76: SeekBeforeLabel = El<TextBlock>(); break;
                case 77: SeekBefore = El<TextBlock>(); break;
                case 78: SeekBeforeLow = El<TextBlock>(); break;
                case 79:
                    // SeekTrack is the only element here that subscribes SizeChanged, so its
                    // handler runs whenever layout changes the track's size, not only on user
                    // input.
                    SeekTrack = El<Grid>();
                    SeekTrack.SizeChanged += SeekTrack_SizeChanged;
                    break;
                case 80: SeekPct = El<TextBlock>(); break;
                case 81: SeekLeft = El<TextBlock>(); break;
                case 82: SeekFill = El<Border>(); break;
                case 83: SeekFps = El<TextBlock>(); break;
                case 84: SeekP1 = El<TextBlock>(); break;
                case 85: SeekStepNo = El<TextBlock>(); break;
                case 86: SeekStep = El<TextBlock>(); break;
                case 87: SeekNote = El<TextBlock>(); break;
                case 88: SeekWarn = El<TextBlock>(); break;
                // These hosts are StackPanels, except XhPanel, which is a Border.
                case 89: FpsPanel = El<StackPanel>(); break;
                case 90: OcPanel = El<StackPanel>(); break;
                case 91: SetPanel = El<StackPanel>(); break;
                case 92: XhPanel = El<Border>(); break;
                case 93: LookPanel = El<StackPanel>(); break;
                case 94: LookPanelTitle = El<TextBlock>(); break;
                // HudThemeHost, GameOffHost and QuickHost use the project's own WrapPanel type, so
                // the cast names that type and not a XAML panel.
                case 95: HudThemeHost = El<lanneren.Core.Compat.WrapPanel>(); break;
                case 96: LookHint = El<TextBlock>(); break;
                case 97: PosTitle = El<TextBlock>(); break;
                case 98: PosHint = El<TextBlock>(); break;
                case 99: PadLabel = El<TextBlock>(); break;
                // Each HUD appearance slider below has its own change handler, while its label and
                // hint are stored without events.
                case 100: PadSlider = Slide(Pad_Changed); break;
                case 101: HudSizeTitle = El<TextBlock>(); break;
                case 102: HudSizeHint = El<TextBlock>(); break;
                case 103: HudSizeLabel = El<TextBlock>(); break;
                case 104: HudSizeSlider = Slide(HudSize_Changed); break;
                case 105: HudOpacityTitle = El<TextBlock>(); break;
                case 106: HudOpacityHint = El<TextBlock>(); break;
                case 107: HudOpacityLabel = El<TextBlock>(); break;
                case 108: HudOpacitySlider = Slide(HudOpacity_Changed); break;
                case 109: HudHoverOpacityTitle = El<TextBlock>(); break;
                case 110: HudHoverOpacityHint = El<TextBlock>(); break;
                case 111: HudHoverOpacityLabel = El<TextBlock>(); break;
                case 112: HudHoverOpacitySlider = Slide(HudHoverOpacity_Changed); break;
                case 113: HudRadiusLabel = El<TextBlock>(); break;
                case 114: HudRadiusSlider = Slide(HudRadius_Changed); break;
                case 115: HudGapLabel = El<TextBlock>(); break;
                case 116: HudGapSlider = Slide(HudGap_Changed); break;
                // The six position buttons share Pos_Click. Keeping each in a field lets code tell
                // them apart by reference.
                case 117: PosTl = Click<Button>(Pos_Click); break;
                case 118: PosTc = Click<Button>(Pos_Click); break;
                case 119: PosTr = Click<Button>(Pos_Click); break;
                case 120: PosBl = Click<Button>(Pos_Click); break;
                case 121: PosBc = Click<Button>(Pos_Click); break;
                case 122: PosBr = Click<Button>(Pos_Click); break;
                case 123: XhPanelTitle = El<TextBlock>(); break;
                case 124: PresetHost = El<StackPanel>(); break;
                case 125: XhOptPng = El<StackPanel>(); break;
                case 126: XhOptPaint = El<StackPanel>(); break;
                case 127: XhOptRound = El<StackPanel>(); break;
                case 128: XhOptFill = El<StackPanel>(); break;
                case 129: SizeLabel = El<TextBlock>(); break;
                case 130: OpacLabel = El<TextBlock>(); break;
                case 131: OpacSlider = Slide(Opac_Changed); break;
                case 132: XhCodeTitle = El<TextBlock>(); break;
                case 133: XhCodeHint = El<TextBlock>(); break;
                case 134: XhCodeBox = El<TextBox>(); break;
                case 135: XhCodeStatus = El<TextBlock>(); break;
                case 136: XhCodeCopyBtn = Click<Button>(XhCodeCopy_Click); break;
                case 137: XhCodeImportBtn = Click<Button>(XhCodeImport_Click); break;
                case 138: XhOptGap = El<StackPanel>(); break;
                case 139: XhOptThick = El<StackPanel>(); break;
                case 140: RotLabel = El<TextBlock>(); break;
                case 141: RotSlider = Slide(Rot_Changed); break;
                case 142: OffXLabel = El<TextBlock>(); break;
                case 143: OffYLabel = El<TextBlock>(); break;
                // The X and Y offset each have a slider and a NumberBox with separate handlers.
                // Keeping the pair in step is up to those handlers, because nothing here links
                // them.
                case 144: OffYSlider = Slide(OffY_Changed); break;
                case 145: OffYBox = Num(OffYBox_Changed); break;
                case 146: OffXSlider = Slide(OffX_Changed); break;
                case 147: OffXBox = Num(OffXBox_Changed); break;
                case 148: ThickLabel = El<TextBlock>(); break;
                case 149: ThickSlider = Slide(Thick_Changed); break;
                case 150: GapLabel = El<TextBlock>(); break;
                case 151: GapSlider = Slide(Gap_Changed); break;
                case 152: XhOptDot = El<StackPanel>(); break;
                case 153: DotSizeLabel = El<TextBlock>(); break;
                case 154: DotSizeSlider = Slide(DotSize_Changed); break;
                case 155: DotColorLabel = El<TextBlock>(); break;
                // Ids 156 to 159 attach Color_Click and throw away the returned button. The same
                // handler also serves ids 179 to 182 and 190 to 194, so the handler has no field
                // to compare against and must work from the sender alone.
                case 156:
                case 157:
                case 158:
                case 159:
                    Click<Button>(Color_Click);
                    break;
                // CustomColor_Click is shared by the dot, outline and fill custom buttons, which
                // are kept as DotCustomBtn, OutlineCustomBtn and FillCustomBtn.
                case 160: DotCustomBtn = Click<Button>(CustomColor_Click); break;
                case 161: DotLabel = El<TextBlock>(); break;
                case 162: DotSwitch = Toggle(Dot_Toggled); break;
                case 163: XhOptShadow = El<StackPanel>(); break;
                case 164:
                    // No helper exists for ComboBox, so SelectionChanged is subscribed inline
                    // after the cast.
                    ShadowPosBox = El<ComboBox>();
                    ShadowPosBox.SelectionChanged += ShadowPos_Changed;
                    break;
                case 165: ShadowDistLabel = El<TextBlock>(); break;
                case 166: ShadowDistSlider = Slide(ShadowDist_Changed); break;
                case 167: ShadowBlurLabel = El<TextBlock>(); break;
                case 168: ShadowBlurSlider = Slide(ShadowBlur_Changed); break;
                case 169: ShadowOpacLabel = El<TextBlock>(); break;
                case 170: ShadowOpacSlider = Slide(ShadowOpac_Changed); break;
                // ShadowSwitch sits after the shadow sliders, but each control has its own
                // handler, so the order of ids does not affect how they behave.
                case 171: ShadowSwitch = Toggle(Shadow_Toggled); break;
                case 172: XhOptOutline = El<StackPanel>(); break;
                case 173: OutlineLabel = El<TextBlock>(); break;
                case 174: OutlineColorLabel = El<TextBlock>(); break;
                case 175: OutlineThickLabel = El<TextBlock>(); break;
                case 176: OutlineThickSlider = Slide(OutlineThick_Changed); break;
                case 177: OutlineOpacLabel = El<TextBlock>(); break;
                case 178: OutlineOpacSlider = Slide(OutlineOpac_Changed); break;
                // These are the outline colour buttons. They are wired exactly like the dot colour
                // group, with no stored reference.
                case 179:
                case 180:
                case 181:
                case 182:
                    Click<Button>(Color_Click);
                    break;
                case 183: OutlineCustomBtn = Click<Button>(CustomColor_Click); break;
                // The three outline mode buttons share OutlineMode_Click and are stored so they
                // can be identified and styled individually.
                case 184: OutlineOff = Click<Button>(OutlineMode_Click); break;
                case 185: OutlineFull = Click<Button>(OutlineMode_Click); break;
                case 186: OutlineHalf = Click<Button>(OutlineMode_Click); break;
                // Size, like the offsets and both PNG scales, pairs a slider with a NumberBox,
                // each with its own handler.
                case 187: SizeSlider = Slide(Size_Changed); break;
                case 188: SizeBox = Num(SizeBox_Changed); break;
                case 189: FillLabel = El<TextBlock>(); break;
                // These are five fill colour buttons, one more than the dot and outline groups,
                // and again with no fields.
                case 190:
                case 191:
                case 192:
                case 193:
                case 194:
                    Click<Button>(Color_Click);
                    break;
                case 195: FillCustomBtn = Click<Button>(CustomColor_Click); break;
                case 196: RoundPctLabel = El<TextBlock>(); break;
                case 197: RoundPctSlider = Slide(RoundPct_Changed); break;
                case 198: RoundDotSwitch = Toggle(RoundDot_Toggled); break;
                case 199: RoundLinesSwitch = Toggle(RoundLines_Toggled); break;
                case 200: PaintResLabel = El<TextBlock>(); break;
                case 201: PaintHost = El<Border>(); break;
                // The 32 and 64 resolution buttons share PaintRes_Click.
                case 202: PaintRes32 = Click<Button>(PaintRes_Click); break;
                case 203: PaintRes64 = Click<Button>(PaintRes_Click); break;
                case 204: PngPickBtn = Click<Button>(Png_Click); break;
                case 205: PngPathText = El<TextBlock>(); break;
                case 206: PngScaleLabel = El<TextBlock>(); break;
                case 207: PngScaleYRow = El<StackPanel>(); break;
                case 208: PngScaleYLabel = El<TextBlock>(); break;
                case 209: PngScaleYSlider = Slide(PngScaleY_Changed); break;
                case 210: PngScaleYBox = Num(PngScaleYBox_Changed); break;
                case 211: PngScaleSlider = Slide(PngScale_Changed); break;
                case 212: PngScaleBox = Num(PngScaleBox_Changed); break;
                case 213: PngKeepSwitch = Toggle(PngKeep_Toggled); break;
                // The fifteen shape buttons, ids 214 to 228, all share Shape_Click. The nine shape
                // labels that follow are stored without events.
                case 214: ShapeCross = Click<Button>(Shape_Click); break;
                case 215: ShapePlus = Click<Button>(Shape_Click); break;
                case 216: ShapeDot = Click<Button>(Shape_Click); break;
                case 217: ShapeCircle = Click<Button>(Shape_Click); break;
                case 218: ShapeT = Click<Button>(Shape_Click); break;
                case 219: ShapeSquare = Click<Button>(Shape_Click); break;
                case 220: ShapeQuad = Click<Button>(Shape_Click); break;
                case 221: ShapeCustom = Click<Button>(Shape_Click); break;
                case 222: ShapePng = Click<Button>(Shape_Click); break;
                case 223: ShapeValo = Click<Button>(Shape_Click); break;
                case 224: ShapeRing = Click<Button>(Shape_Click); break;
                case 225: ShapeScope = Click<Button>(Shape_Click); break;
                case 226: ShapeBracket = Click<Button>(Shape_Click); break;
                case 227: ShapeChevron = Click<Button>(Shape_Click); break;
                case 228: ShapeTriangle = Click<Button>(Shape_Click); break;
                case 229: ShapePngLabel = El<TextBlock>(); break;
                case 230: ShapeCustomLabel = El<TextBlock>(); break;
                case 231: ShapeQuadLabel = El<TextBlock>(); break;
                case 232: ShapeSquareLabel = El<TextBlock>(); break;
                case 233: ShapeTLabel = El<TextBlock>(); break;
                case 234: ShapeCircleLabel = El<TextBlock>(); break;
                case 235: ShapeDotLabel = El<TextBlock>(); break;
                case 236: ShapePlusLabel = El<TextBlock>(); break;
                case 237: ShapeCrossLabel = El<TextBlock>(); break;
                case 238: XhEnableLabel = El<TextBlock>(); break;
                // XhSwitch is the only toggle in the crosshair section that has an enable label
                // next to it.
                case 239: XhSwitch = Toggle(Xh_Toggled); break;
                case 240: PresetNameBox = El<TextBox>(); break;
                // The preset save button and the section expander button are only wired to their
                // handlers. No field keeps them, so they cannot be reached by name from code.
                case 241: Click<Button>(PresetSave_Click); break;
                case 242: Click<Button>(FaceitToggle_Click); break;
                case 243: FaceitDetails = El<StackPanel>(); break;
                // FaceitChevron is a FontIcon stored next to FaceitDetails and wired to no event.
                case 244: FaceitChevron = El<FontIcon>(); break;
                case 245: SetPanelTitle = El<TextBlock>(); break;
                case 246: SetPanelHint = El<TextBlock>(); break;
                case 247: SetTabsBar = El<Border>(); break;
                case 248: SetTabGeneral = El<StackPanel>(); break;
                // SetTabKeys is a ContentControl, while the other tab hosts are StackPanels.
                case 249: SetTabKeys = El<ContentControl>(); break;
                case 250: SetTabGames = El<StackPanel>(); break;
                case 251: SetTabHud = El<StackPanel>(); break;
                // These row borders are only stored; they carry no handlers.
                case 252: LowSecRow = El<Border>(); break;
                case 253: AvgSecRow = El<Border>(); break;
                case 254: MsShowRow = El<Border>(); break;
                // Both low-FPS switches call ShowLow_Toggled, so that handler serves two switches
                // and can tell them apart by the sender.
                case 255: MsSecRow = El<Border>(); break;
                case 256: CostHint = El<TextBlock>(); break;
                // From here each HUD visibility switch has its own Toggled handler, and each label
                // or hint beside it is stored with no event.
                case 257: WatchGpuTempSwitch = Toggle(WatchGpuTemp_Toggled); break;
                case 258: WatchGpuTempHint = El<TextBlock>(); break;
                case 259: WatchVramSwitch = Toggle(WatchVram_Toggled); break;
                case 260: WatchClockSwitch = Toggle(WatchClock_Toggled); break;
                case 261: WatchCoreSwitch = Toggle(WatchCore_Toggled); break;
                case 262: ShowLimitSwitch = Toggle(ShowLimit_Toggled); break;
                case 263: LimitShowLabel = El<TextBlock>(); break;
                case 264: LimitShowHint = El<TextBlock>(); break;
                case 265: DiagGroupSwitch = Toggle(DiagGroup_Toggled); break;
                case 266: DiagGroupBtn = Click<Button>(DiagGroupBtn_Click); break;
                case 267: ShowChartSwitch = Toggle(ShowChart_Toggled); break;
                case 268: ChartShowLabel = El<TextBlock>(); break;
                case 269: ChartShowHint = El<TextBlock>(); break;
                case 270: SessionShowLabel = El<TextBlock>(); break;
                case 271: ShowSessionSwitch = Toggle(ShowSession_Toggled); break;
                case 272: OverlayGpuTempSwitch = Toggle(OverlayGpuTemp_Toggled); break;
                case 273: OverlayGpuTempTitle = El<TextBlock>(); break;
                case 274: OverlayGpuTempHint = El<TextBlock>(); break;
                case 275: ShowTempSwitch = Toggle(ShowTemp_Toggled); break;
                case 276: TempShowLabel = El<TextBlock>(); break;
                case 277: TempShowHint = El<TextBlock>(); break;
                case 278: ShowFrameGraphSwitch = Toggle(ShowFrameGraph_Toggled); break;
                case 279: ShowHzSwitch = Toggle(ShowHz_Toggled); break;
                case 280: ShowClocksSwitch = Toggle(ShowClocks_Toggled); break;
                case 281: GpuShowLabel = El<TextBlock>(); break;
                case 282: ShowGpuSwitch = Toggle(ShowGpu_Toggled); break;
                case 283: RamShowLabel = El<TextBlock>(); break;
                case 284: ShowRamSwitch = Toggle(ShowRam_Toggled); break;
                case 285: CpuShowLabel = El<TextBlock>(); break;
                case 286: ShowCpuSwitch = Toggle(ShowCpu_Toggled); break;
                case 287: MsWindowLabel = El<TextBlock>(); break;
                case 288: MsSecSlider = Slide(MsSec_Changed); break;
                case 289: ShowMsSwitch = Toggle(ShowMs_Toggled); break;
                case 290: MsShowLabel = El<TextBlock>(); break;
                case 291: MsShowHint = El<TextBlock>(); break;
                case 292: AvgWindowLabel = El<TextBlock>(); break;
                case 293: AvgSecSlider = Slide(AvgSec_Changed); break;
                case 294: ShowAvgSwitch = Toggle(ShowAvg_Toggled); break;
                case 295: AvgShowLabel = El<TextBlock>(); break;
                case 296: AvgCostHint = El<TextBlock>(); break;
                case 297: LowWindowLabel = El<TextBlock>(); break;
                case 298: LowSecLabel = El<TextBlock>(); break;
                case 299: LowSecSlider = Slide(LowSec_Changed); break;
                case 300: ShowLow01Switch = Toggle(ShowLow_Toggled); break;
                case 301: ShowLowSwitch = Toggle(ShowLow_Toggled); break;
                case 302: FpsShowLabel = El<TextBlock>(); break;
                case 303: ShowFpsSwitch = Toggle(ShowFps_Toggled); break;
                // Ids 304 and 305 both attach HudAll_Click and keep no reference to either button.
                case 304:
                case 305:
                    Click<Button>(HudAll_Click);
                    break;
                case 306: AutoFpsSwitch = Toggle(AutoFps_Toggled); break;
                case 307: AutoFpsLabel = El<TextBlock>(); break;
                case 308: AutoFpsHint = El<TextBlock>(); break;
                case 309: FpsMeasureLabel = El<TextBlock>(); break;
                case 310: MeasureSwitch = Toggle(Measure_Toggled); break;
                case 311: AlwaysOnLabel = El<TextBlock>(); break;
                case 312: AlwaysOnSwitch = Toggle(AlwaysOn_Toggled); break;
                case 313: BaseHintsSwitch = Toggle(BaseHints_Toggled); break;
                case 314: KeyHintsSwitch = Toggle(KeyHints_Toggled); break;
                case 315: DockCenterSwitch = Toggle(DockCenter_Toggled); break;
                case 316: WindowBlurSwitch = Toggle(WindowBlur_Toggled); break;
                case 317: MenuFocusSwitch = Toggle(MenuFocus_Toggled); break;
                case 318: MenuFocusLabel = El<TextBlock>(); break;
                case 319: MenuFocusHint = El<TextBlock>(); break;
                // The four tab radio buttons subscribe Click rather than Checked and share
                // SetTab_Click. Each is stored, so the handler can match the sender to a tab.
                case 320: SetTabGeneralBtn = Click<RadioButton>(SetTab_Click); break;
                case 321: SetTabLookBtn = Click<RadioButton>(SetTab_Click); break;
                case 322: SetTabGamesBtn = Click<RadioButton>(SetTab_Click); break;
                case 323: SetTabKeysBtn = Click<RadioButton>(SetTab_Click); break;
                // OcCard is cast to a view type from the project's Views namespace.
                case 324: OcCard = El<lanneren.Views.OverlayOcCard>(); break;
                case 325: LiveMetaText = El<TextBlock>(); break;
                case 326: GameOffBox = El<Border>(); break;
                case 327: FpsPanelTitle = El<TextBlock>(); break;
                case 328: FpsPanelHint = El<TextBlock>(); break;
                case 329: KeysHost = El<StackPanel>(); break;
                case 330: GameOffHint = El<TextBlock>(); break;
                case 331: GameOffHost = El<lanneren.Core.Compat.WrapPanel>(); break;
                // ExcludeGameBtn is the only button in the game and quick-launch area with a
                // handler. The hosts around it are only stored.
                case 332: ExcludeGameBtn = Click<Button>(ExcludeGame_Click); break;
                case 333: QuickHost = El<lanneren.Core.Compat.WrapPanel>(); break;
                // The live readouts are only stored as TextBlocks. Their text is set elsewhere.
                case 334: LiveGpuText = El<TextBlock>(); break;
                case 335: LiveGpuTemp = El<TextBlock>(); break;
                case 336: LiveCpuText = El<TextBlock>(); break;
                case 337: LiveCpuTemp = El<TextBlock>(); break;
                case 338: LiveLowText = El<TextBlock>(); break;
                case 339: LiveFpsText = El<TextBlock>(); break;
                // The copy and dismiss buttons of the focus tip have separate handlers.
                case 340: Cs2FocusCopyBtn = Click<Button>(Cs2TipCopy_Click); break;
                case 341: Cs2FocusTipBtn = Click<Button>(Cs2TipDismiss_Click); break;
                case 342: Cs2FocusTipTitle = El<TextBlock>(); break;
                case 343: Cs2FocusTipBody = El<TextBlock>(); break;
                // BackBtn is the last element with a handler.
                case 344: BackBtn = Click<Button>(Back_Click); break;
                case 345: PaneTitle = El<TextBlock>(); break;
                case 346: DragHint = El<TextBlock>(); break;
            }
            // This runs on every call, whatever the id, so the flag is already true after the
            // first element has been connected.
            _contentLoaded = true;
        }
    }
}
