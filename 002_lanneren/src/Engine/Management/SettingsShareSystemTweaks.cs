/*
 * Builds static tables of raw function pointers that connect settings-sharing code to Windows
 * tweak operations and JSON handling. Each slot holds the address of a small private static
 * wrapper. The wrapper forwards to a JObject indexer, string.Equals, LicenseAccessGate, an
 * optimizePRO method, or an optimization class's IsPresent, IsApplied, Apply or RestoreWindows.
 * Static constructors fill the outer tables and the TweakContext tables once per type, and each
 * table is published only after all of its slots are set. The nested ToggleActions holds a
 * singleton, five cached Action<bool> fields and per-feature apply and restore tables.
 * TweakContext carries one optimizePRO and pairs a getter for it with the optimizePRO call for
 * each of ten tweaks.
 */
using Newtonsoft.Json.Linq;
using lanneren.Scripts.SystemOpt;
using System;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using lanneren.Engine.ApiCrypto;

namespace lanneren.Engine.Management
{
    internal static partial class SettingsShareSystemTweaks
    {
        /// <summary>
        /// Runs once, before the first use of any static member, and fills the five outer tables.
        /// Each Init method builds its own array independently, so the order does not change any
        /// stored value. All five must still finish before a slot is read, because each table field
        /// stays null until its Init method assigns it.
        /// </summary>
        static SettingsShareSystemTweaks()
        {
            SettingsShareSystemTweaks.InitJsonReadCalls();
            SettingsShareSystemTweaks.InitStringCalls();
            SettingsShareSystemTweaks.InitJsonWriteCalls();
            SettingsShareSystemTweaks.InitAppCalls();
            SettingsShareSystemTweaks.InitTweakCalls();
        }

        /// <summary>
        /// The 21 slot indexes are the only contract with callers, because an IntPtr keeps no
        /// signature. Slots 2, 5 and 6 share the shape (optimizePRO, string, int) -&gt; string. A
        /// caller that picks 5 instead of 2 still gets a call that matches the signature, but it
        /// runs FixPrivacySettings instead of BlockTelemetryHosts.
        /// </summary>
        private static unsafe void InitTweakCalls()
        {
            IntPtr[] array = new IntPtr[21];
            // Casting a function pointer to IntPtr drops its type. To call the slot, a reader has
            // to cast it back to exactly delegate*<JObject> before invoking it.
            array[0] = (IntPtr)((delegate*<JObject>)(&SettingsShareSystemTweaks.NewJObject));
            array[1] = (IntPtr)((delegate*<optimizePRO>)(&SettingsShareSystemTweaks.NewOptimizer));
            // Slots 2, 5 and 6 take an extra int after the string, which is passed straight
            // through to the optimizePRO method. Slots 7 to 12 and slot 20 take only the string.
            array[2] = (IntPtr)((delegate*<optimizePRO, string, int, string>)(&SettingsShareSystemTweaks.CallBlockTelemetryHosts));
            array[3] = (IntPtr)((delegate*<string, bool>)(&SettingsShareSystemTweaks.CallEnabled));
            // Slot 4 is the only void writer in this table. It takes the JObject, a property name
            // and a flag, in that order.
            array[4] = (IntPtr)((delegate*<JObject, string, bool, void>)(&SettingsShareSystemTweaks.CallSet));
            array[5] = (IntPtr)((delegate*<optimizePRO, string, int, string>)(&SettingsShareSystemTweaks.CallFixPrivacySettings));
            array[6] = (IntPtr)((delegate*<optimizePRO, string, int, string>)(&SettingsShareSystemTweaks.CallUserInterface));
            array[7] = (IntPtr)((delegate*<optimizePRO, string, string>)(&SettingsShareSystemTweaks.CallWindowsUpdateOpti));
            array[8] = (IntPtr)((delegate*<optimizePRO, string, string>)(&SettingsShareSystemTweaks.CallLowerRamUsage));
            array[9] = (IntPtr)((delegate*<optimizePRO, string, string>)(&SettingsShareSystemTweaks.CallAutomaticDrivers));
            array[10] = (IntPtr)((delegate*<optimizePRO, string, string>)(&SettingsShareSystemTweaks.CallFastStartup));
            array[11] = (IntPtr)((delegate*<optimizePRO, string, string>)(&SettingsShareSystemTweaks.CallGameMode));
            array[12] = (IntPtr)((delegate*<optimizePRO, string, string>)(&SettingsShareSystemTweaks.CallGameDvr));
            // Slots 13 to 19 are parameterless bool queries. Recall and Copilot each have a
            // presence check and an applied check, while Widgets, SearchHighlights and
            // DeliveryOptimization have only an applied check.
            array[13] = (IntPtr)((delegate*<bool>)(&SettingsShareSystemTweaks.IsRecallPresent));
            array[14] = (IntPtr)((delegate*<bool>)(&SettingsShareSystemTweaks.IsRecallApplied));
            array[15] = (IntPtr)((delegate*<bool>)(&SettingsShareSystemTweaks.IsWidgetsApplied));
            array[16] = (IntPtr)((delegate*<bool>)(&SettingsShareSystemTweaks.IsCopilotPresent));
            array[17] = (IntPtr)((delegate*<bool>)(&SettingsShareSystemTweaks.IsCopilotApplied));
            array[18] = (IntPtr)((delegate*<bool>)(&SettingsShareSystemTweaks.IsSearchHighlightsApplied));
            array[19] = (IntPtr)((delegate*<bool>)(&SettingsShareSystemTweaks.IsDeliveryOptimizationApplied));
            // Slot 20 comes after the bool queries even though it has the same two-argument shape
            // as slots 7 to 12. Code that loops over 7 to 12 will miss it.
            array[20] = (IntPtr)((delegate*<optimizePRO, string, string>)(&SettingsShareSystemTweaks.CallTransferLimit));
            // The field is assigned only after all 21 slots are filled, so a reader sees either
            // null or a complete table, never a partial one.
            SettingsShareSystemTweaks.TweakCallTable = array;
        }

