/*
 * Holds the constants and settings keys for the trial upsell surfaces. It also builds lookup
 * tables of raw function addresses that route ordinary calls through indirect calls: string
 * checks, URL escaping, settings reads and writes, App state, and browser launch. Each Init method
 * fills one static nint array, and each slot holds a function pointer cast to nint. A caller must
 * cast a slot back to the exact delegate* signature used when storing it, because nothing checks
 * it at run time. The Ref methods hand out writable references to the static string fields, and
 * FormatRemaining turns a TimeSpan into a days/hours/minutes label.
 */
using System.Diagnostics;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>
/// First‑win dashboard popup, trial expiry (total trial = 7d), dashboard alert
/// (max 1/calendar day), Optimize success every 5th run.
/// </summary>
public static partial class TrialUpsellService
{
    /// <summary>
    /// A fixed span of seven days; readonly, so it is set once when the type initializes and cannot
    /// be reassigned afterwards.
    /// </summary>
    public static readonly TimeSpan TotalTrialDuration = TimeSpan.FromDays(7);

    /// <summary>
    /// Static field initializers run in the order written, so this is computed before the Surface
    /// and Key values below. The field is public and not readonly, so any code can reassign it, as
    /// can writes through PayBaseUrlRef.
    /// </summary>
    public static string PayBaseUrl = Internals.NullableSubstituteChecksum2Build();
    /// <summary>
    /// Each Surface value comes from its own helper at type initialization. Like PayBaseUrl these
    /// fields are mutable, and each has a matching Ref accessor that returns a writable reference
    /// to it.
    /// </summary>
    public static string SurfaceFirstWin = t_2A0F2D();
    public static string SurfaceExpiry = i1O0FM();
    public static string SurfaceWinback = d76_fU();
    public static string SurfaceChip = a9L();
    public static string SurfaceAlert = jd1RSU();
    public static string SurfaceShell = ZF5u0();
    public static string SurfaceBtnBuy = MC6();
    /// <summary>
    /// A const, so the value 5 is copied into callers at compile time; callers in other assemblies
    /// must be rebuilt to see a change.
    /// </summary>
    public const int OptimizeUpsellEvery = 5;

    /// <summary>
    /// Settings key names, built at type initialization. They are private and not readonly, and the
    /// Ref accessors below return writable references to them.
    /// </summary>
    private static string KeyAlertsDay = HAMfg();
    private static string KeyOptimizeSuccessCount = x_w();
    private static string KeyLt24h = s8P7();
    /// <summary>
    /// Starts false as the default for a static bool; GetFlagValue reads it and is the single slot
    /// of flagOps.
    /// </summary>
    private static bool flagValue;
    /// <summary>
    /// One nullable table per group of operations; each stays null until its Init method runs. The
    /// DateTime fields start at DateTime.MinValue.
    /// </summary>
    private static nint[]? urlTextOps; private static nint[]? languageOpsA; private static nint[]? languageOpsB; private static nint[]? languageOpsC; private static nint[]? languageOpsD; private static nint[]? languageOpsE; private static nint[]? languageOpsF; private static nint[]? languageOpsG; private static nint[]? accountUrlOps; private static DateTime cachedTimeA; private static nint[]? pendingOpsA; private static DateTime cachedTimeB; private static nint[]? pendingOpsB; private static nint[]? flagOps; private static nint[]? appStateOps; private static nint[]? pendingOpsC; private static nint[]? pendingOpsD; private static nint[]? settingReadOps; private static nint[]? settingWriteOps; private static nint[]? myAccountOps; private static nint[]? purchaseUrlOps; private static nint[]? browserOps; private static nint[]? appLanguageOps; private static nint[]? compareOps; private static nint[]? pendingOpsE; 
    /// <summary>
    /// Slot order is the contract for callers: 0 blank check, 1 IndexOf with a comparison rule, 2
    /// char Contains, 3 data escape, 4 four-part concat.
    /// </summary>
    private static void InitUrlTextOps()
    {
        // Taking a method address with & and naming delegate* types both need an unsafe context.
        unsafe
        {
            urlTextOps = new nint[5];
            // &Method yields a managed function pointer. The cast to nint keeps only the raw
            // address, so the signature exists solely in the cast a caller uses later.
            urlTextOps[0] = (nint)(delegate*<string, bool>)(&UrlTextIsBlank);
            urlTextOps[1] = (nint)(delegate*<string, string, StringComparison, int>)(&UrlTextIndexOf);
            urlTextOps[2] = (nint)(delegate*<string, char, bool>)(&UrlTextContains);
            urlTextOps[3] = (nint)(delegate*<string, string>)(&UrlTextEscape);
            urlTextOps[4] = (nint)(delegate*<string, string, string, string, string>)(&UrlTextConcat);
        }
    }

