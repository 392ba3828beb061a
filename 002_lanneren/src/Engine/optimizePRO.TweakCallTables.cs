/*
 * Builds tables of raw function-pointer addresses, one per tweak area (privacy, user interface,
 * mouse, keyboard, Explorer, HAGS, USB suspend, VBS, Windows Update, app removal, commands), plus
 * a shared helper table and a table for applying saved Explorer settings. Each Init method
 * allocates a fixed-length static nint array and fills each slot with the address of a small
 * static wrapper that forwards to a tweak class, compares or joins strings, reads an exception
 * message, touches the registry or performs one step of awaiting a task. Because nint drops the
 * signature, each slot must be invoked through the same function-pointer type used when it was
 * stored. An Init method must run before its slots are read.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace lanneren.Engine
{
    public partial class optimizePRO
    {
        /// <summary>
        /// Allocates a new 13-slot array and stores the address of each listed method. Each address
        /// is first cast to an exact function-pointer type, so the compiler picks the matching
        /// method and checks its signature before the type is lost in nint. Calling this again
        /// replaces the whole array, so any copy of the old array still holds the old addresses.
        /// </summary>
        private static unsafe void InitSharedHelperTable()
        {
            // The length must stay one more than the highest index written below (12 + 1 = 13).
            // Adding an entry without growing this count throws IndexOutOfRangeException.
            ResourceSetTypeMetadataException = new nint[13];
            // A static function pointer has no receiver, so the optimizePRO instance is passed as
            // an explicit first argument.
            ResourceSetTypeMetadataException[0] = (nint)(delegate*<optimizePRO, string>)(&PaddingXmlNamespace);
            ResourceSetTypeMetadataException[1] = (nint)(delegate*<string, string, string, string>)(&BlockgetIsSealed);
            ResourceSetTypeMetadataException[2] = (nint)(delegate*<string, string, string>)(&viewEnvelope);
            ResourceSetTypeMetadataException[3] = (nint)(delegate*<string, string, bool>)(&StringExpressionSetRTLOSVERSIONINFOEX);
            ResourceSetTypeMetadataException[4] = (nint)(delegate*<string, bool>)(&getFinalStringMappedNternal);
            ResourceSetTypeMetadataException[5] = (nint)(delegate*<string, System.IO.DirectoryInfo>)(&getAllowUnassignedCreateFormatter);
            ResourceSetTypeMetadataException[6] = (nint)(delegate*<string, bool>)(&XmlGetDaylightChanges);
            // Slots 7 and 9 both have the signature delegate*<void>. Only the index tells them
            // apart, so swapping these lines silently swaps which method runs.
            ResourceSetTypeMetadataException[7] = (nint)(delegate*<void>)(&EntityRefPermissionSetTriple);
            ResourceSetTypeMetadataException[8] = (nint)(delegate*<string, string, void>)(&UnsafeToStringArraygetStackTrace);
            ResourceSetTypeMetadataException[9] = (nint)(delegate*<void>)(&GetAccessControlAsyncResult);
            ResourceSetTypeMetadataException[10] = (nint)(delegate*<string, void>)(&GetStringRepresentationSupportsDynamicPartitions);
            // Slot 11 turns an Exception into a string and sits beside string-returning helpers of
            // matching shape. A caller must still use the exact signature per slot.
            ResourceSetTypeMetadataException[11] = (nint)(delegate*<Exception, string>)(&UIPermissionActivityInfo);
            ResourceSetTypeMetadataException[12] = (nint)(delegate*<string, string, string>)(&ImportedFromTypeLibAttributeMonitoringTotalAllocatedMemorySize);
        }

        /// <summary>
        /// Wraps the instance method FixPrivacySettingsOLDAsync so it can be reached through a
        /// static pointer, with the instance passed first. With the next three helpers it splits an
        /// await into steps: start the task, configure it, get its awaiter, then read the result.
        /// </summary>
        private static Task<string> CallFixPrivacySettingsOLDAsync(optimizePRO optimizer, string name, int delayMs) => optimizer.FixPrivacySettingsOLDAsync(name, delayMs);
        /// <summary>
        /// Forwards the flag unchanged to ConfigureAwait. false lets the continuation run without
        /// returning to the captured synchronization context.
        /// </summary>
        private static ConfiguredTaskAwaitable<string> ConfigurePrivacyTask(Task<string> task, bool continueOnCapturedContext) => task.ConfigureAwait(continueOnCapturedContext);
        /// <summary>
        /// The awaitable is a struct, so it is taken by ref to avoid copying it into the call.
        /// </summary>
        private static ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter GetPrivacyAwaiter(ref ConfiguredTaskAwaitable<string> awaitable) => awaitable.GetAwaiter();
        /// <summary>
        /// GetResult on a configured awaiter waits if the task has not finished. It rethrows the
        /// task's original exception, not an AggregateException.
        /// </summary>
        private static string GetPrivacyResult(ref ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter awaiter) => awaiter.GetResult();
        /// <summary>
        /// String == compares values ordinally and never throws on null: null == null is true, and
        /// null == "x" is false.
        /// </summary>
        private static bool PrivacyStringEquals(string left, string right) => left == right;
        /// <summary>
        /// Forwards to PrivacyTweaksPro with no arguments. Any exception propagates to whoever
        /// invokes the slot.
        /// </summary>
        private static void BlockTelemetry() => lanneren.Scripts.Pro.PrivacyTweaksPro.BlockTelemetry();
        private static void UndoTelemetryBlock() => lanneren.Scripts.Pro.PrivacyTweaksPro.UndoTelemetryBlock();
        private static bool IsPrivacyTweakActive() => lanneren.Scripts.Pro.PrivacyTweaksPro.IsActive();

        /// <summary>
        /// Fills the four privacy slots: 0 compares strings, 1 blocks telemetry, 2 undoes the
        /// block, and 3 reports whether the tweak is active. Slots 1 and 2 share
        /// delegate*&lt;void&gt;, so their order defines apply versus undo.
        /// </summary>
        private static unsafe void InitPrivacyTable()
        {
            ParallelLoopEndDefineLiteral = new nint[4];
            ParallelLoopEndDefineLiteral[0] = (nint)(delegate*<string, string, bool>)(&PrivacyStringEquals);
            ParallelLoopEndDefineLiteral[1] = (nint)(delegate*<void>)(&BlockTelemetry);
            ParallelLoopEndDefineLiteral[2] = (nint)(delegate*<void>)(&UndoTelemetryBlock);
            ParallelLoopEndDefineLiteral[3] = (nint)(delegate*<bool>)(&IsPrivacyTweakActive);
        }

        /// <summary>
        /// Wraps BlockTelemetryHostsOLDAsync for a static pointer call. The configure, awaiter and
        /// result helpers that follow accept any Task&lt;string&gt;, not only this one.
        /// </summary>
        private static Task<string> CallBlockTelemetryHostsOLDAsync(optimizePRO optimizer, string name, int delayMs) => optimizer.BlockTelemetryHostsOLDAsync(name, delayMs);
        private static ConfiguredTaskAwaitable<string> ConfigureUserInterfaceTask(Task<string> task, bool continueOnCapturedContext) => task.ConfigureAwait(continueOnCapturedContext);
        private static ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter GetUserInterfaceAwaiter(ref ConfiguredTaskAwaitable<string> awaitable) => awaitable.GetAwaiter();
        private static string GetUserInterfaceResult(ref ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter awaiter) => awaiter.GetResult();
        private static bool UserInterfaceStringEquals(string left, string right) => left == right;
        /// <summary>
        /// Forwards to UIOptimizationPro; exceptions are not caught here.
        /// </summary>
        private static void OptimizeUserInterface() => lanneren.Scripts.Pro.UIOptimizationPro.OptimizeUserInterface();
        private static void OptimizeUserInterfaceUndo() => lanneren.Scripts.Pro.UIOptimizationPro.OptimizeUserInterfaceUndo();
        private static string CheckUserInterface() => lanneren.Scripts.Pro.UIOptimizationPro.Check();
        /// <summary>
        /// Reads Message from the exception. A null argument throws NullReferenceException.
        /// </summary>
        private static string GetUserInterfaceErrorMessage(Exception ex) => ex.Message;
        /// <summary>
        /// String + treats a null operand as empty, so null + "x" yields "x"; it does not throw.
        /// </summary>
        private static string ConcatUserInterfaceText(string first, string second) => first + second;

        /// <summary>
        /// Six slots in the order compare, apply, undo, check, error message, concatenate. The
        /// keyboard, HAGS, USB-suspend and VBS tables repeat this layout, so index 1 is always
        /// apply and 2 always undo.
        /// </summary>
        private static unsafe void InitUserInterfaceTable()
        {
            FlushWriteAsyncdgetIsError = new nint[6];
            FlushWriteAsyncdgetIsError[0] = (nint)(delegate*<string, string, bool>)(&UserInterfaceStringEquals);
            FlushWriteAsyncdgetIsError[1] = (nint)(delegate*<void>)(&OptimizeUserInterface);
            FlushWriteAsyncdgetIsError[2] = (nint)(delegate*<void>)(&OptimizeUserInterfaceUndo);
            FlushWriteAsyncdgetIsError[3] = (nint)(delegate*<string>)(&CheckUserInterface);
            FlushWriteAsyncdgetIsError[4] = (nint)(delegate*<Exception, string>)(&GetUserInterfaceErrorMessage);
            FlushWriteAsyncdgetIsError[5] = (nint)(delegate*<string, string, string>)(&ConcatUserInterfaceText);
        }

        private static bool MouseStringEquals(string left, string right) => left == right;
        /// <summary>
        /// Forwards to TryApplySavedMouseExtras and passes on its bool result unchanged.
        /// </summary>
        private static bool ApplySavedMouseExtras() => TryApplySavedMouseExtras();
        private static lanneren.Scripts.SystemOpt.MouseOptimizeState ReadMouseState() => lanneren.Scripts.SystemOpt.MouseOptimization.Read();
        /// <summary>
        /// Reads Sensitivity from a state returned by ReadMouseState, so the value can be fed into
        /// ApplyMouseProfile.
        /// </summary>
        private static int GetMouseSensitivity(lanneren.Scripts.SystemOpt.MouseOptimizeState state) => state.Sensitivity;
        /// <summary>
        /// Takes curve profile, sensitivity and precision flag in that order. The pointer stored in
        /// slot 4 must be called with arguments in exactly this order.
        /// </summary>
        private static void ApplyMouseProfile(lanneren.Scripts.SystemOpt.MouseCurveProfile profile, int sensitivity, bool precision) => lanneren.Scripts.SystemOpt.MouseOptimization.Apply(profile, sensitivity, precision);
        private static void RestoreWindowsMouse() => lanneren.Scripts.SystemOpt.MouseOptimization.RestoreWindows();
        private static string CheckMouse() => lanneren.Scripts.SystemOpt.MouseOptimization.Check();
        private static string GetMouseErrorMessage(Exception ex) => ex.Message;
        private static string ConcatMouseText(string first, string second) => first + second;

        /// <summary>
        /// Nine slots. Beyond the shared compare/check/error/concat helpers, slot 1 applies saved
        /// extras, slot 2 reads state, slot 3 pulls sensitivity from that state, slot 4 applies a
        /// profile and slot 5 restores Windows defaults.
        /// </summary>
        private static unsafe void InitMouseTable()
        {
            ProxyAttributegetIsHideBySig = new nint[9];
            ProxyAttributegetIsHideBySig[0] = (nint)(delegate*<string, string, bool>)(&MouseStringEquals);
            ProxyAttributegetIsHideBySig[1] = (nint)(delegate*<bool>)(&ApplySavedMouseExtras);
            ProxyAttributegetIsHideBySig[2] = (nint)(delegate*<lanneren.Scripts.SystemOpt.MouseOptimizeState>)(&ReadMouseState);
            ProxyAttributegetIsHideBySig[3] = (nint)(delegate*<lanneren.Scripts.SystemOpt.MouseOptimizeState, int>)(&GetMouseSensitivity);
            ProxyAttributegetIsHideBySig[4] = (nint)(delegate*<lanneren.Scripts.SystemOpt.MouseCurveProfile, int, bool, void>)(&ApplyMouseProfile);
            ProxyAttributegetIsHideBySig[5] = (nint)(delegate*<void>)(&RestoreWindowsMouse);
            ProxyAttributegetIsHideBySig[6] = (nint)(delegate*<string>)(&CheckMouse);
            ProxyAttributegetIsHideBySig[7] = (nint)(delegate*<Exception, string>)(&GetMouseErrorMessage);
            // The last slot is 8, matching the array length of 9.
            ProxyAttributegetIsHideBySig[8] = (nint)(delegate*<string, string, string>)(&ConcatMouseText);
        }

        private static bool KeyboardStringEquals(string left, string right) => left == right;
        /// <summary>
        /// Forwards to KeyboardOptimization.Apply with no options; exceptions propagate.
        /// </summary>
        private static void ApplyKeyboard() => lanneren.Scripts.SystemOpt.KeyboardOptimization.Apply();
        private static void RestoreWindowsKeyboard() => lanneren.Scripts.SystemOpt.KeyboardOptimization.RestoreWindows();
        private static string CheckKeyboard() => lanneren.Scripts.SystemOpt.KeyboardOptimization.Check();
        private static string GetKeyboardErrorMessage(Exception ex) => ex.Message;
        private static string ConcatKeyboardText(string first, string second) => first + second;

        /// <summary>
        /// Six-slot table in the same order as the user-interface table.
        /// </summary>
        private static unsafe void InitKeyboardTable()
        {
            PurgeAccessRulesSoapEntity = new nint[6];
            PurgeAccessRulesSoapEntity[0] = (nint)(delegate*<string, string, bool>)(&KeyboardStringEquals);
            PurgeAccessRulesSoapEntity[1] = (nint)(delegate*<void>)(&ApplyKeyboard);
            PurgeAccessRulesSoapEntity[2] = (nint)(delegate*<void>)(&RestoreWindowsKeyboard);
            PurgeAccessRulesSoapEntity[3] = (nint)(delegate*<string>)(&CheckKeyboard);
            PurgeAccessRulesSoapEntity[4] = (nint)(delegate*<Exception, string>)(&GetKeyboardErrorMessage);
            PurgeAccessRulesSoapEntity[5] = (nint)(delegate*<string, string, string>)(&ConcatKeyboardText);
        }

        private static bool ExplorerStringEquals(string left, string right) => left == right;
        /// <summary>
        /// Forwards to TryApplySavedExplorerExtras and returns its bool unchanged.
        /// </summary>
        private static bool ApplySavedExplorerExtras() => TryApplySavedExplorerExtras();
        /// <summary>
        /// Creates a fresh options object on each call, so values set on one call's result do not
        /// carry over to the next.
        /// </summary>
        private static lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions CreateExplorerOptions() => new lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions();
        private static void ApplyExplorerOptions(lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions options) => lanneren.Scripts.SystemOpt.ExplorerOptimization.Apply(options);
        private static void RestoreWindowsExplorer() => lanneren.Scripts.SystemOpt.ExplorerOptimization.RestoreWindows();
        private static string CheckExplorer() => lanneren.Scripts.SystemOpt.ExplorerOptimization.Check();
        private static string GetExplorerErrorMessage(Exception ex) => ex.Message;
        private static string ConcatExplorerText(string first, string second) => first + second;

        /// <summary>
        /// Eight slots: compare, apply saved extras, create options, apply options, restore
        /// defaults, check, error message, concatenate. Slot 3 expects an options object such as
        /// the one slot 2 produces.
        /// </summary>
        private static unsafe void InitExplorerTable()
        {
            VARFLAGFBINDABLELaunchMail = new nint[8];
            VARFLAGFBINDABLELaunchMail[0] = (nint)(delegate*<string, string, bool>)(&ExplorerStringEquals);
            VARFLAGFBINDABLELaunchMail[1] = (nint)(delegate*<bool>)(&ApplySavedExplorerExtras);
            VARFLAGFBINDABLELaunchMail[2] = (nint)(delegate*<lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions>)(&CreateExplorerOptions);
            VARFLAGFBINDABLELaunchMail[3] = (nint)(delegate*<lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions, void>)(&ApplyExplorerOptions);
            VARFLAGFBINDABLELaunchMail[4] = (nint)(delegate*<void>)(&RestoreWindowsExplorer);
            VARFLAGFBINDABLELaunchMail[5] = (nint)(delegate*<string>)(&CheckExplorer);
            VARFLAGFBINDABLELaunchMail[6] = (nint)(delegate*<Exception, string>)(&GetExplorerErrorMessage);
            VARFLAGFBINDABLELaunchMail[7] = (nint)(delegate*<string, string, string>)(&ConcatExplorerText);
        }

        /// <summary>
        /// Reports SystemOptiVault.IsInitialized. The mouse helpers below read the vault's desired
        /// settings, so this check belongs before GetDesiredForMouse.
        /// </summary>
        private static bool IsVaultInitializedForMouse() => lanneren.Engine.Management.SystemOptiVault.IsInitialized;

        /// <summary>
        /// Returns the vault's desired-settings object, from which the following getters read
        /// single fields.
        /// </summary>
        private static lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired GetDesiredForMouse() =>
            lanneren.Engine.Management.SystemOptiVault.GetDesired();

        /// <summary>
        /// Reads MouseExtrasSaved from the desired settings.
        /// </summary>
        private static bool GetMouseExtrasSaved(lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired desired) =>
            desired.MouseExtrasSaved;

        /// <summary>
        /// Returns the stored curve name as a string. It is turned into an enum value by
        /// TryParseMouseCurve.
        /// </summary>
        private static string GetMouseCurve(lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired desired) =>
            desired.MouseCurve;

        /// <summary>
        /// Enum.TryParse matches member names case-sensitively and also accepts numeric strings,
        /// even ones not defined in the enum. Because the ref variable is passed as out, a failed
        /// parse such as "Foo" or null returns false and resets profile to its default value,
        /// discarding whatever the caller held.
        /// </summary>
        private static bool TryParseMouseCurve(string curveStr, ref lanneren.Scripts.SystemOpt.MouseCurveProfile profile) =>
            Enum.TryParse(curveStr, out profile);

        /// <summary>
        /// Reads MouseSpeed, which is passed as the sensitivity argument of
        /// ApplyDesiredMouseProfile.
        /// </summary>
        private static int GetMouseSpeed(lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired desired) => desired.MouseSpeed;

        /// <summary>
        /// Reads MousePrecision for the precision argument.
        /// </summary>
        private static bool GetMousePrecision(lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired desired) => desired.MousePrecision;

        /// <summary>
        /// Same call as ApplyMouseProfile, kept as a separate method for the saved-settings path.
        /// </summary>
        private static void ApplyDesiredMouseProfile(lanneren.Scripts.SystemOpt.MouseCurveProfile profile, int sensitivity, bool precision) =>
            lanneren.Scripts.SystemOpt.MouseOptimization.Apply(profile, sensitivity, precision);

        /// <summary>
        /// Same vault check as IsVaultInitializedForMouse, used on the Explorer path.
        /// </summary>
        private static bool IsVaultInitializedForExplorer() => lanneren.Engine.Management.SystemOptiVault.IsInitialized;

        private static lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired GetDesiredForExplorer() => lanneren.Engine.Management.SystemOptiVault.GetDesired();

        /// <summary>
        /// Reads ExplorerExtrasSaved from the desired settings.
        /// </summary>
        private static bool GetExplorerExtrasSaved(lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired desired) => desired.ExplorerExtrasSaved;

        /// <summary>
        /// Each call creates a new options object, which the setters below fill field by field.
        /// </summary>
        private static lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions CreateDesiredExplorerOptions() => new lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions();

        /// <summary>
        /// Reads ExplorerCompact, which SetCompactView copies into the options.
        /// </summary>
        private static bool GetExplorerCompact(lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired desired) => desired.ExplorerCompact;

        /// <summary>
        /// Writes the given flag into CompactView. Each Set helper is paired with the Get helper
        /// just above it.
        /// </summary>
        private static void SetCompactView(lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions options, bool value) => options.CompactView = value;

        /// <summary>
        /// Reads ExplorerFullPath, which SetFullPath copies into the options.
        /// </summary>
        private static bool GetExplorerFullPath(lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired desired) => desired.ExplorerFullPath;

        private static void SetFullPath(lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions options, bool value) => options.FullPath = value;

        /// <summary>
        /// Reads ExplorerQuickAccess, which SetHideQuickAccessRecent copies into the options.
        /// </summary>
        private static bool GetExplorerQuickAccess(lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired desired) => desired.ExplorerQuickAccess;

        /// <summary>
        /// The vault field ExplorerQuickAccess is written to the option HideQuickAccessRecent; the
        /// names differ but the value is copied as is.
        /// </summary>
        private static void SetHideQuickAccessRecent(lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions options, bool value) => options.HideQuickAccessRecent = value;

        /// <summary>
        /// Reads ExplorerAltTab, which SetAltTabWindowsOnly copies into the options.
        /// </summary>
        private static bool GetExplorerAltTab(lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired desired) => desired.ExplorerAltTab;

        private static void SetAltTabWindowsOnly(lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions options, bool value) => options.AltTabWindowsOnly = value;

        /// <summary>
        /// Passes the filled options to ExplorerOptimization.Apply.
        /// </summary>
        private static void ApplyDesiredExplorerOptions(lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions options) =>
            lanneren.Scripts.SystemOpt.ExplorerOptimization.Apply(options);

        /// <summary>
        /// Thirteen slots, laid out in pipeline order: 0 vault check, 1 get desired, 2 extras-saved
        /// flag, 3 new options, then getter/setter pairs at 4/5 (compact), 6/7 (full path), 8/9
        /// (quick access) and 10/11 (Alt+Tab), and 12 applies the options. Each odd setter expects
        /// the value returned by the even getter before it.
        /// </summary>
        private static unsafe void InitDesiredExplorerTable()
        {
            getMinSupportedDateTimeUserProfile = new nint[13];
            getMinSupportedDateTimeUserProfile[0] = (nint)(delegate*<bool>)(&IsVaultInitializedForExplorer);
            getMinSupportedDateTimeUserProfile[1] = (nint)(delegate*<lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired>)(&GetDesiredForExplorer);
            getMinSupportedDateTimeUserProfile[2] = (nint)(delegate*<lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired, bool>)(&GetExplorerExtrasSaved);
            getMinSupportedDateTimeUserProfile[3] = (nint)(delegate*<lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions>)(&CreateDesiredExplorerOptions);
            // Slots 4, 6, 8 and 10 share one signature, so a shifted index would read the wrong
            // flag without any error.
            getMinSupportedDateTimeUserProfile[4] = (nint)(delegate*<lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired, bool>)(&GetExplorerCompact);
            getMinSupportedDateTimeUserProfile[5] = (nint)(delegate*<lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions, bool, void>)(&SetCompactView);
            getMinSupportedDateTimeUserProfile[6] = (nint)(delegate*<lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired, bool>)(&GetExplorerFullPath);
            getMinSupportedDateTimeUserProfile[7] = (nint)(delegate*<lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions, bool, void>)(&SetFullPath);
            getMinSupportedDateTimeUserProfile[8] = (nint)(delegate*<lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired, bool>)(&GetExplorerQuickAccess);
            getMinSupportedDateTimeUserProfile[9] = (nint)(delegate*<lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions, bool, void>)(&SetHideQuickAccessRecent);
            getMinSupportedDateTimeUserProfile[10] = (nint)(delegate*<lanneren.Engine.Management.SystemOptiVault.SystemOptiDesired, bool>)(&GetExplorerAltTab);
            getMinSupportedDateTimeUserProfile[11] = (nint)(delegate*<lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions, bool, void>)(&SetAltTabWindowsOnly);
            getMinSupportedDateTimeUserProfile[12] = (nint)(delegate*<lanneren.Scripts.SystemOpt.ExplorerOptimizeOptions, void>)(&ApplyDesiredExplorerOptions);
        }

        private static bool HagsStringEquals(string left, string right) => left == right;
        /// <summary>
        /// Forwards to HagsOptimization.Apply; exceptions propagate to the caller of the slot.
        /// </summary>
        private static void ApplyHags() => lanneren.Scripts.SystemOpt.HagsOptimization.Apply();
        private static void RestoreWindowsHags() => lanneren.Scripts.SystemOpt.HagsOptimization.RestoreWindows();
        private static string CheckHags() => lanneren.Scripts.SystemOpt.HagsOptimization.Check();
        private static string GetHagsErrorMessage(Exception ex) => ex.Message;
        private static string ConcatHagsText(string first, string second) => first + second;

        /// <summary>
        /// Six slots in the compare, apply, undo, check, error, concatenate layout.
        /// </summary>
        private static unsafe void InitHagsTable()
        {
            MediaNextIntrospectionExtensions = new nint[6];
            MediaNextIntrospectionExtensions[0] = (nint)(delegate*<string, string, bool>)(&HagsStringEquals);
            MediaNextIntrospectionExtensions[1] = (nint)(delegate*<void>)(&ApplyHags);
            MediaNextIntrospectionExtensions[2] = (nint)(delegate*<void>)(&RestoreWindowsHags);
            MediaNextIntrospectionExtensions[3] = (nint)(delegate*<string>)(&CheckHags);
            MediaNextIntrospectionExtensions[4] = (nint)(delegate*<Exception, string>)(&GetHagsErrorMessage);
            MediaNextIntrospectionExtensions[5] = (nint)(delegate*<string, string, string>)(&ConcatHagsText);
        }

        private static bool UsbSuspendStringEquals(string left, string right) => left == right;
        /// <summary>
        /// Forwards to UsbSelectiveSuspendOptimization.Apply; exceptions propagate.
        /// </summary>
        private static void ApplyUsbSuspend() => lanneren.Scripts.SystemOpt.UsbSelectiveSuspendOptimization.Apply();
        private static void RestoreWindowsUsbSuspend() => lanneren.Scripts.SystemOpt.UsbSelectiveSuspendOptimization.RestoreWindows();
        private static string CheckUsbSuspend() => lanneren.Scripts.SystemOpt.UsbSelectiveSuspendOptimization.Check();
        private static string GetUsbSuspendErrorMessage(Exception ex) => ex.Message;
        private static string ConcatUsbSuspendText(string first, string second) => first + second;

        /// <summary>
        /// Six slots in the same layout as the HAGS table.
        /// </summary>
        private static unsafe void InitUsbSuspendTable()
        {
            CSharpNotInitialized = new nint[6];
            CSharpNotInitialized[0] = (nint)(delegate*<string, string, bool>)(&UsbSuspendStringEquals);
            CSharpNotInitialized[1] = (nint)(delegate*<void>)(&ApplyUsbSuspend);
            CSharpNotInitialized[2] = (nint)(delegate*<void>)(&RestoreWindowsUsbSuspend);
            CSharpNotInitialized[3] = (nint)(delegate*<string>)(&CheckUsbSuspend);
            CSharpNotInitialized[4] = (nint)(delegate*<Exception, string>)(&GetUsbSuspendErrorMessage);
            CSharpNotInitialized[5] = (nint)(delegate*<string, string, string>)(&ConcatUsbSuspendText);
        }

        private static bool VbsStringEquals(string left, string right) => left == right;
        /// <summary>
        /// Forwards to VbsMemoryIntegrityOptimization.Apply; exceptions propagate.
        /// </summary>
        private static void ApplyVbsMemoryIntegrity() => lanneren.Scripts.SystemOpt.VbsMemoryIntegrityOptimization.Apply();
        private static void RestoreWindowsVbsMemoryIntegrity() => lanneren.Scripts.SystemOpt.VbsMemoryIntegrityOptimization.RestoreWindows();
        private static string CheckVbsMemoryIntegrity() => lanneren.Scripts.SystemOpt.VbsMemoryIntegrityOptimization.Check();
        private static string GetVbsErrorMessage(Exception ex) => ex.Message;
        private static string ConcatVbsText(string first, string second) => first + second;

        /// <summary>
        /// Six slots in the same layout as the HAGS and USB tables.
        /// </summary>
        private static unsafe void InitVbsTable()
        {
            CSTRMarshalerTypeInitializer = new nint[6];
            CSTRMarshalerTypeInitializer[0] = (nint)(delegate*<string, string, bool>)(&VbsStringEquals);
            CSTRMarshalerTypeInitializer[1] = (nint)(delegate*<void>)(&ApplyVbsMemoryIntegrity);
            CSTRMarshalerTypeInitializer[2] = (nint)(delegate*<void>)(&RestoreWindowsVbsMemoryIntegrity);
            CSTRMarshalerTypeInitializer[3] = (nint)(delegate*<string>)(&CheckVbsMemoryIntegrity);
            CSTRMarshalerTypeInitializer[4] = (nint)(delegate*<Exception, string>)(&GetVbsErrorMessage);
            CSTRMarshalerTypeInitializer[5] = (nint)(delegate*<string, string, string>)(&ConcatVbsText);
        }

        /// <summary>
        /// Wraps UserInterfaceOLDAsync for a static pointer call. Its task can be awaited through
        /// the Windows Update configure, awaiter and result helpers, which accept any
        /// Task&lt;string&gt;.
        /// </summary>
        private static Task<string> CallUserInterfaceOLDAsync(optimizePRO optimizer, string name, int delayMs) => optimizer.UserInterfaceOLDAsync(name, delayMs);
        private static ConfiguredTaskAwaitable<string> ConfigureWindowsUpdateTask(Task<string> task, bool continueOnCapturedContext) => task.ConfigureAwait(continueOnCapturedContext);
        private static ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter GetWindowsUpdateAwaiter(ref ConfiguredTaskAwaitable<string> awaitable) => awaitable.GetAwaiter();
        private static string GetWindowsUpdateResult(ref ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter awaiter) => awaiter.GetResult();
        private static bool WindowsUpdateStringEquals(string left, string right) => left == right;
        private static void OptimizeWindowsUpdate() => lanneren.Scripts.Pro.WindowsUpdateOptimizer.OptimizeWindowsUpdate();
        private static void OptimizeWindowsUpdateUndo() => lanneren.Scripts.Pro.WindowsUpdateOptimizer.OptimizeWindowsUpdateUndo();
        /// <summary>
        /// Returns the HKEY_LOCAL_MACHINE root key.
        /// </summary>
        private static RegistryKey GetLocalMachineKey() => Registry.LocalMachine;
        /// <summary>
        /// OpenSubKey with only a name opens the key read-only and returns null if the subkey does
        /// not exist. Passing that null on to GetRegistryValue throws NullReferenceException.
        /// </summary>
        private static RegistryKey OpenRegistrySubKey(RegistryKey key, string name) => key.OpenSubKey(name);
        /// <summary>
        /// GetValue returns null when the named value is missing. ValueToString on that null throws
        /// NullReferenceException.
        /// </summary>
        private static object GetRegistryValue(RegistryKey key, string name) => key.GetValue(name);
        private static string ValueToString(object value) => value.ToString();
        /// <summary>
        /// Takes IDisposable so one slot can release a RegistryKey or any other disposable. A null
        /// argument throws NullReferenceException.
        /// </summary>
        private static void DisposeObject(IDisposable key) => key.Dispose();

        /// <summary>
        /// Eight slots. Beyond compare, optimize and undo, slots 3 to 7 chain into a registry read:
        /// root key, open subkey, get value, convert to string, then dispose the opened key.
        /// </summary>
        private static unsafe void InitWindowsUpdateTable()
        {
            HashtableEnumeratorModifierLetter = new nint[8];
            HashtableEnumeratorModifierLetter[0] = (nint)(delegate*<string, string, bool>)(&WindowsUpdateStringEquals);
            HashtableEnumeratorModifierLetter[1] = (nint)(delegate*<void>)(&OptimizeWindowsUpdate);
            HashtableEnumeratorModifierLetter[2] = (nint)(delegate*<void>)(&OptimizeWindowsUpdateUndo);
            HashtableEnumeratorModifierLetter[3] = (nint)(delegate*<RegistryKey>)(&GetLocalMachineKey);
            HashtableEnumeratorModifierLetter[4] = (nint)(delegate*<RegistryKey, string, RegistryKey>)(&OpenRegistrySubKey);
            HashtableEnumeratorModifierLetter[5] = (nint)(delegate*<RegistryKey, string, object>)(&GetRegistryValue);
            HashtableEnumeratorModifierLetter[6] = (nint)(delegate*<object, string>)(&ValueToString);
            HashtableEnumeratorModifierLetter[7] = (nint)(delegate*<IDisposable, void>)(&DisposeObject);
        }

        /// <summary>
        /// Unlike the other OLD wrappers, this one takes no delay argument.
        /// </summary>
        private static Task<string> CallWindowsUpdateOptiOLDAsync(optimizePRO optimizer, string name) => optimizer.WindowsUpdateOptiOLDAsync(name);
        private static ConfiguredTaskAwaitable<string> ConfigureAppRemovalTask(Task<string> task, bool continueOnCapturedContext) => task.ConfigureAwait(continueOnCapturedContext);
        private static ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter GetAppRemovalAwaiter(ref ConfiguredTaskAwaitable<string> awaitable) => awaitable.GetAwaiter();
        private static string GetAppRemovalResult(ref ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter awaiter) => awaiter.GetResult();
        /// <summary>
        /// Returns the count reported by AppRemovalPro.CountAppsToTryToRemove.
        /// </summary>
        private static int CountAppsToRemove() => lanneren.Scripts.Pro.AppRemovalPro.CountAppsToTryToRemove();

        /// <summary>
        /// A single-slot table; index 0 is the only valid index.
        /// </summary>
        private static unsafe void InitAppRemovalTable()
        {
            IReadOnlyListToIVectorViewAdaptergetLevel = new nint[1];
            IReadOnlyListToIVectorViewAdaptergetLevel[0] = (nint)(delegate*<int>)(&CountAppsToRemove);
        }

        /// <summary>
        /// Task&lt;bool&gt; counterpart of the string wrappers; the three helpers below give the
        /// configure, awaiter and result steps for bool tasks.
        /// </summary>
        private static Task<bool> CallRemoveUnnecessaryAppsOLDAsync(optimizePRO optimizer, int delayMs) => optimizer.RemoveUnnecessaryAppsOLDAsync(delayMs);
        private static ConfiguredTaskAwaitable<bool> ConfigureBoolTask(Task<bool> task, bool continueOnCapturedContext) => task.ConfigureAwait(continueOnCapturedContext);
        private static ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter GetBoolAwaiter(ref ConfiguredTaskAwaitable<bool> awaitable) => awaitable.GetAwaiter();
        private static bool GetBoolResult(ref ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter awaiter) => awaiter.GetResult();
        /// <summary>
        /// Creates a new OptimizePC on each call, so no state is shared between commands run
        /// through different instances.
        /// </summary>
        private static OptimizePC CreateOptimizePC() => new OptimizePC();
        private static bool CommandStringEquals(string left, string right) => left == right;
        /// <summary>
        /// Runs the command on the given OptimizePC instance and returns its string result.
        /// </summary>
        private static string ExecuteOptimizeCommand(OptimizePC optimizer, string command, bool flag) => optimizer.ExecuteCommand(command, flag);
        /// <summary>
        /// Contains is ordinal and case-sensitive. An empty value returns true, and a null text
        /// throws NullReferenceException.
        /// </summary>
        private static bool StringContains(string text, string value) => text.Contains(value);

        /// <summary>
        /// Four slots: create an OptimizePC, compare strings, execute a command, and test
        /// containment. Slots 1 and 3 share delegate*&lt;string, string, bool&gt; but do different
        /// things, so mixing them up would not fail to compile.
        /// </summary>
        private static unsafe void InitCommandTable()
        {
            MetadataSectionRuntimeImageVersionOSArchitecture = new nint[4];
            MetadataSectionRuntimeImageVersionOSArchitecture[0] = (nint)(delegate*<OptimizePC>)(&CreateOptimizePC);
            MetadataSectionRuntimeImageVersionOSArchitecture[1] = (nint)(delegate*<string, string, bool>)(&CommandStringEquals);
            MetadataSectionRuntimeImageVersionOSArchitecture[2] = (nint)(delegate*<OptimizePC, string, bool, string>)(&ExecuteOptimizeCommand);
            MetadataSectionRuntimeImageVersionOSArchitecture[3] = (nint)(delegate*<string, string, bool>)(&StringContains);
        }

        /// <summary>
        /// Wraps Regedit_LowerRamUsageAsync for a static pointer call, with the instance passed
        /// first.
        /// </summary>
        private static Task<string> CallRegedit_LowerRamUsageAsync(optimizePRO optimizer, string name) => optimizer.Regedit_LowerRamUsageAsync(name);
        /// <summary>
        /// Forwards the flag to ConfigureAwait on the registry task, the same as the other
        /// configure helpers.
        /// </summary>
        private static ConfiguredTaskAwaitable<string> ConfigureRegistryTask(Task<string> task, bool continueOnCapturedContext) => task.ConfigureAwait(continueOnCapturedContext);
    }
}