        /// <summary>
        /// Creating the first instance makes the TweakContext static constructor run first, which
        /// fills its eleven tables. The new context's opt field starts as null until something
        /// assigns it.
        /// </summary>
        private static SettingsShareSystemTweaks.TweakContext NewTweakContext()
        {
            return new SettingsShareSystemTweaks.TweakContext();
        }

        /// <summary>
        /// Returns the base Application type. To use slot 2 of AppCallTable, which expects App, a
        /// caller must cast this result to App.
        /// </summary>
        private static Microsoft.UI.Xaml.Application GetCurrentApplication()
        {
            return Microsoft.UI.Xaml.Application.Current;
        }

        /// <summary>
        /// Forwards unchanged to LicenseAccessGate.HasProCatalog, so whatever that method returns
        /// is the answer here.
        /// </summary>
        private static bool HasProCatalog(App a)
        {
            return LicenseAccessGate.HasProCatalog(a);
        }

        /// <summary>
        /// Each call creates a separate optimizePRO. Two results share no instance state unless the
        /// optimizePRO type itself has static state.
        /// </summary>
        private static optimizePRO CreateOptimizer()
        {
            return new optimizePRO();
        }

        /// <summary>
        /// Passes the JObject, key and callback to ApplyBool in the same order, adding no checks of
        /// its own.
        /// </summary>
        private static void CallApplyBool(JObject a, string b, Action<bool> c)
        {
            SettingsShareSystemTweaks.ApplyBool(a, b, c);
        }

        /// <summary>
        /// Reads the static field at call time. If CachedToggle1 has not been assigned, this
        /// returns null rather than creating a delegate.
        /// </summary>
        private static Action<bool> GetCachedToggle1()
        {
            return SettingsShareSystemTweaks.ToggleActions.CachedToggle1;
        }

        /// <summary>
        /// Returns the readonly singleton field of ToggleActions. This getter does not create it.
        /// </summary>
        private static SettingsShareSystemTweaks.ToggleActions GetToggleActionsInstance()
        {
            return SettingsShareSystemTweaks.ToggleActions.Instance;
        }

        /// <summary>
        /// GetCachedToggle2 to GetCachedToggle5 follow the same pattern. Each returns the current
        /// value of its own field, which may be null.
        /// </summary>
        private static Action<bool> GetCachedToggle2()
        {
            return SettingsShareSystemTweaks.ToggleActions.CachedToggle2;
        }

        private static Action<bool> GetCachedToggle3()
        {
            return SettingsShareSystemTweaks.ToggleActions.CachedToggle3;
        }

        private static Action<bool> GetCachedToggle4()
        {
            return SettingsShareSystemTweaks.ToggleActions.CachedToggle4;
        }

        private static Action<bool> GetCachedToggle5()
        {
            return SettingsShareSystemTweaks.ToggleActions.CachedToggle5;
        }

        /// <summary>
        /// Returns a fresh, empty JObject each time, so two callers never share the same object.
        /// </summary>
        private static JObject NewJObject()
        {
            return new JObject();
        }

        /// <summary>
        /// Behaves exactly like CreateOptimizer. Both slot 1 of TweakCallTable and slot 3 of
        /// AppCallTable therefore produce independent optimizers.
        /// </summary>
        private static optimizePRO NewOptimizer()
        {
            return new optimizePRO();
        }

        /// <summary>
        /// Calls an instance method, so a null optimizer raises NullReferenceException here, before
        /// any tweak runs. The int is forwarded unchanged.
        /// </summary>
        private static string CallBlockTelemetryHosts(optimizePRO a, string b, int c)
        {
            return a.BlockTelemetryHosts(b, c);
        }

        /// <summary>
        /// Forwards the name to Enabled in this class and returns its bool unchanged.
        /// </summary>
        private static bool CallEnabled(string a)
        {
            return SettingsShareSystemTweaks.Enabled(a);
        }