    /// <summary>
    /// True for null, empty or whitespace-only text, so an unset URL part can be tested without a
    /// separate null check.
    /// </summary>
    private static bool UrlTextIsBlank(string a) => string.IsNullOrWhiteSpace(a);
    /// <summary>
    /// Returns -1 when b does not occur in a; throws if a is null.
    /// </summary>
    private static int UrlTextIndexOf(string a, string b, StringComparison c) => a.IndexOf(b, c);
    private static bool UrlTextContains(string a, char b) => a.Contains(b);
    /// <summary>
    /// Percent-encodes everything outside the unreserved characters, e.g. "a b&amp;c" becomes
    /// "a%20b%26c"; throws on null.
    /// </summary>
    private static string UrlTextEscape(string a) => Uri.EscapeDataString(a);
    /// <summary>
    /// Null operands join as empty text, because string + treats null as empty.
    /// </summary>
    private static string UrlTextConcat(string a, string b, string c, string d) => a + b + c + d;

    /// <summary>
    /// The A to G groups wrap the same two calls, ResolveAppLanguage and IsPolish, each in its own
    /// methods, so every table holds different addresses for the same behavior.
    /// </summary>
    private static bool LanguageIsPolishA(string a) => IsPolish(a);
    private static string LanguageResolveA() => ResolveAppLanguage();
    private static void InitLanguageOpsA()
    {
        unsafe
        {
            // Two slots: 0 resolves the language, 1 tests it with IsPolish. Groups D and E use the
            // same layout.
            languageOpsA = new nint[2];
            languageOpsA[0] = (nint)(delegate*<string>)(&LanguageResolveA);
            languageOpsA[1] = (nint)(delegate*<string, bool>)(&LanguageIsPolishA);
        }
    }

    private static bool LanguageIsPolishB(string a) => IsPolish(a);
    private static string LanguageResolveB() => ResolveAppLanguage();
    private static string LanguageConcatB(string a, string b) => a + b;
    private static void InitLanguageOpsB()
    {
        unsafe
        {
            // Three slots: the same as group A plus slot 2, a two-string concat. Groups C, F and G
            // use the same layout.
            languageOpsB = new nint[3];
            languageOpsB[0] = (nint)(delegate*<string>)(&LanguageResolveB);
            languageOpsB[1] = (nint)(delegate*<string, bool>)(&LanguageIsPolishB);
            languageOpsB[2] = (nint)(delegate*<string, string, string>)(&LanguageConcatB);
        }
    }

    private static bool LanguageIsPolishC(string a) => IsPolish(a);
    private static string LanguageResolveC() => ResolveAppLanguage();
    private static string LanguageConcatC(string a, string b) => a + b;
    private static void InitLanguageOpsC()
    {
        unsafe
        {
            languageOpsC = new nint[3];
            languageOpsC[0] = (nint)(delegate*<string>)(&LanguageResolveC);
            languageOpsC[1] = (nint)(delegate*<string, bool>)(&LanguageIsPolishC);
            languageOpsC[2] = (nint)(delegate*<string, string, string>)(&LanguageConcatC);
        }
    }

    private static bool LanguageIsPolishD(string a) => IsPolish(a);
    private static string LanguageResolveD() => ResolveAppLanguage();
    private static void InitLanguageOpsD()
    {
        unsafe
        {
            languageOpsD = new nint[2];
            languageOpsD[0] = (nint)(delegate*<string>)(&LanguageResolveD);
            languageOpsD[1] = (nint)(delegate*<string, bool>)(&LanguageIsPolishD);
        }
    }

