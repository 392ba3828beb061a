/*
 * Builds tables of unmanaged function pointers for Functions. Many one-line static wrappers each
 * forward to a framework member or a Functions member, and each Init...CallTable method stores the
 * addresses of a chosen set of them, cast to nint, in a static array field. The wrappers cover
 * hardware fingerprints, a lock-guarded trial-start cache, local ini files, HKLM registry reads
 * and writes, a reversed-text Base64 codec, partner licence data held in PartnerLic, and form
 * posts to mysql_api_url. A table stays unfilled until its Init method has run. The slot order
 * inside each array is the only link between an index and its signature, so whoever reads an entry
 * must cast it back to exactly the delegate* type it was stored under.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using Microsoft.UI.Xaml;
using Newtonsoft.Json;
using lanneren.Models;
using lanneren.Core.Compat;

namespace lanneren.Engine
{
    public partial class Functions
    {
        /// <summary>
        /// Fills SetAtUInt with seven entries whose signatures differ slot by slot. For example,
        /// slot 0 takes nothing and returns bool, and slot 5 takes an object and an nint and
        /// returns an Action. Any new entry has to go where callers expect it, because reordering
        /// silently pairs an index with the wrong signature.
        /// </summary>
        private static unsafe void InitStartupCallTable()
        {
            SetAtUInt = new nint[]
            {
             (nint) (delegate* <bool>) (&EventOpcodeDNd),
             (nint) (delegate* <bool, void>) (&SafeAccessTokenHandleClientChannelSinkStack),
             (nint) (delegate* <void>) (&ContractMETHODSTOSKIP),
             (nint) (delegate* <System.Action>) (&BuiltInTypeLimitingDeserializationBinder),
             (nint) (delegate* <djz>) (&getSyncRootCharSetUnicode),
             (nint) (delegate* <object, nint, Action>) (&ApplicationTrustCollectionCosh),
             (nint) (delegate* <System.Action, void>) (&IdnMappingOpenOrCreate),
            };
        }
        /// <summary>
        /// The &amp; operator on a method group only works for static methods, so this static
        /// wrapper gives the UI dispatcher's BeginInvoke a form that a function pointer of type
        /// Action to void can address.
        /// </summary>
        private static void PostToUi(System.Action action) => UiDispatcher.BeginInvoke(action);
        private static unsafe void InitUiCallTable()
        {
            // The array gets two slots but only slot 1 is assigned. Slot 0 keeps the default nint
            // value of zero, so slot 1 is the only callable entry.
            addAssemblyResolveHostExecutionContextSwitcher = new nint[2];
            addAssemblyResolveHostExecutionContextSwitcher[1] = (nint) (delegate* <System.Action, void>) (&PostToUi);
        }
        /// <summary>
        /// The wrappers from here down turn constructors, instance members, properties and
        /// operators into static methods, because only static methods can be addressed with &amp;
        /// as function pointers.
        /// </summary>
        private static List<string> NewStringList() => new List<string>();
        private static void CallYxi(Functions functions, string value, ref dkn state) => functions.yxi(value, ref state);
        private static List<string> GetHwidCandidatesOf(Functions functions) => functions.GetHwidCandidates();
        /// <summary>
        /// List&lt;string&gt;.Enumerator is a mutable struct, so the three helpers below take it by
        /// ref. If it were passed by value, MoveNext would advance a copy, the caller's enumerator
        /// would never move, and Current would keep returning the same element.
        /// </summary>
        private static List<string>.Enumerator GetListEnumerator(List<string> list) => list.GetEnumerator();
        private static string GetListCurrent(ref List<string>.Enumerator enumerator) => enumerator.Current;
        private static bool MoveListNext(ref List<string>.Enumerator enumerator) => enumerator.MoveNext();
        private static void DisposeListEnumerator(ref List<string>.Enumerator enumerator) => enumerator.Dispose();
        /// <summary>
        /// FingerPrintTrio carries three prints, read back one at a time through the ref-taking
        /// getters below. The attempt number is passed straight to TryFingerPrints.
        /// </summary>
        private static FingerPrintTrio GetFingerPrints(int attempt) => TryFingerPrints(attempt);
        private static string GetNoGpuPrint(ref FingerPrintTrio prints) => prints.NoGpu;
        private static string GetCorePrint(ref FingerPrintTrio prints) => prints.Core;
        private static string GetLegacyPrint(ref FingerPrintTrio prints) => prints.Legacy;
        /// <summary>
        /// The frozen list arrives as IReadOnlyList and is walked through GetSequenceEnumerator,
        /// MoveSequenceNext and GetSequenceCurrent, with DisposeObject releasing the enumerator
        /// afterwards.
        /// </summary>
        private static IReadOnlyList<string> ReadFrozenFingerprints() => lanneren.Engine.Management.HwidAnchorStore.ReadFrozenFingerprints();
        private static IEnumerator<string> GetSequenceEnumerator(IEnumerable<string> items) => items.GetEnumerator();
        private static string GetSequenceCurrent(IEnumerator<string> enumerator) => enumerator.Current;
        /// <summary>
        /// This takes the non-generic IEnumerator. It still accepts the IEnumerator&lt;string&gt;
        /// returned above, because the generic interface inherits the non-generic one.
        /// </summary>
        private static bool MoveSequenceNext(System.Collections.IEnumerator enumerator) => enumerator.MoveNext();
        private static void DisposeObject(IDisposable disposable) => disposable.Dispose();
        private static List<string> GetStateList(dkn state) => state.list;
        /// <summary>
        /// s_trialCacheLock guards s_cachedTrialStartDate and s_cachedTrialStartAtUtc. Those fields
        /// should be read only between EnterLock and ExitLock so the date and its timestamp stay
        /// consistent with each other.
        /// </summary>
        private static object GetTrialCacheLock() => s_trialCacheLock;
        /// <summary>
        /// Monitor.Enter sets lockTaken to true only once the lock is held, and it throws if
        /// lockTaken is already true on entry. The flag should therefore start as false, and
        /// ExitLock should run only when it came back true.
        /// </summary>
        private static void EnterLock(object lockObject, ref bool lockTaken) => System.Threading.Monitor.Enter(lockObject, ref lockTaken);
        private static string? GetCachedTrialStartDate() => s_cachedTrialStartDate;
        private static bool IsTrialDateMissing(string text) => string.IsNullOrEmpty(text);
        /// <summary>
        /// The age of the cached trial date is SubtractDates(GetUtcNow(),
        /// GetCachedTrialStartAtUtc()), which IsShorter compares against MinutesToTimeSpan. For
        /// example, a value cached at 10:00 UTC and read at 10:04 gives four minutes, which is
        /// shorter than FromMinutes(5).
        /// </summary>
        private static DateTime GetUtcNow() => DateTime.UtcNow;
        private static DateTime GetCachedTrialStartAtUtc() => s_cachedTrialStartAtUtc;
        private static TimeSpan SubtractDates(DateTime left, DateTime right) => left - right;
        private static TimeSpan MinutesToTimeSpan(double minutes) => TimeSpan.FromMinutes(minutes);
        private static bool IsShorter(TimeSpan left, TimeSpan right) => left < right;
        private static bool TrialDateDiffers(string left, string right) => left != right;
        /// <summary>
        /// Monitor.Exit throws SynchronizationLockException if the current thread does not own the
        /// lock, so this must pair with a successful EnterLock on the same thread.
        /// </summary>
        private static void ExitLock(object lockObject) => System.Threading.Monitor.Exit(lockObject);
        private static bool HasTestIniFile() => lanneren.Engine.Management.UserDataVault.HasTestIni();
        private static void WriteTestIniFile(string content) => lanneren.Engine.Management.UserDataVault.WriteTestIni(content);
        /// <summary>
        /// The result may be null. AreTestIniValuesEqual uses the string == operator, which is an
        /// ordinal, case-sensitive comparison that treats two nulls as equal.
        /// </summary>
        private static string? ReadTestIniFile() => lanneren.Engine.Management.UserDataVault.ReadTestIni();
        private static bool AreTestIniValuesEqual(string left, string right) => left == right;
        private static string CallYxj(Functions functions, ref dkp state) => functions.yxj(ref state);
        private static bool IsTrialConsumedOnApi(Functions functions, string hwid) => functions.IsSevenDayTrialConsumedOnApi(hwid);
        private static string? ReadControlValue(string name) => ReadHkLmControlValue(name);
        private static List<string> BuildTrialHwidLookupOf(Functions functions, string hwid) => functions.BuildTrialHwidLookup(hwid);
        private static Dictionary<string, string> NewTrialForm() => new Dictionary<string, string>();
        /// <summary>
        /// Dictionary.Add throws ArgumentException on a duplicate key, so each form field name can
        /// be added only once per form. The same holds for every Add...FormField wrapper in this
        /// file.
        /// </summary>
        private static void AddTrialFormField(Dictionary<string, string> form, string key, string value) => form.Add(key, value);
        private static string GetTrialApiLogin(Functions functions) => functions.mysql_api_login;
        private static string GetTrialApiPass(Functions functions) => functions.mysql_api_pass;
        private static string GetTrialApiHash(Functions functions) => functions.mysql_api_hash;
        /// <summary>
        /// string.Join writes null elements as empty text. For example, the list A, B joined with a
        /// comma gives A,B.
        /// </summary>
        private static string JoinStrings(string separator, IEnumerable<string> values) => string.Join(separator, values);
        private static string GetTrialApiUrl(Functions functions) => functions.mysql_api_url;
        private static string PostTrialRequest(Functions functions, string url, Dictionary<string, string> form) => functions.PostRequest(url, form);
        /// <summary>
        /// TrimText calls Trim on its argument and throws on null. IsResponseBlank, which is true
        /// for null, empty or whitespace-only text, has to be checked first.
        /// </summary>
        private static bool IsResponseBlank(string? text) => string.IsNullOrWhiteSpace(text);
        private static string TrimText(string? text) => text.Trim();
        private static System.Globalization.CultureInfo GetParseCulture() => System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// TryParseExactDate exposes the out result as ref. On failure TryParseExact returns false
        /// and sets the result to DateTime.MinValue, so GetYear then reports year 1. With the
        /// yyyy-MM-dd format and InvariantCulture, only text in exactly that shape parses.
        /// </summary>
        private static bool TryParseExactDate(string text, string format, System.IFormatProvider provider, System.Globalization.DateTimeStyles styles, ref DateTime result) => DateTime.TryParseExact(text, format, provider, styles, out result);
        private static int GetYear(ref DateTime date) => date.Year;
        private static System.Globalization.CultureInfo GetFormatCulture() => System.Globalization.CultureInfo.InvariantCulture;
        private static string FormatDate(ref DateTime date, string format, IFormatProvider provider) => date.ToString(format, provider);
        private static RegistryKey GetLocalMachineForRead() => Registry.LocalMachine;
        private static RegistryKey? OpenSubKeyForRead(RegistryKey key, string name, bool writable) => key.OpenSubKey(name, writable);
        private static object? GetRegistryValue(RegistryKey key, string name) => key.GetValue(name);
        /// <summary>
        /// This calls ToString on the value, so it throws NullReferenceException if
        /// GetRegistryValue returned null for a missing value. OpenSubKeyForRead likewise returns
        /// null when the subkey does not exist.
        /// </summary>
        private static string? ObjectToString(object value) => value.ToString();
        private static void DisposeReadKey(IDisposable disposable) => disposable.Dispose();
        /// <summary>
        /// The slot order follows a read sequence: get HKLM, open a subkey, read a value, convert
        /// it to a string, and dispose the opened key.
        /// </summary>
        private static unsafe void InitRegistryReadCallTable()
        {
            CoClasssetRole = new nint[]
            {
             (nint) (delegate* <RegistryKey>) (&GetLocalMachineForRead),
             (nint) (delegate* <RegistryKey, string , bool, RegistryKey?>) (&OpenSubKeyForRead),
             (nint) (delegate* <RegistryKey, string, object?>) (&GetRegistryValue),
             (nint) (delegate* <object, string?>) (&ObjectToString),
             (nint) (delegate* <IDisposable, void>) (&DisposeReadKey),
            };
        }
        private static RegistryKey GetLocalMachineForWrite() => Registry.LocalMachine;
        private static RegistryKey? OpenSubKeyForWrite(RegistryKey key, string name, bool writable) => key.OpenSubKey(name, writable);
        /// <summary>
        /// RegistryKey.SetValue throws UnauthorizedAccessException when the key was opened without
        /// writable set to true. Writing under HKLM also normally needs an elevated process.
        /// </summary>
        private static void SetRegistryValue(RegistryKey key, string name, object value, RegistryValueKind kind) => key.SetValue(name, value, kind);
        private static void DisposeWriteKey(IDisposable disposable) => disposable.Dispose();
        /// <summary>
        /// The write table mirrors the read table, except that slot 2 takes a value and a
        /// RegistryValueKind instead of returning data.
        /// </summary>
        private static unsafe void InitRegistryWriteCallTable()
        {
            ISymbolBinderDomainPolicy = new nint[]
            {
             (nint) (delegate* <RegistryKey>) (&GetLocalMachineForWrite),
             (nint) (delegate* <RegistryKey, string, bool, RegistryKey?>) (&OpenSubKeyForWrite),
             (nint) (delegate* <RegistryKey, string, object, RegistryValueKind, void>) (&SetRegistryValue),
             (nint) (delegate* <IDisposable, void>) (&DisposeWriteKey),
            };
        }
        private static char[] ToCharsForEncode(string text) => text.ToCharArray();
        private static void ReverseCharsForEncode(char[] chars) => Array.Reverse<char>(chars);
        private static Encoding GetEncodeEncoding() => Encoding.UTF8;
        private static string CharsToStringForEncode(char[] chars) => new string(chars);
        private static byte[] EncodeText(Encoding encoding, string text) => encoding.GetBytes(text);
        private static string ToBase64(byte[] bytes) => Convert.ToBase64String(bytes);
        /// <summary>
        /// Encoding reverses the characters, encodes them as UTF-8 and then applies Base64. For
        /// example, abc reverses to cba, gives the bytes 63 62 61, and becomes Y2Jh.
        /// </summary>
        private static unsafe void InitEncodeCallTable()
        {
            ResourceTableMappingEntrySoapMonth = new nint[]
            {
             (nint) (delegate* <string, char[]>) (&ToCharsForEncode),
             (nint) (delegate* <char[], void>) (&ReverseCharsForEncode),
             (nint) (delegate* <Encoding>) (&GetEncodeEncoding),
             (nint) (delegate* <char[], string>) (&CharsToStringForEncode),
             (nint) (delegate* <Encoding, string, byte[]>) (&EncodeText),
             (nint) (delegate* <byte[], string>) (&ToBase64),
            };
        }
        private static byte[] FromBase64(string text) => Convert.FromBase64String(text);
        private static Encoding GetDecodeEncoding() => Encoding.UTF8;
        private static string DecodeBytes(Encoding encoding, byte[] bytes) => encoding.GetString(bytes);
        private static char[] ToCharsForDecode(string text) => text.ToCharArray();
        private static void ReverseCharsForDecode(char[] chars) => Array.Reverse<char>(chars);
        private static string CharsToStringForDecode(char[] chars) => new string(chars);
        /// <summary>
        /// Decoding runs the encode table backwards: Base64 to bytes, UTF-8 to text, then character
        /// reversal. For example, Y2Jh decodes to cba and reverses to abc. FromBase64String throws
        /// FormatException on input that is not valid Base64.
        /// </summary>
        private static unsafe void InitDecodeCallTable()
        {
            MoveNextRunnergetInnerExceptions = new nint[]
            {
             (nint) (delegate* <string, byte[]>) (&FromBase64),
             (nint) (delegate* <Encoding>) (&GetDecodeEncoding),
             (nint) (delegate* <Encoding, byte[], string>) (&DecodeBytes),
             (nint) (delegate* <string, char[]>) (&ToCharsForDecode),
             (nint) (delegate* <char[], void>) (&ReverseCharsForDecode),
             (nint) (delegate* <char[], string>) (&CharsToStringForDecode),
            };
        }
        private static Microsoft.UI.Xaml.Application GetCurrentApplication() => Microsoft.UI.Xaml.Application.Current;
        /// <summary>
        /// Application.Current is typed as the framework Application, so the result of
        /// GetCurrentApplication must be cast to App before it is passed here. That cast fails if
        /// the running application is not an App.
        /// </summary>
        private static bool IsAppLoggedIn(App app) => app.IsLoggedIn;
        private static string GetLicenseType(App app) => app.license_type;
        /// <summary>
        /// The caller chooses the comparison mode. For example, ABC and abc are equal under
        /// OrdinalIgnoreCase but not under Ordinal.
        /// </summary>
        private static bool EqualsWithComparison(string left, string right, StringComparison comparison) => string.Equals(left, right, comparison);
        private static bool IsTrialPartner(App app) => app.trialPartner;
        private static string? GetHwidOf(Functions functions) => functions.GetHwid();
        /// <summary>
        /// The RegistryView picks which registry view is opened. With RegistryView.Default, a
        /// 32-bit process on 64-bit Windows is redirected to the 32-bit view, while Registry64 or
        /// Registry32 pins the view explicitly.
        /// </summary>
        private static RegistryKey OpenRegistryBaseKey(RegistryHive hive, RegistryView view) => RegistryKey.OpenBaseKey(hive, view);
        private static RegistryKey? OpenRegistrySubKey(RegistryKey key, string name) => key.OpenSubKey(name);
        private static object? GetBaseKeyValue(RegistryKey key, string name) => key.GetValue(name);
        private static string ValueToString(object value) => value.ToString();
        private static string DecodePart(string text) => PartDecode(text);
        private static void DisposeBaseKey(IDisposable disposable) => disposable.Dispose();
        private static bool PllIniFileExists() => lanneren.Engine.Management.UserDataVault.PllIniExists();
        private static string ReadPllIniFile() => lanneren.Engine.Management.UserDataVault.ReadPllIni();
        private static bool ArePllValuesEqual(string left, string right) => left == right;
        private static bool IsPllTextEmpty(string? text) => string.IsNullOrEmpty(text);
        /// <summary>
        /// IndexOf returns -1 when the value is absent and 0 when it starts the text, so a test for
        /// presence must compare with -1, not with 0.
        /// </summary>
        private static int IndexOfWithComparison(string text, string value, StringComparison comparison) => text.IndexOf(value, comparison);
        private static void WritePllIniFile(string content) => lanneren.Engine.Management.UserDataVault.WritePllIni(content);
        /// <summary>
        /// string.Contains with a string argument is ordinal and case-sensitive, unlike
        /// IndexOfWithComparison, whose behaviour depends on the comparison passed in.
        /// </summary>
        private static bool ContainsText(string text, string value) => text.Contains(value);
        private static Dictionary<string, string> NewPartnerForm() => new Dictionary<string, string>();
        private static void AddPartnerFormField(Dictionary<string, string> form, string key, string value) => form.Add(key, value);
        private static string GetPartnerApiLogin(Functions functions) => functions.mysql_api_login;
        private static string GetPartnerApiPass(Functions functions) => functions.mysql_api_pass;
        private static string GetPartnerApiHash(Functions functions) => functions.mysql_api_hash;
        private static string GetPartnerApiUrl(Functions functions) => functions.mysql_api_url;
        private static string PostPartnerRequest(Functions functions, string url, Dictionary<string, string> form) => functions.PostRequest(url, form);
        private static RegistryKey GetLocalMachineForPartner() => Registry.LocalMachine;
        private static RegistryKey? OpenPartnerSubKey(RegistryKey key, string name, bool writable) => key.OpenSubKey(name, writable);
        private static void SetPartnerValue(RegistryKey key, string name, object value, RegistryValueKind kind) => key.SetValue(name, value, kind);
        /// <summary>
        /// JsonDocument is IDisposable. The JsonElement returned by GetRootElement is valid only
        /// while its document is undisposed, so every field has to be read before the document is
        /// disposed.
        /// </summary>
        private static JsonDocument ParseJsonDocument(string json, JsonDocumentOptions options) => JsonDocument.Parse(json, options);
        private static JsonElement GetRootElement(JsonDocument document) => document.RootElement;
        private static LicenseDataPLL NewPartnerLicense() => new LicenseDataPLL();
        private static string CallYxk(string value, ref dkq state) => yxk(value, ref state);
        private static void SetLicenseWho(LicenseDataPLL license, string value) => license.Who = value;
        private static void SetLicenseLink(LicenseDataPLL license, string value) => license.Link = value;
        private static void SetLicenseValidTime(LicenseDataPLL license, string value) => license.ValidTime = value;
        private static void SetLicenseStartDate(LicenseDataPLL license, string value) => license.StartDate = value;
        private static void SetLicenseEndDate(LicenseDataPLL license, string value) => license.EndDate = value;
        /// <summary>
        /// EndDate may be null or whitespace after parsing, which is why IsEndDateBlank checks it
        /// before the licence is stored.
        /// </summary>
        private static string GetLicenseEndDate(LicenseDataPLL license) => license.EndDate;
        private static bool IsEndDateBlank(string? text) => string.IsNullOrWhiteSpace(text);
        /// <summary>
        /// PartnerLic is shared static state. The link and who tables read it back through
        /// GetPartnerLicenseForLink and GetPartnerLicenseForWho, so they reflect whichever licence
        /// was stored here last.
        /// </summary>
        private static void StorePartnerLicense(LicenseDataPLL license) => PartnerLic = license;
        private static void SetTrialPartner(App app, bool value) => app.trialPartner = value;
        private static void DisposePartnerKey(IDisposable disposable) => disposable.Dispose();
        private static LicenseDataPLL GetPartnerLicenseForLink() => PartnerLic;
        private static string GetLicenseLink(LicenseDataPLL license) => license.Link;
        private static bool IsLinkEmpty(string text) => string.IsNullOrEmpty(text);
        /// <summary>
        /// StartsWith with a single string argument uses the current culture's comparison, which
        /// differs from the ordinal ContainsText above.
        /// </summary>
        private static bool StartsWithText(string text, string value) => text.StartsWith(value);
        private static int? OpenBrowserOf(Functions functions, string url, TrayUrlBrowserMode mode, string argument) => functions.OpenBrowserSafe(url, mode, argument);
        /// <summary>
        /// The slots follow the order the link is handled: fetch PartnerLic, read Link, check it is
        /// non-empty, test its prefix, then pass it to OpenBrowserSafe. Reading Link throws if
        /// PartnerLic is null.
        /// </summary>
        private static unsafe void InitPartnerLinkCallTable()
        {
            removeEventSourceCreatedgetUtcTicks = new nint[]
            {
            (nint) (delegate* <LicenseDataPLL>) (&GetPartnerLicenseForLink),
            (nint) (delegate* <LicenseDataPLL, string>) (&GetLicenseLink),
            (nint) (delegate* <string, bool>) (&IsLinkEmpty),
            (nint) (delegate* <string, string, bool>) (&StartsWithText),
            (nint) (delegate* <Functions, string, TrayUrlBrowserMode, string, int?>) (&OpenBrowserOf),
            };
        }
        private static LicenseDataPLL GetPartnerLicenseForWho() => PartnerLic;
        private static string GetLicenseWho(LicenseDataPLL license) => license.Who;
        /// <summary>
        /// This two-slot table reads Who from the same shared PartnerLic that StorePartnerLicense
        /// sets.
        /// </summary>
        private static unsafe void InitPartnerWhoCallTable()
        {
            partitionerSourceComponentCountLimit = new nint[]
            {
             (nint) (delegate* <LicenseDataPLL>) (&GetPartnerLicenseForWho),
             (nint) (delegate* <LicenseDataPLL, string>) (&GetLicenseWho),
            };
        }
        /// <summary>
        /// NextPayment is static. GetNextPayment and SetNextPayment share it, and
        /// NextPaymentDiffers compares values ordinally, treating null and empty as different.
        /// </summary>
        private static string GetNextPayment() => NextPayment;
        private static bool NextPaymentDiffers(string? left, string? right) => left != right;
        private static Microsoft.UI.Xaml.Application GetCurrentApplicationForPayment() => Microsoft.UI.Xaml.Application.Current;
        private static string GetUsername(App app) => app.username;
        private static Dictionary<string, string> NewPaymentForm() => new Dictionary<string, string>();
        private static void AddPaymentFormField(Dictionary<string, string> form, string key, string value) => form.Add(key, value);
        private static string GetPaymentApiLogin(Functions functions) => functions.mysql_api_login;
        private static string GetPaymentApiPass(Functions functions) => functions.mysql_api_pass;
        private static string GetPaymentApiHash(Functions functions) => functions.mysql_api_hash;
        private static string GetPaymentApiUrl(Functions functions) => functions.mysql_api_url;
        private static string PostPaymentRequest(Functions functions, string url, Dictionary<string, string> form) => functions.PostRequest(url, form);
        private static bool AreServerResultsEqual(string left, string right) => left == right;
        private static void SetNextPayment(string value) => NextPayment = value;
        /// <summary>
        /// double.Parse uses the current thread culture, unlike the invariant culture used by the
        /// date helpers above. It throws FormatException on text it cannot read and
        /// ArgumentNullException on null.
        /// </summary>
        private static double ParseDouble(string text) => double.Parse(text);
        /// <summary>
        /// AddSeconds returns a new DateTime and leaves the ref argument unchanged. For example,
        /// adding 90 seconds yields a value one minute and thirty seconds later.
        /// </summary>
        private static DateTime AddSecondsTo(ref DateTime date, double seconds) => date.AddSeconds(seconds);
        /// <summary>
        /// ToLocalTime treats a DateTime of unspecified kind as UTC, and it returns a local-kind
        /// DateTime unchanged.
        /// </summary>
        private static DateTime ToLocalDate(ref DateTime date) => date.ToLocalTime();
        private static string FormatLocalDate(ref DateTime date, string format) => date.ToString(format);
        private static Dictionary<string, string> NewServerDateForm() => new Dictionary<string, string>();
        private static void AddServerDateFormField(Dictionary<string, string> form, string key, string value) => form.Add(key, value);
        private static string GetServerDateApiLogin(Functions functions) => functions.mysql_api_login;
        private static string GetServerDateApiPass(Functions functions) => functions.mysql_api_pass;
        private static string GetServerDateApiHash(Functions functions) => functions.mysql_api_hash;
        private static string GetServerDateApiUrl(Functions functions) => functions.mysql_api_url;
        private static string PostServerDateRequest(Functions functions, string url, Dictionary<string, string> form) => functions.PostRequest(url, form);
        /// <summary>
        /// The slots follow the order of a form post: create the form, add fields, read the login,
        /// password, hash and URL, then post. The change log table uses the same first seven slots.
        /// </summary>
        private static unsafe void InitServerDateCallTable()
        {
            TemporarygetLastAccessTimeUtc = new nint[]
            {
            (nint) (delegate* <Dictionary<string, string>>) (&NewServerDateForm),
            (nint) (delegate* <Dictionary<string, string>, string, string, void>) (&AddServerDateFormField),
            (nint) (delegate* <Functions, string>) (&GetServerDateApiLogin),
            (nint) (delegate* <Functions, string>) (&GetServerDateApiPass),
            (nint) (delegate* <Functions, string>) (&GetServerDateApiHash),
            (nint) (delegate* <Functions, string>) (&GetServerDateApiUrl),
            (nint) (delegate* <Functions, string, Dictionary<string, string>, string>) (&PostServerDateRequest),
            };
        }
        private static Task<string?> GetCurrentServerDateOf(Functions functions) => functions.GetCurrentServerDateAsync();
        /// <summary>
        /// With continueOnCapturedContext false, the continuation does not return to the captured
        /// context, such as the UI thread.
        /// </summary>
        private static System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string?> ConfigureServerDate(Task<string?> task, bool continueOnCapturedContext) => task.ConfigureAwait(continueOnCapturedContext);
        private static System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string?>.ConfiguredTaskAwaiter GetServerDateAwaiter(ref System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string?> awaitable) => awaitable.GetAwaiter();
        /// <summary>
        /// GetResult blocks until the task finishes if it has not already, and it rethrows the
        /// task's original exception rather than an AggregateException.
        /// </summary>
        private static string? GetServerDateResult(ref System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string?>.ConfiguredTaskAwaiter awaiter) => awaiter.GetResult();
        private static Task<string?> FetchOfflineBundleOf(Functions functions) => functions.FetchOfflineOptimizeBundleAsync();
        private static System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string?> ConfigureOfflineBundle(Task<string?> task, bool continueOnCapturedContext) => task.ConfigureAwait(continueOnCapturedContext);
        private static System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string?>.ConfiguredTaskAwaiter GetOfflineBundleAwaiter(ref System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string?> awaitable) => awaitable.GetAwaiter();
        private static string? GetOfflineBundleResult(ref System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string?>.ConfiguredTaskAwaiter awaiter) => awaiter.GetResult();
        private static Task RefreshOfflineBundleOf(Functions functions, string payload, bool option, DateTime? date, bool flag) => functions.RefreshOfflineBundleAfterSyncAsync(payload, option, date, flag);
        /// <summary>
        /// Only the refresh call is stored here. Its date argument is nullable, and the two bool
        /// arguments are passed through to RefreshOfflineBundleAfterSyncAsync unchanged.
        /// </summary>
        private static unsafe void InitOfflineBundleCallTable()
        {
            LogMessageEventHandlerRequireBraces = new nint[]
            {
            (nint) (delegate* <Functions, string, bool, DateTime?, bool, Task>) (&RefreshOfflineBundleOf),
            };
        }
        private static Task<string?> GetLatestChangeLogOf(Functions functions) => functions.GetLastestChangeLogAsync();
        private static System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string?> ConfigureChangeLog(Task<string?> task, bool continueOnCapturedContext) => task.ConfigureAwait(continueOnCapturedContext);
        private static System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string?>.ConfiguredTaskAwaiter GetChangeLogAwaiter(ref System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string?> awaitable) => awaitable.GetAwaiter();
        private static string? GetChangeLogResult(ref System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string?>.ConfiguredTaskAwaiter awaiter) => awaiter.GetResult();
        private static Dictionary<string, string> NewChangeLogForm() => new Dictionary<string, string>();
        private static void AddChangeLogFormField(Dictionary<string, string> form, string key, string value) => form.Add(key, value);
        private static string GetChangeLogApiLogin(Functions functions) => functions.mysql_api_login;
        private static string GetChangeLogApiPass(Functions functions) => functions.mysql_api_pass;
        private static string GetChangeLogApiHash(Functions functions) => functions.mysql_api_hash;
        private static string GetChangeLogApiUrl(Functions functions) => functions.mysql_api_url;
        private static string PostChangeLogRequest(Functions functions, string url, Dictionary<string, string> form) => functions.PostRequest(url, form);
        private static bool ChangeLogDiffers(string left, string right) => left != right;
        private static unsafe void InitChangeLogCallTable()
        {
            // After the shared form-post layout, slot 7 adds an ordinal inequality test. A caller
            // can use it to compare a posted result with a value it already holds.
            PriorityInteropXmlTypeEntry = new nint[]
            {
             (nint) (delegate* <Dictionary<string, string>>) (&NewChangeLogForm),
             (nint) (delegate* <Dictionary<string, string>, string, string, void>) (&AddChangeLogFormField),
             (nint) (delegate* <Functions, string>) (&GetChangeLogApiLogin),
             (nint) (delegate* <Functions, string>) (&GetChangeLogApiPass),
             (nint) (delegate* <Functions, string>) (&GetChangeLogApiHash),
             (nint) (delegate* <Functions, string>) (&GetChangeLogApiUrl),
             (nint) (delegate* <Functions, string, Dictionary<string, string>, string>) (&PostChangeLogRequest),
             (nint) (delegate* <string, string, bool>) (&ChangeLogDiffers),
            };
        }
        /// <summary>
        /// The existence check and the read are separate calls, and ReadUserDataJsonFile may still
        /// return null.
        /// </summary>
        private static bool UserDataJsonFileExists() => lanneren.Engine.Management.UserDataVault.UserDataJsonExists();
        private static string? ReadUserDataJsonFile() => lanneren.Engine.Management.UserDataVault.ReadUserDataJson();
    }
}