        /// <summary>
        /// Forwards the object, name and flag to Set in the same order.
        /// </summary>
        private static void CallSet(JObject a, string b, bool c)
        {
            SettingsShareSystemTweaks.Set(a, b, c);
        }

        /// <summary>
        /// Has the same shape as CallBlockTelemetryHosts and differs only in which optimizePRO
        /// method it calls.
        /// </summary>
        private static string CallFixPrivacySettings(optimizePRO a, string b, int c)
        {
            return a.FixPrivacySettings(b, c);
        }

        private static string CallUserInterface(optimizePRO a, string b, int c)
        {
            return a.UserInterface(b, c);
        }

        /// <summary>
        /// Single-string variant. The result is the string that optimizePRO.WindowsUpdateOpti
        /// returns.
        /// </summary>
        private static string CallWindowsUpdateOpti(optimizePRO a, string b)
        {
            return a.WindowsUpdateOpti(b);
        }

        /// <summary>
        /// Maps to Regedit_LowerRamUsage. The wrapper's name differs from the target method's name.
        /// </summary>
        private static string CallLowerRamUsage(optimizePRO a, string b)
        {
            return a.Regedit_LowerRamUsage(b);
        }

        private static string CallAutomaticDrivers(optimizePRO a, string b)
        {
            return a.Regedit_AutomaticDrivers(b);
        }

        /// <summary>
        /// The target name starts with RedEdit_ rather than Regedit_. It is called exactly as
        /// declared.
        /// </summary>
        private static string CallFastStartup(optimizePRO a, string b)
        {
            return a.RedEdit_FastStartup(b);
        }

        private static string CallGameMode(optimizePRO a, string b)
        {
            return a.RedEdit_GameMode(b);
        }

        private static string CallGameDvr(optimizePRO a, string b)
        {
            return a.RedEdit_GameDVR(b);
        }

        /// <summary>
        /// Static query that needs no optimizer, which is why the bool slots take no arguments.
        /// </summary>
        private static bool IsRecallPresent()
        {
            return RecallSnapshotsOptimization.IsPresent();
        }

        private static bool IsRecallApplied()
        {
            return RecallSnapshotsOptimization.IsApplied();
        }

        private static bool IsWidgetsApplied()
        {
            return WidgetsNewsOptimization.IsApplied();
        }

        private static bool IsCopilotPresent()
        {
            return CopilotTaskbarOptimization.IsPresent();
        }

        /// <summary>
        /// Together with IsCopilotPresent, this lets a caller tell "feature absent" apart from
        /// "present but not yet applied".
        /// </summary>
        private static bool IsCopilotApplied()
        {
            return CopilotTaskbarOptimization.IsApplied();
        }

        private static bool IsSearchHighlightsApplied()
        {
            return SearchHighlightsOptimization.IsApplied();
        }

        private static bool IsDeliveryOptimizationApplied()
        {
            return DeliveryOptimizationP2P.IsApplied();
        }

        /// <summary>
        /// Transfer-limit counterpart of the other single-string calls, reached through slot 20.
        /// </summary>
        private static string CallTransferLimit(optimizePRO a, string b)
        {
            return a.RedEdit_TransferLimit(b);
        }

        /// <summary>
        /// Null until InitTweakCalls runs inside the static constructor.
        /// </summary>
        private static IntPtr[] TweakCallTable;

        /// <summary>
        /// Newtonsoft's bool conversion builds a new JValue that holds true or false, so each call
        /// returns a distinct token.
        /// </summary>
        private static JToken ToToken(bool a)
        {
            return (JToken)a;
        }

        /// <summary>
        /// Setting through the JObject indexer adds the property or replaces the value already
        /// stored under that name. Writing the same key twice therefore keeps only the last value.
        /// </summary>
        private static void SetProperty(JObject a, string b, JToken c)
        {
            a[b] = c;
        }

        /// <summary>
        /// Null until InitAppCalls runs. It is read with the same exact-signature rule as the other
        /// tables.
        /// </summary>
        private static IntPtr[] AppCallTable;