    private static bool LanguageIsPolishE(string a) => IsPolish(a);
    private static string LanguageResolveE() => ResolveAppLanguage();
    private static void InitLanguageOpsE()
    {
        unsafe
        {
            languageOpsE = new nint[2];
            languageOpsE[0] = (nint)(delegate*<string>)(&LanguageResolveE);
            languageOpsE[1] = (nint)(delegate*<string, bool>)(&LanguageIsPolishE);
        }
    }

    private static bool LanguageIsPolishF(string a) => IsPolish(a);
    private static string LanguageResolveF() => ResolveAppLanguage();
    private static string LanguageConcatF(string a, string b) => a + b;
    private static void InitLanguageOpsF()
    {
        unsafe
        {
            languageOpsF = new nint[3];
            languageOpsF[0] = (nint)(delegate*<string>)(&LanguageResolveF);
            languageOpsF[1] = (nint)(delegate*<string, bool>)(&LanguageIsPolishF);
            languageOpsF[2] = (nint)(delegate*<string, string, string>)(&LanguageConcatF);
        }
    }

    private static bool LanguageIsPolishG(string a) => IsPolish(a);
    private static string LanguageResolveG() => ResolveAppLanguage();
    private static string LanguageConcatG(string a, string b) => a + b;
    private static void InitLanguageOpsG()
    {
        unsafe
        {
            languageOpsG = new nint[3];
            languageOpsG[0] = (nint)(delegate*<string>)(&LanguageResolveG);
            languageOpsG[1] = (nint)(delegate*<string, bool>)(&LanguageIsPolishG);
            languageOpsG[2] = (nint)(delegate*<string, string, string>)(&LanguageConcatG);
        }
    }

    private static string AccountMyAccountUrl(string a) => GetMyAccountUrl(a);
    /// <summary>
    /// Removes every trailing copy of b, not just one; e.g. "path//" with '/' gives "path".
    /// </summary>
    private static string AccountTrimEnd(string a, char b) => a.TrimEnd(b);
    private static string AccountEscape(string a) => Uri.EscapeDataString(a);
    /// <summary>
    /// string.Concat over an array treats null elements as empty.
    /// </summary>
    private static string AccountConcatAll(string[] a) => string.Concat(a);
    private static string AccountEmpty() => string.Empty;
    private static string AccountTrim(string a) => a.Trim();
    private static int AccountLength(string a) => a.Length;
    /// <summary>
    /// Copies the compile-time data blob named by the field handle into the array. The element type
    /// and length must fit that blob, or the runtime throws.
    /// </summary>
    private static void AccountInitArray(Array a, RuntimeFieldHandle b) => System.Runtime.CompilerServices.RuntimeHelpers.InitializeArray(a, b);
    /// <summary>
    /// Returns the index of the first character from b found in a, or -1 if none occurs.
    /// </summary>
    private static int AccountIndexOfAny(string a, char[] b) => a.IndexOfAny(b);
    private static string AccountEscapeValue(string a) => Uri.EscapeDataString(a);
    private static string AccountConcat3(string a, string b, string c) => a + b + c;
    private static void InitAccountUrlOps()
    {
        unsafe
        {
            // Eleven slots in the order listed. Slots 2 and 9 are separate escape wrappers with
            // identical behavior.
            accountUrlOps = new nint[11];
            accountUrlOps[0] = (nint)(delegate*<string, string>)(&AccountMyAccountUrl);
            accountUrlOps[1] = (nint)(delegate*<string, char, string>)(&AccountTrimEnd);
            accountUrlOps[2] = (nint)(delegate*<string, string>)(&AccountEscape);
            accountUrlOps[3] = (nint)(delegate*<string[], string>)(&AccountConcatAll);
            accountUrlOps[4] = (nint)(delegate*<string>)(&AccountEmpty);
            accountUrlOps[5] = (nint)(delegate*<string, string>)(&AccountTrim);
            accountUrlOps[6] = (nint)(delegate*<string, int>)(&AccountLength);
            accountUrlOps[7] = (nint)(delegate*<Array, RuntimeFieldHandle, void>)(&AccountInitArray);
            accountUrlOps[8] = (nint)(delegate*<string, char[], int>)(&AccountIndexOfAny);
            accountUrlOps[9] = (nint)(delegate*<string, string>)(&AccountEscapeValue);
            accountUrlOps[10] = (nint)(delegate*<string, string, string, string>)(&AccountConcat3);
        }
    }

