/*
 * Static one-line wrappers around WMI queries, process launching, task waiting, string checks,
 * trial-time arithmetic, settings storage and members of Functions and App used for hardware-ID
 * and trial checks, gathered into arrays of unmanaged function pointers. Each initializer method
 * allocates one nint array field and stores each wrapper's address at a fixed index, cast through
 * a delegate* type that matches that wrapper's exact signature. A table holds only zeros until its
 * initializer has run, so the initializer must be called before any slot of that array is read. A
 * reader must cast a slot back to the same delegate* signature it was stored with, because a
 * mismatched function-pointer call is not checked by the compiler or the runtime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using lanneren.Core.Compat;
using lanneren.Engine.Management;
using lanneren.Services;

namespace lanneren.Engine
{
    public partial class Functions
    {
        /// <summary>
        /// Passes the int straight to TryFingerPrints;
        /// IsCompatibilityBehaviorDefinedAsymmetricKeyExchangeFormatter further down wraps the same
        /// call under another name.
        /// </summary>
        private static FingerPrintTrio getWindowWidthCommonStartup(int a) => TryFingerPrints(a);
        /// <summary>
        /// Taking the trio by ref reads the caller's own variable rather than a copy passed in.
        /// </summary>
        private static string InlineTypeIDispatchImplAttribute(ref FingerPrintTrio a) => a.Core;

        private static string AMToPointer(Functions a, string b) => a.CleanOutput(b);

        private static bool KeysGetCallType(Functions a, string b) => a.IsInvalidHwid(b);

        private static bool NativeRVAISTOREENUMASSEMBLIESFLAGS(Functions a, string b) => a.IsInvalidHwid(b);

        private static string YearSpaceTrustedCredentialManagerAccess(Functions a, string b) => a.CleanOutput(b);

        /// <summary>
        /// The first argument is the text and the second is the pattern, so regex metacharacters in
        /// the second argument are interpreted; a malformed pattern throws ArgumentException.
        /// </summary>
        private static bool BelowNormalStackBasedReturnMessage(string a, string b) => System.Text.RegularExpressions.Regex.IsMatch(a, b);

        /// <summary>
        /// Builds a three-slot table: an invalid-HWID check, an output cleaner and a regex match,
        /// each cast to its own pointer signature.
        /// </summary>
        private static unsafe void CMSASSEMBLYREFERENCEDEPENDENTASSEMBLYFLAGALLOWDELAYEDBINDINGCLRIKeyValuePairImpl()
        {
            MngdRefCustomMarshalerdwLowDateTime = new nint[3];
            MngdRefCustomMarshalerdwLowDateTime[0] = (nint)(delegate*<Functions, string, bool>)(&NativeRVAISTOREENUMASSEMBLIESFLAGS);
            MngdRefCustomMarshalerdwLowDateTime[1] = (nint)(delegate*<Functions, string, string>)(&YearSpaceTrustedCredentialManagerAccess);
            MngdRefCustomMarshalerdwLowDateTime[2] = (nint)(delegate*<string, string, bool>)(&BelowNormalStackBasedReturnMessage);
        }

        /// <summary>
        /// The argument is a WMI query string; building the searcher does not run the query, which
        /// first happens when Get is called on it.
        /// </summary>
        private static ManagementObjectSearcher AssemblyRequestpermissionSetIDSupportsLastError(string a) => new ManagementObjectSearcher(a);

        /// <summary>
        /// Returns the searcher's own options object, not a copy, so a timeout set on it through
        /// the ManagementOptions setter (EnumerationOptions derives from ManagementOptions) applies
        /// to that searcher's next Get.
        /// </summary>
        private static EnumerationOptions exceptionQCerHashtable(ManagementObjectSearcher a) => a.Options;

        /// <summary>
        /// Can raise a value to a floor; for example a requested 200 ms against a floor of 1500
        /// gives Math.Max(200, 1500) = 1500.
        /// </summary>
        private static int PrincipalPermissionEventTags(int a, int b) => Math.Max(a, b);

        /// <summary>
        /// Takes a double, so fractions are kept: 2500.0 gives a span of 2.5 seconds.
        /// </summary>
        private static TimeSpan LegalBlockSizesMissingSatelliteAssemblyException(double a) => TimeSpan.FromMilliseconds(a);

        private static void IsOutputRedirectedGetMaxByteCount(ManagementOptions a, TimeSpan b) => a.Timeout = b;

        /// <summary>
        /// Runs the query and returns the result collection, which is then walked with the
        /// enumerator wrappers below.
        /// </summary>
        private static ManagementObjectCollection IsAnonymousUCOMIEnumConnectionPoints(ManagementObjectSearcher a) => a.Get();

        private static ManagementObjectCollection.ManagementObjectEnumerator UnsafeRegisterWaitForSingleObjectscode(ManagementObjectCollection a) => a.GetEnumerator();

        /// <summary>
        /// Current is only meaningful after MoveNext has returned true; reading it before the first
        /// MoveNext or after the end is not valid.
        /// </summary>
        private static ManagementBaseObject ResourceManagerManifestResourceAccessDeniedListToBindableVectorAdapter(ManagementObjectCollection.ManagementObjectEnumerator a) => a.Current;

        /// <summary>
        /// Reads a property by name; a property that exists but has no value yields null, and
        /// calling ToString through the next wrapper on that null throws NullReferenceException.
        /// </summary>
        private static object ToOACurrencyFromCanceled(ManagementBaseObject a, string b) => a[b];

        private static string CancellationTokenSetCurrentThreadActivityId(object a) => a.ToString();

        /// <summary>
        /// Supplies string.Empty through a table slot; together with the whitespace check below,
        /// such a result counts as blank.
        /// </summary>
        private static string ReturnValueMonitoringIsEnabled() => string.Empty;

        /// <summary>
        /// True for null, for "" and for whitespace-only text such as "  \r\n".
        /// </summary>
        private static bool ResourceExposureAttributeIsUnicodeClass(string a) => string.IsNullOrWhiteSpace(a);

        /// <summary>
        /// Strips leading and trailing whitespace only: "  ABC-01 \r\n" becomes "ABC-01", while
        /// inner spaces stay.
        /// </summary>
        private static string AssemblyConfigurationAttributeSpecificCultures(string a) => a.Trim();

        /// <summary>
        /// Three Dispose wrappers follow: this one is typed for a single result object, and the two
        /// IDisposable ones fit the collection, the enumerator or the searcher.
        /// </summary>
        private static void GetSecondRemotingMethodCachedData(ManagementBaseObject a) => a.Dispose();

        private static void XSPersianEra(IDisposable a) => a.Dispose();

        private static void InverseGetString(IDisposable a) => a.Dispose();

        /// <summary>
        /// Returns false once the results are exhausted, and already on the first call when the
        /// query matched nothing.
        /// </summary>
        private static bool getEnabledIsLeapMonth(ManagementObjectCollection.ManagementObjectEnumerator a) => a.MoveNext();

        /// <summary>
        /// Builds the seventeen-slot table whose slots cover one WMI read step by step: create the
        /// searcher, get and time-limit its options, run the query, enumerate, read a property,
        /// turn it into text, test and trim it, and dispose of each object.
        /// </summary>
        private static unsafe void BarrierPhaseFinishedHASHVALUE()
        {
            TaskScheduledBindReferenceToAssemblyIdentity = new nint[17];
            TaskScheduledBindReferenceToAssemblyIdentity[0] = (nint)(delegate*<string, ManagementObjectSearcher>)(&AssemblyRequestpermissionSetIDSupportsLastError);
            TaskScheduledBindReferenceToAssemblyIdentity[1] = (nint)(delegate*<ManagementObjectSearcher, EnumerationOptions>)(&exceptionQCerHashtable);
            TaskScheduledBindReferenceToAssemblyIdentity[2] = (nint)(delegate*<int, int, int>)(&PrincipalPermissionEventTags);
            TaskScheduledBindReferenceToAssemblyIdentity[3] = (nint)(delegate*<double, TimeSpan>)(&LegalBlockSizesMissingSatelliteAssemblyException);
            TaskScheduledBindReferenceToAssemblyIdentity[4] = (nint)(delegate*<ManagementOptions, TimeSpan, void>)(&IsOutputRedirectedGetMaxByteCount);
            TaskScheduledBindReferenceToAssemblyIdentity[5] = (nint)(delegate*<ManagementObjectSearcher, ManagementObjectCollection>)(&IsAnonymousUCOMIEnumConnectionPoints);
            TaskScheduledBindReferenceToAssemblyIdentity[6] = (nint)(delegate*<ManagementObjectCollection, ManagementObjectCollection.ManagementObjectEnumerator>)(&UnsafeRegisterWaitForSingleObjectscode);
            TaskScheduledBindReferenceToAssemblyIdentity[7] = (nint)(delegate*<ManagementObjectCollection.ManagementObjectEnumerator, ManagementBaseObject>)(&ResourceManagerManifestResourceAccessDeniedListToBindableVectorAdapter);
            TaskScheduledBindReferenceToAssemblyIdentity[8] = (nint)(delegate*<ManagementBaseObject, string, object>)(&ToOACurrencyFromCanceled);
            TaskScheduledBindReferenceToAssemblyIdentity[9] = (nint)(delegate*<object, string>)(&CancellationTokenSetCurrentThreadActivityId);
            TaskScheduledBindReferenceToAssemblyIdentity[10] = (nint)(delegate*<string>)(&ReturnValueMonitoringIsEnabled);
            TaskScheduledBindReferenceToAssemblyIdentity[11] = (nint)(delegate*<string, bool>)(&ResourceExposureAttributeIsUnicodeClass);
            TaskScheduledBindReferenceToAssemblyIdentity[12] = (nint)(delegate*<string, string>)(&AssemblyConfigurationAttributeSpecificCultures);
            TaskScheduledBindReferenceToAssemblyIdentity[13] = (nint)(delegate*<ManagementBaseObject, void>)(&GetSecondRemotingMethodCachedData);
            TaskScheduledBindReferenceToAssemblyIdentity[14] = (nint)(delegate*<ManagementObjectCollection.ManagementObjectEnumerator, bool>)(&getEnabledIsLeapMonth);
            TaskScheduledBindReferenceToAssemblyIdentity[15] = (nint)(delegate*<IDisposable, void>)(&XSPersianEra);
            TaskScheduledBindReferenceToAssemblyIdentity[16] = (nint)(delegate*<IDisposable, void>)(&InverseGetString);
        }

        /// <summary>
        /// Hands out the Func&lt;FingerPrintTrio&gt; stored in a static member, so it can be run on
        /// the thread pool by the Task.Run wrapper below.
        /// </summary>
        private static Func<FingerPrintTrio> getFieldTypesProvideAppDomainEvidence() => djz.yyk;

        private static djz PauseTypeNameNative() => djz.yyg;

        /// <summary>
        /// Task.Run queues the function on the thread pool and returns at once with a task for its
        /// result.
        /// </summary>
        private static Task<FingerPrintTrio> DynamicILInfogetDefaultString(Func<FingerPrintTrio> a) => Task.Run(a);

        /// <summary>
        /// Returns false when the timeout elapses first, without cancelling the task, which keeps
        /// running; a faulted task makes Wait throw AggregateException, and a timeout of -1 waits
        /// without limit.
        /// </summary>
        private static bool NormalizationUnicodeClass(Task a, int b) => a.Wait(b);

        /// <summary>
        /// Result blocks until the task finishes and wraps any failure in AggregateException, so it
        /// is read only after a successful wait to avoid an unbounded block.
        /// </summary>
        private static FingerPrintTrio LUNARETOROKUYOUIInternalMessage(Task<FingerPrintTrio> a) => a.Result;

        /// <summary>
        /// The three setters take the trio by ref so the assignment lands in the caller's variable;
        /// if FingerPrintTrio is a value type, a by-value parameter would change only a copy.
        /// </summary>
        private static void TypeLibVarAttributeIContributeObjectSink(ref FingerPrintTrio a, string b) => a.NoGpu = b;

        private static void putSubscriptionIdAssemblyDelaySignAttribute(ref FingerPrintTrio a, string b) => a.Core = b;

        private static void TrySetResultCCPASCAL(ref FingerPrintTrio a, string b) => a.Legacy = b;

        private static FingerPrintTrio IsCompatibilityBehaviorDefinedAsymmetricKeyExchangeFormatter(int a) => TryFingerPrints(a);

        /// <summary>
        /// Array.Empty returns a shared cached instance, so repeated calls allocate nothing.
        /// </summary>
        private static string[] BindToMethodCausalityTracer() => Array.Empty<string>();

        private static List<string> getDocumentTypeSortVersion(Functions a) => a.GetHwidCandidates();

        /// <summary>
        /// Returns the first candidate the predicate accepts, or null when the sequence is empty or
        /// nothing matches.
        /// </summary>
        private static string SEPEndgetIsTerminating(System.Collections.Generic.IEnumerable<string> a, Func<string, bool> b) => Enumerable.FirstOrDefault(a, b);

        private static string getApplicationManifestBytesIsMethodSpec(ref FingerPrintTrio a) => a.Legacy;

        private static string DispatchChannelSinkProviderNaNSymbol(ref FingerPrintTrio a) => a.NoGpu;

        private static string UnmgdKeyedCollection(ref FingerPrintTrio a) => a.Core;

        /// <summary>
        /// Forwards the five strings and the sequence to HwidAnchorStore.PersistLocal in the same
        /// order, so the argument positions must match that method's parameters.
        /// </summary>
        private static void SXXTypeSpec(string a, string b, string c, string d, string e, System.Collections.Generic.IEnumerable<string> f) => HwidAnchorStore.PersistLocal(a, b, c, d, e, f);

        private static dkl GetEraInitblk() => new dkl();

        /// <summary>
        /// The first argument is the program to run and the second its whole command-line argument
        /// string.
        /// </summary>
        private static ProcessStartInfo YeartoTimeSpanFormat(string a, string b) => new ProcessStartInfo(a, b);

        /// <summary>
        /// UseShellExecute has to be false for standard output or error to be redirected; otherwise
        /// Process.Start throws InvalidOperationException.
        /// </summary>
        private static void InsertMethodBuilder(ProcessStartInfo a, bool b) => a.UseShellExecute = b;

        /// <summary>
        /// With output redirected, a child that writes more than the pipe buffer holds blocks until
        /// someone reads it, which is why reading can be moved onto a pool thread through the
        /// Task.Run wrapper below.
        /// </summary>
        private static void getCalendarWeekRuleNormalizationForm(ProcessStartInfo a, bool b) => a.RedirectStandardOutput = b;

        private static void RegisterObjectBoundIHashCodeProvider(ProcessStartInfo a, bool b) => a.RedirectStandardError = b;

        private static void PropertyTypeGetMemberRefProps(ProcessStartInfo a, bool b) => a.CreateNoWindow = b;

        /// <summary>
        /// Process.Start can return null when no new process is started, so the result needs a null
        /// check before use.
        /// </summary>
        private static Process BaseChannelObjectWithPropertiesAddOnLogSwitchLevel(ProcessStartInfo a) => Process.Start(a);

        /// <summary>
        /// Reads the process field of the object created by GetEraInitblk.
        /// </summary>
        private static Process RemotingFieldCachedDataOpenNamespace(dkl a) => a.process;

        private static Task<string> getErrorsAggressiveInlining(Func<string> a) => Task.Run(a);

        /// <summary>
        /// Returns false if the process is still running when the timeout expires; the Kill wrapper
        /// below can then end it.
        /// </summary>
        private static bool getIsSpecialNamegetBodyName(Process a, int b) => a.WaitForExit(b);

        private static void CleanupUnusedObjectsInCurrentContextIncreaseBasePriority(Process a) => a.Kill();

        /// <summary>
        /// Returns true only if every task finished within the timeout; a faulted or cancelled task
        /// makes it throw AggregateException instead.
        /// </summary>
        private static bool AccountSchemaAdminsSidgetInvalidCultureId(Task[] a, int b) => Task.WaitAll(a, b);

        /// <summary>
        /// Checking for TaskStatus.RanToCompletion before reading Result avoids both blocking and
        /// the AggregateException of a failed task.
        /// </summary>
        private static TaskStatus EraInfogetOffendingNumber(Task a) => a.Status;

        private static string setNamespaceLPUTFStr(Task<string> a) => a.Result;

        /// <summary>
        /// Unlike the whitespace check above, this returns false for "  ", so whitespace-only
        /// output counts as present here.
        /// </summary>
        private static bool WINFILEATTRIBUTEDATACodePageDataItem(string a) => string.IsNullOrEmpty(a);

        /// <summary>
        /// Plain ordinal replacement of every occurrence; an empty search string throws
        /// ArgumentException and a null replacement deletes the matches.
        /// </summary>
        private static string TBStrValueTypeFixupInfo(string a, string b, string c) => a.Replace(b, c);

        private static string getIsJITTrackingEnabledGetInterfaceMap(string a) => a.Trim();

        private static string ArgumentItemNotExistIntegerIds(Functions a, string b) => a.CleanOutput(b);

        private static void SoapMethodAttributeAddTicks(IDisposable a) => a.Dispose();

        /// <summary>
        /// Builds the twenty-slot table for running an external command: create the start info, set
        /// its four flags, start it, read the output on a task, wait with a timeout, kill on
        /// overrun, and then check, clean and trim the text.
        /// </summary>
        private static unsafe void GenericComparerSerialize()
        {
            SelfRelativegetGenericTypeParameters = new nint[20];
            SelfRelativegetGenericTypeParameters[0] = (nint)(delegate*<dkl>)(&GetEraInitblk);
            SelfRelativegetGenericTypeParameters[1] = (nint)(delegate*<string, string, ProcessStartInfo>)(&YeartoTimeSpanFormat);
            SelfRelativegetGenericTypeParameters[2] = (nint)(delegate*<ProcessStartInfo, bool, void>)(&InsertMethodBuilder);
            SelfRelativegetGenericTypeParameters[3] = (nint)(delegate*<ProcessStartInfo, bool, void>)(&getCalendarWeekRuleNormalizationForm);
            SelfRelativegetGenericTypeParameters[4] = (nint)(delegate*<ProcessStartInfo, bool, void>)(&RegisterObjectBoundIHashCodeProvider);
            SelfRelativegetGenericTypeParameters[5] = (nint)(delegate*<ProcessStartInfo, bool, void>)(&PropertyTypeGetMemberRefProps);
            SelfRelativegetGenericTypeParameters[6] = (nint)(delegate*<ProcessStartInfo, Process>)(&BaseChannelObjectWithPropertiesAddOnLogSwitchLevel);
            SelfRelativegetGenericTypeParameters[7] = (nint)(delegate*<dkl, Process>)(&RemotingFieldCachedDataOpenNamespace);
            SelfRelativegetGenericTypeParameters[9] = (nint)(delegate*<Func<string>, Task<string>>)(&getErrorsAggressiveInlining);
            SelfRelativegetGenericTypeParameters[10] = (nint)(delegate*<Process, int, bool>)(&getIsSpecialNamegetBodyName);
            SelfRelativegetGenericTypeParameters[11] = (nint)(delegate*<Process, void>)(&CleanupUnusedObjectsInCurrentContextIncreaseBasePriority);
            SelfRelativegetGenericTypeParameters[12] = (nint)(delegate*<Task[], int, bool>)(&AccountSchemaAdminsSidgetInvalidCultureId);
            SelfRelativegetGenericTypeParameters[13] = (nint)(delegate*<Task, TaskStatus>)(&EraInfogetOffendingNumber);
            SelfRelativegetGenericTypeParameters[14] = (nint)(delegate*<Task<string>, string>)(&setNamespaceLPUTFStr);
            SelfRelativegetGenericTypeParameters[15] = (nint)(delegate*<string, bool>)(&WINFILEATTRIBUTEDATACodePageDataItem);
            SelfRelativegetGenericTypeParameters[16] = (nint)(delegate*<string, string, string, string>)(&TBStrValueTypeFixupInfo);
            SelfRelativegetGenericTypeParameters[17] = (nint)(delegate*<string, string>)(&getIsJITTrackingEnabledGetInterfaceMap);
            SelfRelativegetGenericTypeParameters[18] = (nint)(delegate*<Functions, string, string>)(&ArgumentItemNotExistIntegerIds);
            SelfRelativegetGenericTypeParameters[19] = (nint)(delegate*<IDisposable, void>)(&SoapMethodAttributeAddTicks);
        }

        private static string RestoreHString(string a, string b, string c) => a.Replace(b, c);

        private static string AltEnableJITcompileOptimizer(string a) => a.Trim();

        /// <summary>
        /// Two-slot table for replacing text and trimming the result.
        /// </summary>
        private static unsafe void GrovelForResourceSetIsCancellationRequested()
        {
            GetConnectionPointContainergetMajor = new nint[2];
            GetConnectionPointContainergetMajor[0] = (nint)(delegate*<string, string, string, string>)(&RestoreHString);
            GetConnectionPointContainergetMajor[1] = (nint)(delegate*<string, string>)(&AltEnableJITcompileOptimizer);
        }

        private static bool schedulerGetCOMIUnknown(string a) => string.IsNullOrWhiteSpace(a);

        private static string getEventHandleIntPtrtail(Functions a, string b) => a.CleanOutput(b);

        private static bool SetCOMIUnknownhashcoll(string a) => string.IsNullOrEmpty(a);

        /// <summary>
        /// Lowercasing first makes the ordinal, case-sensitive Contains below match regardless of
        /// case: "ABC-01".ToLowerInvariant().Contains("abc") is true, while
        /// "ABC-01".Contains("abc") is false.
        /// </summary>
        private static string setXmlFieldOrderOriginalIssuerEqualsIssuer(string a) => a.ToLowerInvariant();

        private static bool InvokeMembersetViewAccessControl(string a, string b) => (a.Contains(b));

        /// <summary>
        /// Five-slot table: a blank test, output cleaning, an empty test, invariant lowercasing and
        /// a substring test.
        /// </summary>
        private static unsafe void FalseUseSalt()
        {
            GetRuntimeMethodYear = new nint[5];
            GetRuntimeMethodYear[0] = (nint)(delegate*<string, bool>)(&schedulerGetCOMIUnknown);
            GetRuntimeMethodYear[1] = (nint)(delegate*<Functions, string, string>)(&getEventHandleIntPtrtail);
            GetRuntimeMethodYear[2] = (nint)(delegate*<string, bool>)(&SetCOMIUnknownhashcoll);
            GetRuntimeMethodYear[3] = (nint)(delegate*<string, string>)(&setXmlFieldOrderOriginalIssuerEqualsIssuer);
            GetRuntimeMethodYear[4] = (nint)(delegate*<string, string, bool>)(&InvokeMembersetViewAccessControl);
        }

        private static string ByRefToByte(Functions a, string b) => a.CleanOutput(b);

        private static bool SecurityRuntimeProcessorArchitectureIA(string a) => string.IsNullOrEmpty(a);

        private static string PercentDecimalSeparatorDecoderExceptionFallback(Functions a, string b) => a.CleanOutput(b);

        /// <summary>
        /// The StringComparison argument decides case handling: with OrdinalIgnoreCase, "abc" and
        /// "ABC" are equal; two nulls compare equal and null against text does not.
        /// </summary>
        private static bool SucceededConfiguration(string a, string b, StringComparison c) => String.Equals(a, b, c);

        /// <summary>
        /// Four-slot table of output cleaning, an empty test and a comparison whose case rule the
        /// caller chooses.
        /// </summary>
        private static unsafe void ReadBytesObjectNullMultiple()
        {
            PARAMFLAGgetTask = new nint[4];
            PARAMFLAGgetTask[0] = (nint)(delegate*<Functions, string, string>)(&ByRefToByte);
            PARAMFLAGgetTask[1] = (nint)(delegate*<string, bool>)(&SecurityRuntimeProcessorArchitectureIA);
            PARAMFLAGgetTask[2] = (nint)(delegate*<Functions, string, string>)(&PercentDecimalSeparatorDecoderExceptionFallback);
            PARAMFLAGgetTask[3] = (nint)(delegate*<string, string, StringComparison, bool>)(&SucceededConfiguration);
        }

        private static bool ApplicationIsolationByMachineCompatibleFrameworksData(Functions a, string b) => a.IsEmptyOrCommandError(b);

        private static bool SystemOperatorgetCounterSection(Functions a, string b) => a.IsPlaceholderUuid(b);

        /// <summary>
        /// Two-slot table holding the command-error check and the placeholder-UUID check on
        /// Functions.
        /// </summary>
        private static unsafe void CoClassAttributeFileEntryFieldId()
        {
            getIsApplicationTrustedToRunFrameworkDisplayName = new nint[2];
            getIsApplicationTrustedToRunFrameworkDisplayName[0] = (nint)(delegate*<Functions, string, bool>)(&ApplicationIsolationByMachineCompatibleFrameworksData);
            getIsApplicationTrustedToRunFrameworkDisplayName[1] = (nint)(delegate*<Functions, string, bool>)(&SystemOperatorgetCounterSection);
        }

        /// <summary>
        /// Starts FreeApiLoginAsync and returns its task without awaiting it.
        /// </summary>
        private static Task getDirectoryBeginEndAwaitableAdapter(Functions a) => a.FreeApiLoginAsync();

        /// <summary>
        /// With false, the continuation does not resume on the captured synchronization context.
        /// </summary>
        private static System.Runtime.CompilerServices.ConfiguredTaskAwaitable InTypeMaskRuntimeMethodInfoStub(Task a, bool b) => a.ConfigureAwait(b);

        /// <summary>
        /// The awaitable is taken by ref, so the awaiter comes from the caller's own variable.
        /// </summary>
        private static System.Runtime.CompilerServices.ConfiguredTaskAwaitable.ConfiguredTaskAwaiter WorkItemsetShortTimePattern(ref System.Runtime.CompilerServices.ConfiguredTaskAwaitable a) => a.GetAwaiter();

        /// <summary>
        /// GetResult blocks until the task finishes and rethrows its first exception directly
        /// rather than wrapped in AggregateException.
        /// </summary>
        private static void SerializationMaskCryptAcquireContextFlags(ref System.Runtime.CompilerServices.ConfiguredTaskAwaitable.ConfiguredTaskAwaiter a) => a.GetResult();

        private static bool setLoaderOptimizationRSAEncryptionPadding() => UserDataVault.HasTestIni();

        private static string ShrSetAt() => UserDataVault.ReadTestIni();

        /// <summary>
        /// String == is ordinal and null-safe: two nulls are equal, and null against any text is
        /// not.
        /// </summary>
        private static bool QueryValuesTypeLoadExceptionHolder(string a, string b) => a == b;

        /// <summary>
        /// Three-slot table: whether the test ini exists, its contents and an equality test.
        /// </summary>
        private static unsafe void InvalidCallLeaseManager()
        {
            EraInfogetISOCurrencySymbol = new nint[3];
            EraInfogetISOCurrencySymbol[0] = (nint)(delegate*<bool>)(&setLoaderOptimizationRSAEncryptionPadding);
            EraInfogetISOCurrencySymbol[1] = (nint)(delegate*<string>)(&ShrSetAt);
            EraInfogetISOCurrencySymbol[2] = (nint)(delegate*<string, string, bool>)(&QueryValuesTypeLoadExceptionHolder);
        }

        /// <summary>
        /// The form dictionary starts empty; the Add wrapper below fills it one field at a time.
        /// </summary>
        private static Dictionary<string, string> HijriAdjustmentCustomQueryInterfaceResult() => new();

        /// <summary>
        /// Add throws ArgumentException on a duplicate key and ArgumentNullException on a null key,
        /// so each field name may be added only once.
        /// </summary>
        private static void IEnumSTORECATEGORYINSTANCEsetGuid(Dictionary<string, string> a, string b, string c) => a.Add(b, c);

        private static string HConsoleModifiers(Functions a) => a.mysql_api_login;

        private static string getNextSinkmessage(Functions a) => a.mysql_api_pass;

        private static string ConstrainedActivatedServiceTypeEntry(Functions a) => a.mysql_api_hash;

        private static string ManagedToNativeComInteropStubAttributegetAceFlags(Functions a) => a.GetHwid();

        private static List<string> VTFILETIMESerializableAttribute(Functions a, string b) => a.BuildTrialHwidLookup(b);

        /// <summary>
        /// Joins with the separator between items only: "," with {"a","b"} gives "a,b", one item
        /// gives that item alone, and none gives "".
        /// </summary>
        private static string getGenericTypeArgumentsGetSecurityDescriptorBinaryForm(string a, System.Collections.Generic.IEnumerable<string> b) => string.Join(a, b);

        private static string ByteCapacitySetScopeRange(Functions a) => a.mysql_api_url;

        private static string SetHeadersRequireSecObject(Functions a, string b, Dictionary<string, string> c) => a.PostRequest(b, c);

        /// <summary>
        /// Ten-slot table covering one form post: create and fill the dictionary, read the
        /// mysql_api_login, mysql_api_pass, mysql_api_hash and mysql_api_url fields, get the HWID
        /// and the trial lookup list, join it and send it through PostRequest.
        /// </summary>
        private static unsafe void TYPEFLAGFCANCREATEIgnorableSymbol()
        {
            FailContinueFilterAssignDelegate = new nint[10];
            FailContinueFilterAssignDelegate[0] = (nint)(delegate*<Dictionary<string, string>>)(&HijriAdjustmentCustomQueryInterfaceResult);
            FailContinueFilterAssignDelegate[1] = (nint)(delegate*<Dictionary<string, string>, string, string, void>)(&IEnumSTORECATEGORYINSTANCEsetGuid);
            FailContinueFilterAssignDelegate[2] = (nint)(delegate*<Functions, string>)(&HConsoleModifiers);
            FailContinueFilterAssignDelegate[3] = (nint)(delegate*<Functions, string>)(&getNextSinkmessage);
            FailContinueFilterAssignDelegate[4] = (nint)(delegate*<Functions, string>)(&ConstrainedActivatedServiceTypeEntry);
            FailContinueFilterAssignDelegate[5] = (nint)(delegate*<Functions, string>)(&ManagedToNativeComInteropStubAttributegetAceFlags);
            FailContinueFilterAssignDelegate[6] = (nint)(delegate*<Functions, string, List<string>>)(&VTFILETIMESerializableAttribute);
            FailContinueFilterAssignDelegate[7] = (nint)(delegate*<string, System.Collections.Generic.IEnumerable<string>, string>)(&getGenericTypeArgumentsGetSecurityDescriptorBinaryForm);
            FailContinueFilterAssignDelegate[8] = (nint)(delegate*<Functions, string>)(&ByteCapacitySetScopeRange);
            FailContinueFilterAssignDelegate[9] = (nint)(delegate*<Functions, string, Dictionary<string, string>, string>)(&SetHeadersRequireSecObject);
        }

        private static bool getTextInfoIIDIEnumSTOREASSEMBLY(string a) => string.IsNullOrWhiteSpace(a);

        private static string XmlFieldOrderOptionClass(string a) => a.Trim();

        private static bool getDisplayNameIsTerminating(string a, string b) => a == b;

        /// <summary>
        /// Forwards to LicenseOfflineGuard.TryParseServerDate; on false the out value is not a
        /// usable date.
        /// </summary>
        private static bool RevertAllReleaseVarDesc(string dateStr, out DateTime d) =>
            LicenseOfflineGuard.TryParseServerDate(dateStr, out d);

        /// <summary>
        /// Reads the server date text through GetCurretnServerDate.
        /// </summary>
        private static string getPrivilegeNameXmlNamespaceEncoder(Functions a) => a.GetCurretnServerDate();

        private static bool CrossAppDomainGetParamCustData(out DateTime d) =>
            LicenseOfflineGuard.TryGetTrustedUtc(out d);

        /// <summary>
        /// Left minus right, so the result is negative when the right time is later: 10:00 minus
        /// 09:30 gives 00:30.
        /// </summary>
        private static TimeSpan getUIFamilyCodePageSetThrowOnRelative(DateTime leftTime, DateTime rightTime) => leftTime - rightTime;

        private static TimeSpan getStateMachineTypeInternalOptionsMask() => TrialUpsellService.TotalTrialDuration;

        /// <summary>
        /// A strict comparison: a span exactly equal to the limit returns false.
        /// </summary>
        private static bool MayCorruptAppDomainDays(TimeSpan Days, TimeSpan j) => Days > j;

        private static bool NegateTag(string a) => string.IsNullOrWhiteSpace(a);

        private static string AuditRuleRSACspObject(string a) => a.Trim();

        /// <summary>
        /// Invariant culture makes parsing independent of the user's regional settings.
        /// </summary>
        private static System.Globalization.CultureInfo ReadOnlyDictionaryCancellationToken() => System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Succeeds only when the text matches the format exactly; on failure it returns false and
        /// the out value is DateTime.MinValue.
        /// </summary>
        private static bool GetTypeLibVersionForAssemblyPARAMFLAGFLCID(string a, string b, IFormatProvider c, System.Globalization.DateTimeStyles d, out DateTime e) => DateTime.TryParseExact(a, b, c, d, out e);

        private static int ProgressStaticsSavePolicy(ref DateTime a) => a.Year;

        private static bool CryptDeriveKeyRecent() => UserDataVault.HasTestIni();

        private static string IsAmbiguousTimeFirstDay() => UserDataVault.ReadTestIni();

        private static bool MetadataSectionHashAlgorithmGetMonthsInYear(string a, string b) => a == b;

        /// <summary>
        /// Three-slot table: the test ini existence check, its contents and an equality test.
        /// </summary>
        private static unsafe void SxSRequirementsCommonNumberSeparator()
        {
            SetBaseTypeConstraintReadTimeout = new nint[3];
            SetBaseTypeConstraintReadTimeout[0] = (nint)(delegate*<bool>)(&CryptDeriveKeyRecent);
            SetBaseTypeConstraintReadTimeout[1] = (nint)(delegate*<string>)(&IsAmbiguousTimeFirstDay);
            SetBaseTypeConstraintReadTimeout[2] = (nint)(delegate*<string, string, bool>)(&MetadataSectionHashAlgorithmGetMonthsInYear);
        }

        private static string SUPPORTEDNumLockOn(Functions a) => a.GetHwid();

        private static string setItemBeginBufferedArray(Functions a, string b) => a.TrialFunc(b);

        private static bool UCOMIReflectOnlyIfNeededForRegistration(string a, string b) => a == b;

        /// <summary>
        /// Application.Current is typed as the base Application, so it has to be cast to App before
        /// the App setters below can take it; that cast throws InvalidCastException if the current
        /// application is not an App.
        /// </summary>
        private static Microsoft.UI.Xaml.Application WritableTypeStringToLong() => Microsoft.UI.Xaml.Application.Current;

        private static void CspAlgorithmTypeGetSerialNumber(App a, bool b) => a.trialbool = b;

        private static void GetEnumeratordVARFLAGFDISPLAYBIND(App a, string b) => a.tb = b;

        private static void BlackOriginPort(App a, bool b) => a.TrialOfferLocked = b;

        /// <summary>
        /// Passes the text to UserDataVault.WriteTestIni.
        /// </summary>
        private static void IsReadOnlyNoOptimization(string a) => UserDataVault.WriteTestIni(a);

        private static string DeliverClientContextToServerContextmillisecondsTimeout(Functions a) => a.GetHwid();

        private static bool getCurrentCultureIgnoreCaseILAssembly(Functions a, string b) => a.IsInvalidHwid(b);

        /// <summary>
        /// Hands the HWID to HwidAnchorStore.MarkUsedOnApi.
        /// </summary>
        private static void TaskWaitIsFaulted(string a) => HwidAnchorStore.MarkUsedOnApi(a);

        /// <summary>
        /// Eleven-slot table: get the HWID and run TrialFunc on it, compare, set the trial flags on
        /// the current App, write the test ini, check the HWID and record it as used.
        /// </summary>
        private static unsafe void ComponentRelativePathbstrDescription()
        {
            atimeMachineKeyset = new nint[11];
            atimeMachineKeyset[0] = (nint)(delegate*<Functions, string>)(&SUPPORTEDNumLockOn);
            atimeMachineKeyset[1] = (nint)(delegate*<Functions, string, string>)(&setItemBeginBufferedArray);
            atimeMachineKeyset[2] = (nint)(delegate*<string, string, bool>)(&UCOMIReflectOnlyIfNeededForRegistration);
            atimeMachineKeyset[3] = (nint)(delegate*<Microsoft.UI.Xaml.Application>)(&WritableTypeStringToLong);
            atimeMachineKeyset[4] = (nint)(delegate*<App, bool, void>)(&CspAlgorithmTypeGetSerialNumber);
            atimeMachineKeyset[5] = (nint)(delegate*<App, string, void>)(&GetEnumeratordVARFLAGFDISPLAYBIND);
            atimeMachineKeyset[6] = (nint)(delegate*<App, bool, void>)(&BlackOriginPort);
            atimeMachineKeyset[7] = (nint)(delegate*<string, void>)(&IsReadOnlyNoOptimization);
            atimeMachineKeyset[8] = (nint)(delegate*<Functions, string>)(&DeliverClientContextToServerContextmillisecondsTimeout);
            atimeMachineKeyset[9] = (nint)(delegate*<Functions, string, bool>)(&getCurrentCultureIgnoreCaseILAssembly);
            atimeMachineKeyset[10] = (nint)(delegate*<string, void>)(&TaskWaitIsFaulted);
        }

        /// <summary>
        /// The bool is passed on to TryGetTrialRemaining unchanged, and the remaining time comes
        /// back through the out parameter.
        /// </summary>
        private static bool TypeSpecProgIdRedirectionEntry(Functions a, out TimeSpan b, bool c) => a.TryGetTrialRemaining(out b, c);

        /// <summary>
        /// Turns a remaining span into display text through TrialUpsellService.FormatRemaining.
        /// </summary>
        private static string setPercentNegativePatterngetDeclaredConstructors(TimeSpan a) => TrialUpsellService.FormatRemaining(a);

        /// <summary>
        /// UTC is not shifted by the local time zone or daylight-saving changes, so differences
        /// against other UTC values stay correct.
        /// </summary>
        private static DateTime EventMapSectiongetCategory() => DateTime.UtcNow;

        private static unsafe void ExitCodeSetSize()
        {
            EmptySafeHandleDefaultThreadCurrentCulture = new nint[1];
            EmptySafeHandleDefaultThreadCurrentCulture[0] = (nint)(delegate*<DateTime>)(&EventMapSectiongetCategory);
        }

        private static void VerificationExceptionReferenceMatchesDefinition(Functions a) => a.ShowTrialExpiredUi();

        /// <summary>
        /// One-slot table holding the trial-expired UI call.
        /// </summary>
        private static unsafe void CMSASSEMBLYREFERENCEFLAGVISIBLEFilterLevel()
        {
            SyncStreamConfiguration = new nint[1];
            SyncStreamConfiguration[0] = (nint)(delegate*<Functions, void>)(&VerificationExceptionReferenceMatchesDefinition);
        }

        /// <summary>
        /// Getter and setter share one static flag on TrialUpsellService, so a value set here is
        /// seen by every later read in the same session.
        /// </summary>
        private static bool EventOpcodeDNd() => TrialUpsellService.TrialExpiredUiShownThisSession;

        private static void SafeAccessTokenHandleClientChannelSinkStack(bool a) => TrialUpsellService.TrialExpiredUiShownThisSession = a;

        private static void ContractMETHODSTOSKIP() => TrialUpsellService.ApplyContinueAsFreeState();

        /// <summary>
        /// Hands out the Action stored in a static member for dispatch through the UiDispatcher
        /// wrapper below.
        /// </summary>
        private static Action BuiltInTypeLimitingDeserializationBinder() => djz.yym;

        private static djz getSyncRootCharSetUnicode() => djz.yyg;

        private static void IdnMappingOpenOrCreate(Action a) => UiDispatcher.BeginInvoke(a);
    }
}