        /// <summary>
        /// Thirteen slots. Slot 0 creates a TweakContext, slot 1 gets the application, slot 2
        /// checks the catalog and slot 3 creates an optimizer. Slot 5 applies a bool from JSON, and
        /// slots 6, 9, 10, 11 and 12 return the cached toggles, with the singleton in slot 7
        /// between them.
        /// </summary>
        private static unsafe void InitAppCalls()
        {
            IntPtr[] array = new IntPtr[13];
            array[0] = (IntPtr)((delegate*<SettingsShareSystemTweaks.TweakContext>)(&SettingsShareSystemTweaks.NewTweakContext));
            array[1] = (IntPtr)((delegate*<Microsoft.UI.Xaml.Application>)(&SettingsShareSystemTweaks.GetCurrentApplication));
            array[2] = (IntPtr)((delegate*<App, bool>)(&SettingsShareSystemTweaks.HasProCatalog));
            array[3] = (IntPtr)((delegate*<optimizePRO>)(&SettingsShareSystemTweaks.CreateOptimizer));
            array[5] = (IntPtr)((delegate*<JObject, string, Action<bool>, void>)(&SettingsShareSystemTweaks.CallApplyBool));
            array[6] = (IntPtr)((delegate*<Action<bool>>)(&SettingsShareSystemTweaks.GetCachedToggle1));
            array[7] = (IntPtr)((delegate*<SettingsShareSystemTweaks.ToggleActions>)(&SettingsShareSystemTweaks.GetToggleActionsInstance));
            array[9] = (IntPtr)((delegate*<Action<bool>>)(&SettingsShareSystemTweaks.GetCachedToggle2));
            array[10] = (IntPtr)((delegate*<Action<bool>>)(&SettingsShareSystemTweaks.GetCachedToggle3));
            array[11] = (IntPtr)((delegate*<Action<bool>>)(&SettingsShareSystemTweaks.GetCachedToggle4));
            array[12] = (IntPtr)((delegate*<Action<bool>>)(&SettingsShareSystemTweaks.GetCachedToggle5));
            SettingsShareSystemTweaks.AppCallTable = array;
        }

        /// <summary>
        /// Two slots that are meant to be used in order. Slot 0 turns a bool into a token, and slot
        /// 1 stores that token under a name on a JObject.
        /// </summary>
        private static unsafe void InitJsonWriteCalls()
        {
            IntPtr[] array = new IntPtr[2];
            array[0] = (IntPtr)((delegate*<bool, JToken>)(&SettingsShareSystemTweaks.ToToken));
            array[1] = (IntPtr)((delegate*<JObject, string, JToken, void>)(&SettingsShareSystemTweaks.SetProperty));
            SettingsShareSystemTweaks.JsonWriteCallTable = array;
        }

        /// <summary>
        /// Null until InitJsonWriteCalls runs.
        /// </summary>
        private static IntPtr[] JsonWriteCallTable;

        /// <summary>
        /// The StringComparison argument decides between ordinal, culture and case-insensitive
        /// matching. Two null strings compare equal, and null against any non-null string compares
        /// unequal.
        /// </summary>
        private static bool StringEquals(string a, string b, StringComparison c)
        {
            return string.Equals(a, b, c);
        }

        /// <summary>
        /// One slot. Comparisons go through it so the caller chooses the comparison mode at each
        /// call.
        /// </summary>
        private static unsafe void InitStringCalls()
        {
            IntPtr[] array = new IntPtr[1];
            array[0] = (IntPtr)((delegate*<string, string, StringComparison, bool>)(&SettingsShareSystemTweaks.StringEquals));
            SettingsShareSystemTweaks.StringCallTable = array;
        }

        /// <summary>
        /// The JObject indexer returns null when the property is missing, so a caller must check
        /// the token before passing it to ReadBool.
        /// </summary>
        private static JToken GetProperty(JObject a, string b)
        {
            return a[b];
        }

        /// <summary>
        /// Looks up the key on the token and converts the child to bool. A null token throws before
        /// any lookup happens.
        /// </summary>
        private static bool ReadBool(JToken a, object b)
        {
            return a.Value<bool>(b);
        }

        /// <summary>
        /// Runs the callback with the given flag. A null callback throws NullReferenceException.
        /// </summary>
        private static void InvokeToggle(Action<bool> a, bool b)
        {
            a(b);
        }

        /// <summary>
        /// Three slots that follow the read order: fetch a property, read it as bool, then pass
        /// that bool to a toggle callback.
        /// </summary>
        private static unsafe void InitJsonReadCalls()
        {
            IntPtr[] array = new IntPtr[3];
            array[0] = (IntPtr)((delegate*<JObject, string, JToken>)(&SettingsShareSystemTweaks.GetProperty));
            array[1] = (IntPtr)((delegate*<JToken, object, bool>)(&SettingsShareSystemTweaks.ReadBool));
            array[2] = (IntPtr)((delegate*<Action<bool>, bool, void>)(&SettingsShareSystemTweaks.InvokeToggle));
            SettingsShareSystemTweaks.JsonReadCallTable = array;
        }

        /// <summary>
        /// Null until InitStringCalls runs.
        /// </summary>
        private static IntPtr[] StringCallTable;

        /// <summary>
        /// Null until InitJsonReadCalls runs, which the static constructor does first.
        /// </summary>
        private static IntPtr[] JsonReadCallTable;

        [Serializable]
        private sealed partial class ToggleActions
        {
            /// <summary>
            /// Being static readonly, it can only be assigned during ToggleActions' own static
            /// initialization, and it stays fixed afterward.
            /// </summary>
            public static readonly SettingsShareSystemTweaks.ToggleActions Instance;

            /// <summary>
            /// These five public static fields are mutable. The outer GetCachedToggle methods read
            /// whatever value is stored at the moment of the call.
            /// </summary>
            public static Action<bool> CachedToggle1;

            public static Action<bool> CachedToggle2;