    /// <summary>
    /// Alert helpers read through UserDataVault.GetSettingValue and write through
    /// UpsertSettingValue. Their dates use UTC and the invariant culture, so a formatted day string
    /// does not change with the user's time zone or regional settings.
    /// </summary>
    private static string AlertReadSetting(string a) => UserDataVault.GetSettingValue(a);
    private static DateTime AlertUtcNow() => DateTime.UtcNow;
    private static System.Globalization.CultureInfo AlertInvariantCulture() => System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Formats with format string b through provider c; with the invariant culture, the same format
    /// gives the same text on every machine.
    /// </summary>
    private static string AlertFormatDate(ref DateTime a, string b, IFormatProvider c) => a.ToString(b, c);
    /// <summary>
    /// The comparison rule c decides case handling. Two nulls compare equal, and null against text
    /// gives false.
    /// </summary>
    private static bool AlertEquals(string a, string b, StringComparison c) => string.Equals(a, b, c);
    private static DateTime AlertMarkUtcNow() => DateTime.UtcNow;
    private static System.Globalization.CultureInfo AlertMarkInvariantCulture() => System.Globalization.CultureInfo.InvariantCulture;
    private static string AlertMarkFormatDate(ref DateTime a, string b, IFormatProvider c) => a.ToString(b, c);
    private static void AlertWriteSetting(string a, string b) => UserDataVault.UpsertSettingValue(a, b);
    private static bool GetFlagValue() => flagValue;
    private static void InitFlagOps()
    {
        unsafe
        {
            flagOps = new nint[1];
            flagOps[0] = (nint)(delegate*<bool>)(&GetFlagValue);
        }
    }

    /// <summary>
    /// Application.Current is typed as the base Application. The App setters below need it cast to
    /// App first, and that cast throws if the running application is another type.
    /// </summary>
    private static Microsoft.UI.Xaml.Application AppStateCurrent() => Microsoft.UI.Xaml.Application.Current;
    /// <summary>
    /// Each setter writes one field on the App instance, so the change is visible to all code
    /// reading that shared instance.
    /// </summary>
    private static void AppStateSetTrial(App a, bool b) => a.trialbool = b;
    private static void AppStateSetTb(App a, string b) => a.tb = b;
    private static void AppStateSetLicenseType(App a, string b) => a.license_type = b;
    private static void AppStateSetTimerStatus(App a, string b) => a.trial_timer_status = b;
    private static void AppStateWriteTestIni(string a) => UserDataVault.WriteTestIni(a);
    private static void InitAppStateOps()
    {
        unsafe
        {
            // Slot 0 fetches the application, slots 1 to 4 set App fields, and slot 5 writes
            // through UserDataVault.WriteTestIni.
            appStateOps = new nint[6];
            appStateOps[0] = (nint)(delegate*<Microsoft.UI.Xaml.Application>)(&AppStateCurrent);
            appStateOps[1] = (nint)(delegate*<App, bool, void>)(&AppStateSetTrial);
            appStateOps[2] = (nint)(delegate*<App, string, void>)(&AppStateSetTb);
            appStateOps[3] = (nint)(delegate*<App, string, void>)(&AppStateSetLicenseType);
            appStateOps[4] = (nint)(delegate*<App, string, void>)(&AppStateSetTimerStatus);
            appStateOps[5] = (nint)(delegate*<string, void>)(&AppStateWriteTestIni);
        }
    }

