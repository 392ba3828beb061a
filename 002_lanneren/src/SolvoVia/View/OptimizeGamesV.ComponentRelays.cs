/*
 * Static one-line helpers for the OptimizeGamesV user control. Each one wraps a single operation:
 * creating the optimizeGames engine, reading a named child control, subscribing an event handler,
 * loading the XAML component, reading a game id, checking for icon or banner files on disk, or
 * reading the icon-download counters. Other parts of the partial class can then run that step as a
 * method call that takes the view as an explicit argument. Each Relay method forwards to one
 * parameterless static method of the class. The counter helpers hand out references to two int
 * fields and read them with Volatile.Read, and no helper keeps any state of its own.
 */
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using lanneren.Models;
using System;
using System.Net.NetworkInformation;
using System.Security.Policy;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace lanneren.SolvoVia.View
{
    /// <summary>
    /// optimizeGamesV.xaml の相互作用ロジック
    /// </summary>
    public partial class OptimizeGamesV : UserControl, IDisposable, Core.ITabUiCancellable, Core.ITrayRestorable
    {
        /// <summary>
        /// Builds a new engine on every call, so two calls give two independent engines; a caller
        /// that needs engine state to persist between operations must hold on to the returned
        /// instance.
        /// </summary>
        private static Engine.optimizeGames CreateOptimizeGamesEngine() => new Engine.optimizeGames();
        /// <summary>
        /// Hands name to engine.CheckPriority and returns that string unchanged. A null engine
        /// throws NullReferenceException here, before CheckPriority is reached.
        /// </summary>
        private static string CheckGamePriority(Engine.optimizeGames engine, string name) => engine.CheckPriority(name);
        /// <summary>
        /// Exposes the view's _contentLoaded flag to static callers. The flag is only read here,
        /// never set, so whatever sets it lives in the partial class.
        /// </summary>
        private static bool IsContentLoaded(OptimizeGamesV view) => view._contentLoaded;
        /// <summary>
        /// Constructs the Uri directly, so a string that does not fit kind throws
        /// UriFormatException; for example, a bare relative path combined with UriKind.Absolute
        /// fails.
        /// </summary>
        private static Uri CreateUri(string uriString, UriKind kind) => new Uri(uriString, kind);
        /// <summary>
        /// Application.LoadComponent parses the XAML resource found at locator into the given
        /// component object. The locator must be relative (for instance one built by CreateUri with
        /// UriKind.Relative), because an absolute Uri is rejected with an ArgumentException.
        /// </summary>
        private static void LoadViewComponent(object component, Uri locator) => Application.LoadComponent(component, locator);
        /// <summary>
        /// Delegate.CreateDelegate binds an instance method of target, looked up by its name, to
        /// delegateType. It throws ArgumentException when no method with that name and a compatible
        /// signature exists, so a renamed handler breaks binding at run time rather than at compile
        /// time.
        /// </summary>
        private static Delegate CreateNamedDelegate(Type delegateType, object target, string method) => Delegate.CreateDelegate(delegateType, target, method);
        /// <summary>
        /// The Get*Button, Get*List, Get*ComboBox and similar getters return the view's named
        /// element fields as they currently stand. They do no null check, so a caller running
        /// before those fields are assigned receives null and fails at its next member access.
        /// </summary>
        private static DockPanel GetDockMainPanel(OptimizeGamesV view) => view.Dock_main_panel;
        /// <summary>
        /// Uses +=, which adds the handler rather than replacing any earlier one; subscribing the
        /// same handler twice makes it run twice on every Loaded event.
        /// </summary>
        private static void AddLoadedHandler(FrameworkElement element, RoutedEventHandler handler) => element.Loaded += handler;
        private static Button GetBuyButton(OptimizeGamesV view) => view.btnBuy;
        /// <summary>
        /// Like the Loaded helper, this appends to the Click invocation list, so repeated
        /// subscription repeats the handler on each click.
        /// </summary>
        private static void AddClickHandler(ButtonBase button, RoutedEventHandler handler) => button.Click += handler;
        private static Button GetTestProButton(OptimizeGamesV view) => view.test_pro;
        /// <summary>
        /// Same body as AddLoadedHandler; using both with one handler on one element subscribes it
        /// twice.
        /// </summary>
        private static void AddLoadedHandlerSecondary(FrameworkElement element, RoutedEventHandler handler) => element.Loaded += handler;
        private static Button GetTrialSuggestionButton(OptimizeGamesV view) => view.ShowSuggestionList_trial;
        private static Button GetSuggestionButton(OptimizeGamesV view) => view.ShowSuggestionList;
        private static ListBox GetLastDoneList(OptimizeGamesV view) => view.LastDoneList;
        /// <summary>
        /// PreviewMouseWheel is a tunnelling event. A handler attached to a list therefore runs
        /// before the list's inner ScrollViewer receives the wheel input, and can mark the event
        /// handled so that the inner scroll does not happen. The four ListBox getters around this
        /// line supply the elements it is applied to.
        /// </summary>
        private static void AddPreviewMouseWheelHandler(UIElement element, MouseWheelEventHandler handler) => element.PreviewMouseWheel += handler;
        private static ListBox GetNewlyAddedGamesList(OptimizeGamesV view) => view.NewlyAddedGamesList;
        private static ListBox GetFoundOnPcList(OptimizeGamesV view) => view.FoundOnPCList;
        private static ListBox GetLastUpdatedConfigsList(OptimizeGamesV view) => view.LastUpdatedConfigsList;
        private static Button GetCustomFolderRemoveButton(OptimizeGamesV view) => view.CustomFolderRemove;
        private static Button GetCustomFolderSetButton(OptimizeGamesV view) => view.CustomFolderSet;
        private static Button GetOpenFolderButton(OptimizeGamesV view) => view.OpenFolder;
        private static Button GetMainOptimizeButton(OptimizeGamesV view) => view.MainOptimizeButton;
        private static Button GetMainStartButton(OptimizeGamesV view) => view.MainStartButton;
        private static Button GetRemoveConfigFilesButton(OptimizeGamesV view) => view.RemoveConfigFiles;
        private static Button GetBackupFolderNewButton(OptimizeGamesV view) => view.BackupFolder_new;
        private static Button GetBackupConfigNewButton(OptimizeGamesV view) => view.BackupConfig_new;
        private static ComboBox GetChoosePriorityComboBox(OptimizeGamesV view) => view.ChoosePriority;
        /// <summary>
        /// Takes a Selector, so it serves both ComboBox getters; SelectionChanged also fires when
        /// the selection is changed from code, not only when the user picks an item.
        /// </summary>
        private static void AddSelectionChangedHandler(Selector selector, SelectionChangedEventHandler handler) => selector.SelectionChanged += handler;
        private static ComboBox GetStartMonitorComboBox(OptimizeGamesV view) => view.Choose_start_monitor;
        private static Button GetChooseMonitorButton(OptimizeGamesV view) => view.chooseMonitor;
        private static ToggleButton GetSteamVrCloseToggle(OptimizeGamesV view) => view.SteamVR_close;
        /// <summary>
        /// ToggleButton derives from ButtonBase, so the ordinary Click event applies. WPF toggles
        /// IsChecked before raising Click, so a handler reads the new state.
        /// </summary>
        private static void AddToggleClickHandler(ButtonBase button, RoutedEventHandler handler) => button.Click += handler;
        private static Button GetSetSteamPathButton(OptimizeGamesV view) => view.SetPath_steam;
        private static Button GetResetSteamPathButton(OptimizeGamesV view) => view.ResetPath_steam;
        private static Button GetSetPathButton(OptimizeGamesV view) => view.SetPath;
        private static Button GetResetPathButton(OptimizeGamesV view) => view.ResetPath;
        private static Button GetLoadConfigButton(OptimizeGamesV view) => view.LoadConfig;
        private static Button GetBackupConfigButton(OptimizeGamesV view) => view.BackupConfig;
        private static Button GetLoadConfigV2Button(OptimizeGamesV view) => view.LoadConfigV2;
        private static Button GetBackupFolderButton(OptimizeGamesV view) => view.BackupFolder;
        private static ComboBox GetNpiVersionComboBox(OptimizeGamesV view) => view.ChooseNPIversion;
        private static TextBox GetMinecraftVersionSearchBox(OptimizeGamesV view) => view.MinecraftVersionSearch;
        /// <summary>
        /// TextChanged fires on every edit, keystroke by keystroke, and also when Text is assigned
        /// from code, so a handler that rewrites the text re-enters itself.
        /// </summary>
        private static void AddTextChangedHandler(TextBoxBase textBox, TextChangedEventHandler handler) => textBox.TextChanged += handler;
        private static Button GetOptimizeClickButton(OptimizeGamesV view) => view.OptimizeBtnClick;
        private static TextBox GetCs2ConfigFileDataBox(OptimizeGamesV view) => view.CS2_config_file_data;
        private static Button GetBackupModFolderButton(OptimizeGamesV view) => view.BackupModFolder;
        private static ComboBox GetCitizenComboBox(OptimizeGamesV view) => view.Choose_Citizen;
        private static Button GetInstallCitizenSingleButton(OptimizeGamesV view) => view.InstallCitizenSingle;
        /// <summary>
        /// A third Click subscriber with the same body as the other two; all three append and none
        /// removes an existing handler.
        /// </summary>
        private static void AddInstallClickHandler(ButtonBase button, RoutedEventHandler handler) => button.Click += handler;
        /// <summary>
        /// Each RelayNNN method forwards to exactly one parameterless static method and returns
        /// nothing. Any exception thrown by the target propagates unchanged to whoever called the
        /// relay.
        /// </summary>
        private static void Relay001() => WorldAuthorityGetSetMethod();
        private static void Relay002() => SubOvfStoreOperationInstallDeployment();
        private static void Relay003() => SubcategoryMembershipCategoryMembershipDatagetpermissionSetID();
        private static void Relay004() => MayCorruptAppDomainIManifestInformation();
        private static void Relay005() => MyMusicMemoryFailPoint();
        private static void Relay006() => GetSerialNumberBigMul();
        private static void Relay007() => StrongNameSignatureVerificationFromImageOpenExisting();
        private static void Relay008() => ToIntLoadContext();
        private static void Relay009() => setSecurityInfrastructureCausalityTracer();
        private static void Relay010() => AtanAddFullTrustAssembly();
        private static void Relay011() => GetConstructorgetAssemblyQualifiedName();
        private static void Relay012() => ObjectNullMultipleTXNN();
        private static void Relay013() => GetChildrenPositionForElementDeny();
        private static void Relay014() => BackgroundColorPlatform();
        private static void Relay015() => HexNumberwrittenSoFar();
        private static void Relay016() => TargetFullSystemTime();
        private static void Relay017() => setMonthNamesEtwSession();
        private static void Relay018() => getEventWaitHandleRightsmhandle();
        private static void Relay019() => VARFLAGFIMMEDIATEBINDRegisterInteropXmlType();
        private static void Relay020() => GetGuidAllGroups();
        private static void Relay021() => ReorderArgumentArrayContextProperty();
        private static void Relay022() => getExtensionListDirectory();
        private static void Relay023() => ReuseSlotSerializedArg();
        private static void Relay024() => StaticArrayInitTypeSizeManifestHash();
        private static void Relay025() => NestedStringsReadWriteParameters();
        private static void Relay026() => HReadUInt();
        private static void Relay027() => SetHandleAsInvalidRequireFull();
        private static void Relay028() => MutexIndexVolatileBool();
        private static void Relay029() => getSpecialKeySizeArray();
        private static void Relay030() => ImplTransparent();
        private static void Relay031() => SchedulerPairCriticalHandleMinusOneIsInvalid();
        private static void Relay032() => SoapNegativeIntegergetEvidenceType();
        private static void Relay033() => getUserBinaryMethodReturnMessage();
        private static void Relay034() => MutexCleanupInfoResourceTypeIdIntSize();
        private static void Relay035() => SynchronizedListTKINDDISPATCH();
        private static void Relay036() => SurrogateEncoderLoopTimer();
        private static void Relay037() => StandardDateThreadPoolTaskScheduler();
        private static void Relay038() => ReceiveTNNt();
        private static void Relay039() => getXmlNamespacePreserveEventListnerObjectIdentity();
        private static void Relay040() => promiseMyReaderWriterLock();
        private static void Relay041() => AppendLineWindowsCodePage();
        private static void Relay042() => UnmanagedMarshalSoapNonNegativeInteger();
        private static void Relay043() => ResourceManagerLookingForResourceSetAccessAllowed();
        private static void Relay044() => getdefaultPermissionSetIDIOUtil();
        private static void Relay045() => getPositionKey();
        private static void Relay046() => DefineSafeArrayIsLogging();
        private static void Relay047() => DeploymentMetadataEntryCancellationCallbackInfo();
        private static void Relay048() => getIgnorePortablePDBsInStackTracesGetStubData();
        private static void Relay049() => getHostFileUnmanagedFunctionPointerAttribute();
        /// <summary>
        /// Like the relays before it, this one passes no arguments and reads no view state;
        /// whatever work happens belongs entirely to the target method.
        /// </summary>
        private static void Relay050() => LengthOptimizeDefaultCase();
        private static void Relay051() => getIsStringscheduler();
        private static void Relay052() => FUNCFLAGFIMMEDIATEBINDIChannelInfo();
        private static void Relay053() => ServerWellKnownEntryArraySubType();
        private static void Relay054() => StoreListValidFailure();
        private static void Relay055() => IsNullOrWhiteSpaceObjectAceType();
        private static void Relay056() => getSHANAME();
        private static void Relay057() => getAddMethodDefineMethod();
        private static void Relay058() => EmitCalliGeoId();
        private static void Relay059() => OrderActivateInstance();
        private static void Relay060() => getAsBstrRuntimeConstructorInfo();
        private static void Relay061() => GetUserStoreForApplicationGetLifetimeService();
        private static void Relay062() => ReadSubTreegetLastWriteTime();
        private static void Relay063() => setInheritedObjectAceTypeAttributeCount();
        private static void Relay064() => AssemblyReferenceDependentAssemblyCodebaseopInequality();
        private static void Relay065() => getFlowControlFrameworkEventSource();
        private static void Relay066() => ToLongTimeStringVARFLAGFBINDABLE();
        private static void Relay067() => CategoryMembershipDataXmlCreateMessageSink();
        private static void Relay068() => CustomRemotingException();
        private static void Relay069() => DenySetInstanceAppContextSwitches();
        private static void Relay070() => BackgroundXmlToFieldTypeMap();
        private static void Relay071() => PerMilleSymbolMD();
        private static void Relay072() => UCOMIConnectionPointContainerDebuggerVisualizerAttribute();
        private static void Relay073() => RequireSecObjectDriveType();
        private static void Relay074() => PinnedCookiePath();
        private static void Relay075() => MayLeakOnAbortToOACurrency();
        private static void Relay076() => TraceOperationBeginGuidParseThrowStyle();
        private static void Relay077() => RequireWaitNotificationAllowReversePInvokeCallsAttribute();
        private static void Relay078() => TypesgetLatencyMode();
        private static void Relay079() => GetStreamArgArrayPlusOffTooSmall();
        private static void Relay080() => IsSupportedgetIsIn();
        private static void Relay081() => YearNumberTokenProxyAttribute();
        private static void Relay082() => EventRegistrationTokenListAdjustDefault();
        private static void Relay083() => RecordDelayedFixupCallConvWinapi();
        /// <summary>
        /// The last relay in the series; the relays do not depend on one another, so their
        /// numbering imposes no order of calls.
        /// </summary>
        private static void Relay084() => ResourceTableMappingEntryFieldIdE();
        private static void Relay085() => MutexCleanupInfogetOwnerThreadID();
        private static void Relay086() => SafeHandleasyncResult();
        private static void Relay087() => IsVisibleCapsLock();
        private static void Relay088() => RevokeObjectParamWindowsDeviceGroup();
        private static void Relay089() => SafeHeapHandleFileAssociationDefaultIcon();
        private static void Relay090() => SafeLsaReturnBufferHandleIntrospectionExtensions();
        private static void Relay091() => AllGroupsSleep();
        private static void Relay092() => getPermissionSetSectionLimitCount();
        private static void Relay093() => InlineMethodGetEnumValues();
        private static void Relay094() => TraceLevelByteCapacity();
        private static void Relay095() => PtrToStringAnsiOpenStandardInput();
        private static void Relay096() => OldValueTimeSpanStyles();
        private static void Relay097() => PermissionTokenFactoryTimeZoneNotFoundException();
        private static void Relay098() => MetadataEnumResultFromString();
        private static void Relay099() => CreateMessageSinkBrowserForward();
        private static void Relay100() => TypeHandlegetIsVerified();
        private static void Relay101() => setShadowCopyDirectoriesgetIsFullTypeNameSetExplicit();
        private static void Relay102() => AsingetGlobalResourceContextBestFitCultureInfo();
        private static void Relay103() => ConditionStringlpstrSchema();
        private static void Relay104() => ModulesEvidence();
        private static void Relay105() => RegistryViewlocalFinally();
        private static void Relay106() => PushrefCalendarType();
        private static void Relay107() => setSkipVerificationInFullTrustFixedSize();
        private static void Relay108() => IConnectionPointgetIsAlive();
        private static void Relay109() => EventDataAttributeGetNamedPermissionSet();
        private static void Relay110() => StandardTaskContinuationGetIndexedProperty();
        private static void Relay111() => AssemblyCopyrightAttributeRSAPKCSKeyExchangeDeformatter();
        private static void Relay112() => InterfaceMappingXDistinguishedName();
        private static void Relay113() => AdminToolsCompletion();
        private static void Relay114() => StoreBoundedbuffer();
        private static void Relay115() => IsGenericParAvailableFreeSpace();
        private static void Relay116() => StoreOperationStageComponentOperation();
        private static void Relay117() => setCurrencyPositivePatternResourceManagerLookingForResourceSet();
        private static void Relay118() => getPercentGroupSizessetCultureInfo();
        private static void Relay119() => cAlternateFileNameeFixedBufferUnicodeDataHeader();
        private static void Relay120() => FindTypesByteLength();
        private static void Relay121() => InsufficientExecutionStackExceptionClientWellKnownEntry();
        private static void Relay122() => AssemblyReferenceDependentAssemblyVersionAdded();
        private static void Relay123() => ConstructorNamegetPrincipal();
        private static void Relay124() => GenderTrySetApartmentState();
        private static void Relay125() => HexIntPtrTypegetBootstrapContext();
        private static void Relay126() => ILogicalThreadAffinativegetIsAsync();
        private static void Relay127() => FixupHolderIsSurrogatePair();
        private static void Relay128() => ResourceConsumptionAttributepvReserved();
        private static void Relay129() => SidMemberListType();
        private static void Relay130() => TryGetTargetSealed();
        private static void Relay131() => fullPathMobilePhone();
        private static void Relay132() => getAutoFlushPartialTrustVisibilityLevel();
        private static void Relay133() => getCertificategetControlDomainPolicy();
        private static void Relay134() => LunarCalendargetAssemblyQualifiedName();
        private static void Relay135() => FullTrustZoneInternetImportedFromTypeLibAttribute();
        private static void Relay136() => FixedBufferAttributeSymDocumentType();
        private static void Relay137() => getOrdinalParseCombiningCharacters();
        private static void Relay138() => ParallelLoopBeginGetChannelData();
        private static void Relay139() => FileMuiMappingModeKR();
        private static void Relay140() => AttributeUsageAttributesetGroup();
        private static void Relay141() => ServerIdentityVolumeLabel();
        private static void Relay142() => GetBufferCreatorOwnerServerSid();
        private static void Relay143() => getArgumentTypeCmsUtils();
        private static void Relay144() => TaskStatusGetAccessRules();
        private static void Relay145() => CertFilegetSynchronizationContext();
        private static void Relay146() => HResultsNumberNegativePattern();
        private static void Relay147() => PacketsetFailedAssemblyInfo();
        private static void Relay148() => IsLowerClaimsPrincipal();
        private static void Relay149() => CleanUpManagedDataStrict();
        private static void Relay150() => SleepMngdHiddenLengthArrayMarshaler();
        private static void Relay151() => JAPANPopDirectionIsolate();
        private static void Relay152() => LdelemRefBeginCriticalRegion();
        private static void Relay153() => ShortInlineBrTargetGetFieldTypeAndNameFromXmlElement();
        private static void Relay154() => NumberGroupSeparatorLazyThreadSafetyMode();
        private static void Relay155() => AllocateBufferCreatingNewBufferssetParamNames();
        private static void Relay156() => GetLibAttrDictionaryValueEnumerator();
        private static void Relay157() => CheckSumAlgorithmIdgetCodePage();
        private static void Relay158() => SerializationInfogetSharedState();
        private static void Relay159() => SoapIntegerEagerlyGenerateRandomAsymmKeys();
        private static void Relay160() => InsufficientMemoryExceptionTraceOperation();
        private static void Relay161() => GetCustomAttributesDataThreeLetterISORegionName();
        private static void Relay162() => GetLifetimeServiceCallerFilePathAttribute();
        private static void Relay163() => MCMWrapperDictionaryAddBinary();
        private static void Relay164() => GetLocalValueRemoveOnLogSwitchLevel();
        /// <summary>
        /// Passes the three channel bytes, each 0–255, through in red, green, blue order; swapping
        /// arguments here would silently change the colour rather than fail.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrushFromRgb(byte red, byte green, byte blue) => CreateFrozenBrush(red, green, blue);
        /// <summary>
        /// Calls the view's instance click handlers with sender and e untouched. This lets a static
        /// caller trigger them as if the button had raised the event.
        /// </summary>
        private static void InvokeUpgradeLicenseClick(OptimizeGamesV view, object sender, RoutedEventArgs e) => view.upgradeLicensce_click(sender, e);
        private static void InvokeTestProClick(OptimizeGamesV view, object sender, RoutedEventArgs e) => view.test_pro_click(sender, e);
        /// <summary>
        /// The GetGameDataId*, GetFoundGameId and IsIconMissing* helpers are pairwise identical in
        /// body. A null game throws NullReferenceException at the Id read.
        /// </summary>
        private static string GetGameDataId(GameData game) => game.Id;
        /// <summary>
        /// Every IsIconMissing variant calls IsGameListIconMissingOnDisk with the id as given, so
        /// for one id and one file state they all return the same answer.
        /// </summary>
        private static bool IsIconMissing(OptimizeGamesV view, string id) => view.IsGameListIconMissingOnDisk(id);
        private static bool IsIconMissing2(OptimizeGamesV view, string id) => view.IsGameListIconMissingOnDisk(id);
        private static string GetGameDataId2(GameData game) => game.Id;
        private static bool IsIconMissing3(OptimizeGamesV view, string id) => view.IsGameListIconMissingOnDisk(id);
        private static bool IsIconMissing4(OptimizeGamesV view, string id) => view.IsGameListIconMissingOnDisk(id);
        private static string GetGameDataId3(GameData game) => game.Id;
        private static bool IsIconMissing5(OptimizeGamesV view, string id) => view.IsGameListIconMissingOnDisk(id);
        private static bool IsIconMissing6(OptimizeGamesV view, string id) => view.IsGameListIconMissingOnDisk(id);
        /// <summary>
        /// Task.Run queues work on the thread pool and returns at once. The task finishes with the
        /// string work returns, or in a faulted state carrying whatever exception work threw.
        /// </summary>
        private static Task<string> RunStringTask(Func<string> work) => Task.Run<string>(work);
        private static string GetGameDataId4(GameData game) => game.Id;
        private static bool IsIconMissing7(OptimizeGamesV view, string id) => view.IsGameListIconMissingOnDisk(id);
        private static bool IsIconMissing8(OptimizeGamesV view, string id) => view.IsGameListIconMissingOnDisk(id);
        private static string GetFoundGameId(GameFoundData game) => game.Id;
        /// <summary>
        /// Passes id and wide straight through to IsGameBannerMissingOnDisk; the two banner
        /// variants are interchangeable.
        /// </summary>
        private static bool IsBannerMissing(OptimizeGamesV view, string id, bool wide) => view.IsGameBannerMissingOnDisk(id, wide);
        private static bool IsBannerMissing2(OptimizeGamesV view, string id, bool wide) => view.IsGameBannerMissingOnDisk(id, wide);
        /// <summary>
        /// The four GetIconDownloadProgressPanel* getters all return the same
        /// IconDownloadProgressPanel field.
        /// </summary>
        private static StackPanel GetIconDownloadProgressPanel(OptimizeGamesV view) => view.IconDownloadProgressPanel;
        /// <summary>
        /// Setting Visibility on a WPF element from a thread other than its owning dispatcher
        /// throws InvalidOperationException. Collapsed removes the panel from layout, whereas
        /// Hidden keeps its space reserved.
        /// </summary>
        private static void SetElementVisibility(UIElement element, Visibility visibility) => element.Visibility = visibility;
        /// <summary>
        /// Returns a reference to the view's _iconDownloadUiDone field itself, so the caller can
        /// both read and write it in place. The handle and args parameters are ignored. view must
        /// be an OptimizeGamesV, otherwise the cast throws InvalidCastException.
        /// </summary>
        private static ref int GetIconDownloadDoneRef(object view, IntPtr handle, object[] args)
        {
            return ref ((OptimizeGamesV)view)._iconDownloadUiDone;
        }
        /// <summary>
        /// Volatile.Read stops this read from being reordered or served from a stale cached value,
        /// which matters if another thread is incrementing the counter while the UI reads it.
        /// </summary>
        private static int ReadCounter(ref int counter) => Volatile.Read(ref counter);
        /// <summary>
        /// Same pattern as the done-counter accessor, but it targets _iconDownloadUiTotal; the
        /// IntPtr and object[] arguments play no part.
        /// </summary>
        private static ref int GetIconDownloadTotalRef(object view, IntPtr handle, object[] args)
        {
            return ref ((OptimizeGamesV)view)._iconDownloadUiTotal;
        }
        private static int ReadCounter2(ref int counter) => Volatile.Read(ref counter);
        /// <summary>
        /// Passes the counts through unchanged; for example, done 3 and total 10 reach
        /// UpdateIconDownloadProgressUi as 3 and 10. Reading both through the ReadCounter helpers
        /// first gives the freshest values available.
        /// </summary>
        private static void UpdateIconProgress(OptimizeGamesV view, int done, int total) => view.UpdateIconDownloadProgressUi(done, total);
        private static StackPanel GetIconDownloadProgressPanel2(OptimizeGamesV view) => view.IconDownloadProgressPanel;
        /// <summary>
        /// Extends the same accessor shape with an int[] indices parameter, which is likewise
        /// ignored; only the view argument decides which field is returned.
        /// </summary>
        private static ref int GetIconDownloadTotalRef2(object view, IntPtr handle, object[] args, int[] indices)
        {
            return ref ((OptimizeGamesV)view)._iconDownloadUiTotal;
        }
        /// <summary>
        /// Identical to ReadCounter and ReadCounter2; each takes a ref int rather than an int, so
        /// the volatile read happens on the live field.
        /// </summary>
        private static int ReadCounter3(ref int counter) => Volatile.Read(ref counter);
        /// <summary>
        /// Like the other done-counter accessors, it returns the same _iconDownloadUiDone field, so
        /// writes through any of them are visible through all of them.
        /// </summary>
        private static ref int GetIconDownloadDoneRef2(object view, IntPtr handle, object[] args, int[] indices)
        {
            return ref ((OptimizeGamesV)view)._iconDownloadUiDone;
        }
        /// <summary>
        /// Same effect as SetElementVisibility, with the same rule that the call must come from the
        /// element's own UI thread.
        /// </summary>
        private static void SetElementVisibility2(UIElement element, Visibility visibility) => element.Visibility = visibility;
        /// <summary>
        /// Same forwarding as UpdateIconProgress; done and total are not checked against each
        /// other, so done greater than total is passed on as given.
        /// </summary>
        private static void UpdateIconProgress2(OptimizeGamesV view, int done, int total) => view.UpdateIconDownloadProgressUi(done, total);
        private static StackPanel GetIconDownloadProgressPanel3(OptimizeGamesV view) => view.IconDownloadProgressPanel;
        private static void SetElementVisibility3(UIElement element, Visibility visibility) => element.Visibility = visibility;
        private static StackPanel GetIconDownloadProgressPanel4(OptimizeGamesV view) => view.IconDownloadProgressPanel;
        private static void SetElementVisibility4(UIElement element, Visibility visibility) => element.Visibility = visibility;
        /// <summary>
        /// A third accessor for _iconDownloadUiDone with the three-argument shape; it differs from
        /// GetIconDownloadDoneRef only in name.
        /// </summary>
        private static ref int GetIconDownloadDoneRef3(object view, IntPtr handle, object[] args)
        {
            return ref ((OptimizeGamesV)view)._iconDownloadUiDone;
        }
        /// <summary>
        /// Another plain Volatile.Read wrapper; the counter must be a field or other storage
        /// location, since a ref to a temporary copy would read the copy.
        /// </summary>
        private static int ReadCounter4(ref int counter) => Volatile.Read(ref counter);
        /// <summary>
        /// A third accessor for _iconDownloadUiTotal, and like the others it disregards handle and
        /// args.
        /// </summary>
        private static ref int GetIconDownloadTotalRef3(object view, IntPtr handle, object[] args)
        {
            return ref ((OptimizeGamesV)view)._iconDownloadUiTotal;
        }
        /// <summary>
        /// Pairs with GetIconDownloadTotalRef3. The two reads of done and total happen separately,
        /// so a background update can occur between them.
        /// </summary>
        private static int ReadCounter5(ref int counter) => Volatile.Read(ref counter);
        /// <summary>
        /// The last UpdateIconDownloadProgressUi forwarder; all three are interchangeable and none
        /// does anything beyond the call.
        /// </summary>
        private static void UpdateIconProgress3(OptimizeGamesV view, int done, int total) => view.UpdateIconDownloadProgressUi(done, total);
    }
}