            public static Action<bool> CachedToggle3;

            public static Action<bool> CachedToggle4;

            public static Action<bool> CachedToggle5;

            /// <summary>
            /// Holds the pointer to CreateInstance once InitConstructorCalls has run.
            /// </summary>
            private static IntPtr[] ConstructorCallTable;

            /// <summary>
            /// Holds one pointer once InitCallbackCalls has run. Its target takes an object and
            /// returns nothing.
            /// </summary>
            private static IntPtr[] CallbackCallTable;

            /// <summary>
            /// Returns a new instance on every call and does not touch Instance.
            /// </summary>
            private static SettingsShareSystemTweaks.ToggleActions CreateInstance()
            {
                return new SettingsShareSystemTweaks.ToggleActions();
            }

            /// <summary>
            /// A single-slot table, so index 0 is the only valid read.
            /// </summary>
            private static unsafe void InitConstructorCalls()
            {
                IntPtr[] array = new IntPtr[1];
                array[0] = (IntPtr)((delegate*<SettingsShareSystemTweaks.ToggleActions>)(&SettingsShareSystemTweaks.ToggleActions.CreateInstance));
                SettingsShareSystemTweaks.ToggleActions.ConstructorCallTable = array;
            }

            /// <summary>
            /// The slot's target is TypeLoadExceptionHolderASSEMBLYFLAGSFRAMEWORK, stored as
            /// delegate*&lt;object, void&gt;.
            /// </summary>
            private static unsafe void InitCallbackCalls()
            {
                IntPtr[] array = new IntPtr[1];
                array[0] = (IntPtr)((delegate*<object, void>)(&SettingsShareSystemTweaks.ToggleActions.TypeLoadExceptionHolderASSEMBLYFLAGSFRAMEWORK));
                SettingsShareSystemTweaks.ToggleActions.CallbackCallTable = array;
            }

            /// <summary>
            /// Repeats the outer IsRecallPresent, so the Recall table can be filled from members of
            /// this nested type alone.
            /// </summary>
            private static bool IsRecallPresent()
            {
                return RecallSnapshotsOptimization.IsPresent();
            }

            /// <summary>
            /// Calls RecallSnapshotsOptimization.Apply directly, with no presence check in this
            /// wrapper.
            /// </summary>
            private static void ApplyRecall()
            {
                RecallSnapshotsOptimization.Apply();
            }

            /// <summary>
            /// Restoring goes through RestoreWindows, the counterpart of Apply on each optimization
            /// class.
            /// </summary>
            private static void RestoreRecall()
            {
                RecallSnapshotsOptimization.RestoreWindows();
            }

            /// <summary>
            /// Layout: 0 is the presence check, 1 applies and 2 restores. Tables without a presence
            /// check shift apply to 0 and restore to 1, so the same index means different actions
            /// in different tables.
            /// </summary>
            private static unsafe void InitRecallCalls()
            {
                IntPtr[] array = new IntPtr[3];
                array[0] = (IntPtr)((delegate*<bool>)(&SettingsShareSystemTweaks.ToggleActions.IsRecallPresent));
                array[1] = (IntPtr)((delegate*<void>)(&SettingsShareSystemTweaks.ToggleActions.ApplyRecall));
                array[2] = (IntPtr)((delegate*<void>)(&SettingsShareSystemTweaks.ToggleActions.RestoreRecall));
                SettingsShareSystemTweaks.ToggleActions.RecallCallTable = array;
            }

            private static void ApplyWidgets()
            {
                WidgetsNewsOptimization.Apply();
            }

            private static void RestoreWidgets()
            {
                WidgetsNewsOptimization.RestoreWindows();
            }

            /// <summary>
            /// Two slots only, because Widgets has no presence wrapper here. Slot 0 applies and
            /// slot 1 restores.
            /// </summary>
            private static unsafe void InitWidgetsCalls()
            {
                IntPtr[] array = new IntPtr[2];
                array[0] = (IntPtr)((delegate*<void>)(&SettingsShareSystemTweaks.ToggleActions.ApplyWidgets));
                array[1] = (IntPtr)((delegate*<void>)(&SettingsShareSystemTweaks.ToggleActions.RestoreWidgets));
                SettingsShareSystemTweaks.ToggleActions.WidgetsCallTable = array;
            }

            private static bool IsCopilotPresent()
            {
                return CopilotTaskbarOptimization.IsPresent();
            }

            private static void ApplyCopilot()
            {
                CopilotTaskbarOptimization.Apply();
            }

            private static void RestoreCopilot()
            {
                CopilotTaskbarOptimization.RestoreWindows();
            }