    private static string OptimizeReadSetting(string a) => UserDataVault.GetSettingValue(a);
    /// <summary>
    /// b is passed as the out target. On failure int.TryParse still overwrites it with 0, so a
    /// stored non-numeric value reads as zero.
    /// </summary>
    private static bool OptimizeTryParse(string a, ref int b) => int.TryParse(a, out b);
    /// <summary>
    /// Returns the larger value, e.g. (-3, 0) gives 0.
    /// </summary>
    private static int OptimizeMax(int a, int b) => Math.Max(a, b);
    private static int OptimizeCurrentCount() => GetOptimizeSuccessCount();
    /// <summary>
    /// int.ToString uses the current culture.
    /// </summary>
    private static string OptimizeFormatCount(ref int a) => a.ToString();
    private static void OptimizeWriteSetting(string a, string b) => UserDataVault.UpsertSettingValue(a, b);
    /// <summary>
    /// Returns the stored bool for key a, with b passed to UserDataVault.GetSettingBool as the
    /// fallback.
    /// </summary>
    private static bool ReadSettingBool(string a, bool b) => UserDataVault.GetSettingBool(a, b);
    private static void InitSettingReadOps()
    {
        unsafe
        {
            settingReadOps = new nint[1];
            settingReadOps[0] = (nint)(delegate*<string, bool, bool>)(&ReadSettingBool);
        }
    }

    private static void WriteSettingBool(string a, bool b) => UserDataVault.UpsertSettingBool(a, b);
    private static void InitSettingWriteOps()
    {
        unsafe
        {
            settingWriteOps = new nint[1];
            settingWriteOps[0] = (nint)(delegate*<string, bool, void>)(&WriteSettingBool);
        }
    }

    private static string MyAccountUrl(string a) => GetMyAccountUrl(a);
    private static bool MyAccountIsBlank(string a) => string.IsNullOrWhiteSpace(a);
    private static string MyAccountTrim(string a) => a.Trim();
    private static string MyAccountEscape(string a) => Uri.EscapeDataString(a);
    private static string MyAccountConcat2(string a, string b) => a + b;
    private static bool MyAccountContains(string a, char b) => a.Contains(b);
    private static string MyAccountConcat3(string a, string b, string c) => a + b + c;
    private static void InitMyAccountOps()
    {
        unsafe
        {
            // Seven slots: account URL, blank check, trim, escape, two-part concat, char Contains,
            // three-part concat.
            myAccountOps = new nint[7];
            myAccountOps[0] = (nint)(delegate*<string, string>)(&MyAccountUrl);
            myAccountOps[1] = (nint)(delegate*<string, bool>)(&MyAccountIsBlank);
            myAccountOps[2] = (nint)(delegate*<string, string>)(&MyAccountTrim);
            myAccountOps[3] = (nint)(delegate*<string, string>)(&MyAccountEscape);
            myAccountOps[4] = (nint)(delegate*<string, string, string>)(&MyAccountConcat2);
            myAccountOps[5] = (nint)(delegate*<string, char, bool>)(&MyAccountContains);
            myAccountOps[6] = (nint)(delegate*<string, string, string, string>)(&MyAccountConcat3);
        }
    }

    /// <summary>
    /// Passes both arguments unchanged to FreeUserDiscountService.GetPurchaseUrl.
    /// </summary>
    private static string PurchaseDiscountUrl(string a, string b) => FreeUserDiscountService.GetPurchaseUrl(a, b);
    private static bool PurchaseIsBlank(string a) => string.IsNullOrWhiteSpace(a);
    private static string PurchaseTrim(string a) => a.Trim();
    private static bool PurchaseContains(string a, char b) => a.Contains(b);
    private static string PurchaseEscape(string a) => Uri.EscapeDataString(a);
    private static string PurchaseConcat4(string a, string b, string c, string d) => a + b + c + d;
    private static void InitPurchaseUrlOps()
    {
        unsafe
        {
            // Six slots: discount URL, blank check, trim, char Contains, escape, four-part concat.
            purchaseUrlOps = new nint[6];
            purchaseUrlOps[0] = (nint)(delegate*<string, string, string>)(&PurchaseDiscountUrl);
            purchaseUrlOps[1] = (nint)(delegate*<string, bool>)(&PurchaseIsBlank);
            purchaseUrlOps[2] = (nint)(delegate*<string, string>)(&PurchaseTrim);
            purchaseUrlOps[3] = (nint)(delegate*<string, char, bool>)(&PurchaseContains);
            purchaseUrlOps[4] = (nint)(delegate*<string, string>)(&PurchaseEscape);
            purchaseUrlOps[5] = (nint)(delegate*<string, string, string, string, string>)(&PurchaseConcat4);
        }
    }