            /// <summary>
            /// Has the same three-slot layout as Recall: presence, apply, restore.
            /// </summary>
            private static unsafe void InitCopilotCalls()
            {
                IntPtr[] array = new IntPtr[3];
                array[0] = (IntPtr)((delegate*<bool>)(&SettingsShareSystemTweaks.ToggleActions.IsCopilotPresent));
                array[1] = (IntPtr)((delegate*<void>)(&SettingsShareSystemTweaks.ToggleActions.ApplyCopilot));
                array[2] = (IntPtr)((delegate*<void>)(&SettingsShareSystemTweaks.ToggleActions.RestoreCopilot));
                SettingsShareSystemTweaks.ToggleActions.CopilotCallTable = array;
            }

            private static void ApplySearchHighlights()
            {
                SearchHighlightsOptimization.Apply();
            }

            private static void RestoreSearchHighlights()
            {
                SearchHighlightsOptimization.RestoreWindows();
            }

            /// <summary>
            /// Two-slot layout like Widgets: apply at 0, restore at 1.
            /// </summary>
            private static unsafe void InitSearchHighlightsCalls()
            {
                IntPtr[] array = new IntPtr[2];
                array[0] = (IntPtr)((delegate*<void>)(&SettingsShareSystemTweaks.ToggleActions.ApplySearchHighlights));
                array[1] = (IntPtr)((delegate*<void>)(&SettingsShareSystemTweaks.ToggleActions.RestoreSearchHighlights));
                SettingsShareSystemTweaks.ToggleActions.SearchHighlightsCallTable = array;
            }

            private static void ApplyDeliveryOptimization()
            {
                DeliveryOptimizationP2P.Apply();
            }

            private static void RestoreDeliveryOptimization()
            {
                DeliveryOptimizationP2P.RestoreWindows();
            }

            /// <summary>
            /// Two-slot layout: apply DeliveryOptimizationP2P at 0, restore at 1.
            /// </summary>
            private static unsafe void InitDeliveryOptimizationCalls()
            {
                IntPtr[] array = new IntPtr[2];
                array[0] = (IntPtr)((delegate*<void>)(&SettingsShareSystemTweaks.ToggleActions.ApplyDeliveryOptimization));
                array[1] = (IntPtr)((delegate*<void>)(&SettingsShareSystemTweaks.ToggleActions.RestoreDeliveryOptimization));
                SettingsShareSystemTweaks.ToggleActions.DeliveryOptimizationCallTable = array;
            }

            /// <summary>
            /// Each of these five tables stays null until its Init method runs.
            /// </summary>
            private static IntPtr[] RecallCallTable;

            private static IntPtr[] WidgetsCallTable;

            private static IntPtr[] CopilotCallTable;

            private static IntPtr[] SearchHighlightsCallTable;

            private static IntPtr[] DeliveryOptimizationCallTable;
        }

        private sealed partial class TweakContext
        {
            /// <summary>
            /// Runs once, before the first TweakContext is created or any static member is used. It
            /// fills ten tweak tables and then the callback table, and each Init method sets only
            /// its own field.
            /// </summary>
            static TweakContext()
            {
                SettingsShareSystemTweaks.TweakContext.InitTransferLimitCalls();
                SettingsShareSystemTweaks.TweakContext.InitGameDvrCalls();
                SettingsShareSystemTweaks.TweakContext.InitGameModeCalls();
                SettingsShareSystemTweaks.TweakContext.InitFastStartupCalls();
                SettingsShareSystemTweaks.TweakContext.InitDriversCalls();
                SettingsShareSystemTweaks.TweakContext.InitLowerRamCalls();
                SettingsShareSystemTweaks.TweakContext.InitWindowsUpdateCalls();
                SettingsShareSystemTweaks.TweakContext.InitUserInterfaceCalls();
                SettingsShareSystemTweaks.TweakContext.InitPrivacyCalls();
                SettingsShareSystemTweaks.TweakContext.InitTelemetryCalls();
                SettingsShareSystemTweaks.TweakContext.InitCallbackCalls();
            }

            /// <summary>
            /// Single slot, pointing to FileExistsTransformer with the signature
            /// delegate*&lt;object, void&gt;.
            /// </summary>
            private static unsafe void InitCallbackCalls()
            {
                IntPtr[] array = new IntPtr[1];
                array[0] = (IntPtr)((delegate*<object, void>)(&SettingsShareSystemTweaks.TweakContext.FileExistsTransformer));
                SettingsShareSystemTweaks.TweakContext.CallbackCallTable = array;
            }

            /// <summary>
            /// All ten getters return the same opt field, so every tweak on one context uses one
            /// optimizer. If opt was never set, this returns null and the paired call then throws.
            /// </summary>
            private static optimizePRO GetOptimizerForTelemetry(SettingsShareSystemTweaks.TweakContext a)
            {
                return a.opt;
            }

            /// <summary>
            /// Same forwarding as the outer wrapper, repeated so that this nested type's tables
            /// point only to its own members.
            /// </summary>
            private static string CallBlockTelemetryHosts(optimizePRO a, string b, int c)
            {
                return a.BlockTelemetryHosts(b, c);
            }

            /// <summary>
            /// Two-slot layout used by every tweak table here. Slot 0 extracts the optimizer from
            /// the context, and slot 1 takes that optimizer plus the string, and for telemetry the
            /// int.
            /// </summary>
            private static unsafe void InitTelemetryCalls()
            {
                IntPtr[] array = new IntPtr[2];
                array[0] = (IntPtr)((delegate*<SettingsShareSystemTweaks.TweakContext, optimizePRO>)(&SettingsShareSystemTweaks.TweakContext.GetOptimizerForTelemetry));
                array[1] = (IntPtr)((delegate*<optimizePRO, string, int, string>)(&SettingsShareSystemTweaks.TweakContext.CallBlockTelemetryHosts));
                SettingsShareSystemTweaks.TweakContext.TelemetryCallTable = array;
            }

            private static optimizePRO GetOptimizerForPrivacy(SettingsShareSystemTweaks.TweakContext a)
            {
                return a.opt;
            }

            private static string CallFixPrivacySettings(optimizePRO a, string b, int c)
            {
                return a.FixPrivacySettings(b, c);
            }

            /// <summary>
            /// Privacy uses the three-argument form, like telemetry and user interface. The other
            /// seven tables use the string-only form.
            /// </summary>
            private static unsafe void InitPrivacyCalls()
            {
                IntPtr[] array = new IntPtr[2];
                array[0] = (IntPtr)((delegate*<SettingsShareSystemTweaks.TweakContext, optimizePRO>)(&SettingsShareSystemTweaks.TweakContext.GetOptimizerForPrivacy));
                array[1] = (IntPtr)((delegate*<optimizePRO, string, int, string>)(&SettingsShareSystemTweaks.TweakContext.CallFixPrivacySettings));
                SettingsShareSystemTweaks.TweakContext.PrivacyCallTable = array;
            }

            private static optimizePRO GetOptimizerForUserInterface(SettingsShareSystemTweaks.TweakContext a)
            {
                return a.opt;
            }

            private static string CallUserInterface(optimizePRO a, string b, int c)
            {
                return a.UserInterface(b, c);
            }

            private static unsafe void InitUserInterfaceCalls()
            {
                IntPtr[] array = new IntPtr[2];
                array[0] = (IntPtr)((delegate*<SettingsShareSystemTweaks.TweakContext, optimizePRO>)(&SettingsShareSystemTweaks.TweakContext.GetOptimizerForUserInterface));
                array[1] = (IntPtr)((delegate*<optimizePRO, string, int, string>)(&SettingsShareSystemTweaks.TweakContext.CallUserInterface));
                SettingsShareSystemTweaks.TweakContext.UserInterfaceCallTable = array;
            }

            private static optimizePRO GetOptimizerForWindowsUpdate(SettingsShareSystemTweaks.TweakContext a)
            {
                return a.opt;
            }

            private static string CallWindowsUpdateOpti(optimizePRO a, string b)
            {
                return a.WindowsUpdateOpti(b);
            }

            /// <summary>
            /// From here on, each table's slot 1 takes (optimizePRO, string) and returns the
            /// optimizer's string.
            /// </summary>
            private static unsafe void InitWindowsUpdateCalls()
            {
                IntPtr[] array = new IntPtr[2];
                array[0] = (IntPtr)((delegate*<SettingsShareSystemTweaks.TweakContext, optimizePRO>)(&SettingsShareSystemTweaks.TweakContext.GetOptimizerForWindowsUpdate));
                array[1] = (IntPtr)((delegate*<optimizePRO, string, string>)(&SettingsShareSystemTweaks.TweakContext.CallWindowsUpdateOpti));
                SettingsShareSystemTweaks.TweakContext.WindowsUpdateCallTable = array;
            }

            private static optimizePRO GetOptimizerForLowerRam(SettingsShareSystemTweaks.TweakContext a)
            {
                return a.opt;
            }

            private static string CallLowerRamUsage(optimizePRO a, string b)
            {
                return a.Regedit_LowerRamUsage(b);
            }

            private static unsafe void InitLowerRamCalls()
            {
                IntPtr[] array = new IntPtr[2];
                array[0] = (IntPtr)((delegate*<SettingsShareSystemTweaks.TweakContext, optimizePRO>)(&SettingsShareSystemTweaks.TweakContext.GetOptimizerForLowerRam));
                array[1] = (IntPtr)((delegate*<optimizePRO, string, string>)(&SettingsShareSystemTweaks.TweakContext.CallLowerRamUsage));
                SettingsShareSystemTweaks.TweakContext.LowerRamCallTable = array;
            }

            private static optimizePRO GetOptimizerForDrivers(SettingsShareSystemTweaks.TweakContext a)
            {
                return a.opt;
            }

            private static string CallAutomaticDrivers(optimizePRO a, string b)
            {
                return a.Regedit_AutomaticDrivers(b);
            }