    private static string BrowserLanguage() => ResolveAppLanguage();
    private static string BrowserAccountUrl(string a, string b) => GetAccountUrl(a, b);
    private static string BrowserCouponUrl(string a, string b, string c) => GetCouponPurchaseUrl(a, b, c);
    private static Engine.Functions BrowserCreateFunctions() => new();
    /// <summary>
    /// Returns the int? that Engine.Functions.OpenBrowserSafe yields for URL b, mode c and argument
    /// d.
    /// </summary>
    private static int? BrowserOpenSafe(Engine.Functions a, string b, Models.TrayUrlBrowserMode c, string d) => a.OpenBrowserSafe(b, c, d);
    private static ProcessStartInfo BrowserCreateStartInfo(string a) => new(a);
    /// <summary>
    /// With UseShellExecute set to true, Process.Start hands a URL to the system's default handler;
    /// with false, .NET tries to run the string as an executable file.
    /// </summary>
    private static void BrowserSetUseShellExecute(ProcessStartInfo a, bool b) => a.UseShellExecute = b;
    /// <summary>
    /// Process.Start can return null when the shell handles the request without starting a new
    /// process.
    /// </summary>
    private static Process? BrowserStart(ProcessStartInfo a) => Process.Start(a);
    private static void InitBrowserOps()
    {
        unsafe
        {
            // Eight slots: 0 to 2 build the language, account and coupon URLs; 3 and 4 open a URL
            // through Engine.Functions; 5 to 7 start a shell process directly.
            browserOps = new nint[8];
            browserOps[0] = (nint)(delegate*<string>)(&BrowserLanguage);
            browserOps[1] = (nint)(delegate*<string, string, string>)(&BrowserAccountUrl);
            browserOps[2] = (nint)(delegate*<string, string, string, string>)(&BrowserCouponUrl);
            browserOps[3] = (nint)(delegate*<Engine.Functions>)(&BrowserCreateFunctions);
            browserOps[4] = (nint)(delegate*<Engine.Functions, string, Models.TrayUrlBrowserMode, string, int?>)(&BrowserOpenSafe);
            browserOps[5] = (nint)(delegate*<string, ProcessStartInfo>)(&BrowserCreateStartInfo);
            browserOps[6] = (nint)(delegate*<ProcessStartInfo, bool, void>)(&BrowserSetUseShellExecute);
            browserOps[7] = (nint)(delegate*<ProcessStartInfo, Process?>)(&BrowserStart);
        }
    }

    private static Microsoft.UI.Xaml.Application AppLanguageCurrent() => Microsoft.UI.Xaml.Application.Current;
    /// <summary>
    /// Reads the language field of the App instance; the caller must supply the Application already
    /// cast to App.
    /// </summary>
    private static string AppLanguageValue(App a) => a.language;
    private static void InitAppLanguageOps()
    {
        unsafe
        {
            appLanguageOps = new nint[2];
            appLanguageOps[0] = (nint)(delegate*<Microsoft.UI.Xaml.Application>)(&AppLanguageCurrent);
            appLanguageOps[1] = (nint)(delegate*<App, string>)(&AppLanguageValue);
        }
    }

    private static bool CompareText(string a, string b, StringComparison c) => string.Equals(a, b, c);
    private static void InitCompareOps()
    {
        unsafe
        {
            compareOps = new nint[1];
            compareOps[0] = (nint)(delegate*<string, string, StringComparison, bool>)(&CompareText);
        }
    }