            private static unsafe void InitDriversCalls()
            {
                IntPtr[] array = new IntPtr[2];
                array[0] = (IntPtr)((delegate*<SettingsShareSystemTweaks.TweakContext, optimizePRO>)(&SettingsShareSystemTweaks.TweakContext.GetOptimizerForDrivers));
                array[1] = (IntPtr)((delegate*<optimizePRO, string, string>)(&SettingsShareSystemTweaks.TweakContext.CallAutomaticDrivers));
                SettingsShareSystemTweaks.TweakContext.DriversCallTable = array;
            }

            private static optimizePRO GetOptimizerForFastStartup(SettingsShareSystemTweaks.TweakContext a)
            {
                return a.opt;
            }

            private static string CallFastStartup(optimizePRO a, string b)
            {
                return a.RedEdit_FastStartup(b);
            }

            /// <summary>
            /// Slot 1 calls RedEdit_FastStartup, which is spelled as declared on optimizePRO.
            /// </summary>
            private static unsafe void InitFastStartupCalls()
            {
                IntPtr[] array = new IntPtr[2];
                array[0] = (IntPtr)((delegate*<SettingsShareSystemTweaks.TweakContext, optimizePRO>)(&SettingsShareSystemTweaks.TweakContext.GetOptimizerForFastStartup));
                array[1] = (IntPtr)((delegate*<optimizePRO, string, string>)(&SettingsShareSystemTweaks.TweakContext.CallFastStartup));
                SettingsShareSystemTweaks.TweakContext.FastStartupCallTable = array;
            }

            private static optimizePRO GetOptimizerForGameMode(SettingsShareSystemTweaks.TweakContext a)
            {
                return a.opt;
            }

            private static string CallGameMode(optimizePRO a, string b)
            {
                return a.RedEdit_GameMode(b);
            }

            private static unsafe void InitGameModeCalls()
            {
                IntPtr[] array = new IntPtr[2];
                array[0] = (IntPtr)((delegate*<SettingsShareSystemTweaks.TweakContext, optimizePRO>)(&SettingsShareSystemTweaks.TweakContext.GetOptimizerForGameMode));
                array[1] = (IntPtr)((delegate*<optimizePRO, string, string>)(&SettingsShareSystemTweaks.TweakContext.CallGameMode));
                SettingsShareSystemTweaks.TweakContext.GameModeCallTable = array;
            }

            private static optimizePRO GetOptimizerForGameDvr(SettingsShareSystemTweaks.TweakContext a)
            {
                return a.opt;
            }

            private static string CallGameDvr(optimizePRO a, string b)
            {
                return a.RedEdit_GameDVR(b);
            }

            private static unsafe void InitGameDvrCalls()
            {
                IntPtr[] array = new IntPtr[2];
                array[0] = (IntPtr)((delegate*<SettingsShareSystemTweaks.TweakContext, optimizePRO>)(&SettingsShareSystemTweaks.TweakContext.GetOptimizerForGameDvr));
                array[1] = (IntPtr)((delegate*<optimizePRO, string, string>)(&SettingsShareSystemTweaks.TweakContext.CallGameDvr));
                SettingsShareSystemTweaks.TweakContext.GameDvrCallTable = array;
            }

            private static optimizePRO GetOptimizerForTransferLimit(SettingsShareSystemTweaks.TweakContext a)
            {
                return a.opt;
            }

            private static string CallTransferLimit(optimizePRO a, string b)
            {
                return a.RedEdit_TransferLimit(b);
            }

            /// <summary>
            /// The transfer-limit pair, filled first by the static constructor even though it is
            /// declared last.
            /// </summary>
            private static unsafe void InitTransferLimitCalls()
            {
                IntPtr[] array = new IntPtr[2];
                array[0] = (IntPtr)((delegate*<SettingsShareSystemTweaks.TweakContext, optimizePRO>)(&SettingsShareSystemTweaks.TweakContext.GetOptimizerForTransferLimit));
                array[1] = (IntPtr)((delegate*<optimizePRO, string, string>)(&SettingsShareSystemTweaks.TweakContext.CallTransferLimit));
                SettingsShareSystemTweaks.TweakContext.TransferLimitCallTable = array;
            }

            /// <summary>
            /// Null until InitCallbackCalls runs, which the static constructor does last.
            /// </summary>
            private static IntPtr[] CallbackCallTable;

            /// <summary>
            /// The one per-context state. It is public and mutable, and it is shared by all ten
            /// getter slots.
            /// </summary>
            public optimizePRO opt;

            /// <summary>
            /// Each of these ten tables holds a getter and a call for one tweak, and each is null
            /// until the static constructor fills it.
            /// </summary>
            private static IntPtr[] TelemetryCallTable;

            private static IntPtr[] PrivacyCallTable;

            private static IntPtr[] UserInterfaceCallTable;

            private static IntPtr[] WindowsUpdateCallTable;

            private static IntPtr[] LowerRamCallTable;

            private static IntPtr[] DriversCallTable;

            private static IntPtr[] FastStartupCallTable;

            private static IntPtr[] GameModeCallTable;

            private static IntPtr[] GameDvrCallTable;

            private static IntPtr[] TransferLimitCallTable;
        }
    }
}