    /// <summary>
    /// Each Ensure call rebuilds its table with no null check. Repeat calls therefore allocate a
    /// new array and replace the stored reference.
    /// </summary>
    private static void EnsureCompareOps() => InitCompareOps();
    private static void EnsureAppLanguageOps() => InitAppLanguageOps();
    private static void EnsureBrowserOps() => InitBrowserOps();
    private static void EnsurePurchaseUrlOps() => InitPurchaseUrlOps();
    private static void EnsureMyAccountOps() => InitMyAccountOps();
    private static void EnsureSettingWriteOps() => InitSettingWriteOps();
    private static void EnsureSettingReadOps() => InitSettingReadOps();
    private static void EnsurePendingOpsA() => FqbnCos();
    private static void EnsurePendingOpsB() => RestEventRegistrationTokenListWithCount();
    private static void EnsureAppStateOps() => InitAppStateOps();
    private static void EnsureFlagOps() => InitFlagOps();
    private static void EnsurePendingOpsC() => IsolatedStorageFilePermissionAttributeContextID();
    private static void EnsurePendingOpsD() => NoOptimizationVTI();
    private static void EnsureAccountUrlOps() => InitAccountUrlOps();
    private static void EnsureLanguageOpsG() => InitLanguageOpsG();
    private static void EnsureLanguageOpsF() => InitLanguageOpsF();
    private static void EnsureLanguageOpsE() => InitLanguageOpsE();
    private static void EnsureLanguageOpsD() => InitLanguageOpsD();
    private static void EnsureLanguageOpsC() => InitLanguageOpsC();
    private static void EnsureLanguageOpsB() => InitLanguageOpsB();
    private static void EnsureLanguageOpsA() => InitLanguageOpsA();
    private static void EnsureUrlTextOps() => InitUrlTextOps();
    /// <summary>
    /// Ignores all three arguments and returns a reference to the static field, so an assignment
    /// through the result replaces PayBaseUrl for every reader.
    /// </summary>
    private static ref string PayBaseUrlRef(object a, nint b, object[] c) { return ref PayBaseUrl; }

    /// <summary>
    /// Builds a new string from the whole char array; an empty or null array gives the empty
    /// string.
    /// </summary>
    private static string CharsToString(char[] a) => new string(a);
    /// <summary>
    /// Same pattern as PayBaseUrlRef: the arguments are ignored, and writing through the returned
    /// reference changes the shared Surface field.
    /// </summary>
    private static ref string SurfaceFirstWinRef(object a, nint b, object[] c) { return ref SurfaceFirstWin; }
    private static ref string SurfaceExpiryRef(object a, nint b, object[] c) { return ref SurfaceExpiry; }
    private static ref string SurfaceWinbackRef(object a, nint b, object[] c) { return ref SurfaceWinback; }
    private static ref string SurfaceChipRef(object a, nint b, object[] c) { return ref SurfaceChip; }
    private static ref string SurfaceAlertRef(object a, nint b, object[] c) { return ref SurfaceAlert; }
    private static ref string SurfaceShellRef(object a, nint b, object[] c) { return ref SurfaceShell; }
    private static ref string SurfaceBtnBuyRef(object a, nint b, object[] c) { return ref SurfaceBtnBuy; }
    /// <summary>
    /// Writable references to the private settings keys. A write here changes which stored setting
    /// later reads and writes address.
    /// </summary>
    private static ref string KeyAlertsDayRef(object a, nint b, object[] c) { return ref KeyAlertsDay; }
    private static ref string KeyOptimizeSuccessCountRef(object a, nint b, object[] c) { return ref KeyOptimizeSuccessCount; }
    private static ref string KeyLt24hRef(object a, nint b, object[] c) { return ref KeyLt24h; }
    /// <summary>
    /// Converts a day count, e.g. 7 gives seven days and 0.5 gives twelve hours; NaN throws.
    /// </summary>
    private static TimeSpan DaysToTimeSpan(double a) => TimeSpan.FromDays(a);

    /// <summary>Human-friendly remaining time (d / h / m).</summary>
    public static string FormatRemaining(TimeSpan remaining)
    {
        // Clamps negatives, so an expired span shows "0d 0h 0m" instead of negative parts.
        if (remaining.Ticks < 0) remaining = TimeSpan.Zero;
        // Use integer days (floor).
        var totalDays = (int)remaining.TotalDays;
        // The int cast truncates toward zero, which matches floor only because negatives were
        // clamped above. Hours (0–23) and Minutes (0–59) are the parts left after whole days and
        // hours, and seconds are dropped. For example, 47h 59m 50s has TotalDays 1.999 and gives
        // "1d 23h 59m".
        int hrs = remaining.Hours, min = remaining.Minutes;
        return $"{totalDays}d {hrs}h {min}m";
    }
}
