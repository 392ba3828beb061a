using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Models;

namespace lanneren.Services;

/// <summary>
/// The public part of TrialUpsellService: the site links in the app's language (pl or en), the
/// purchase page, the optimize-success counter and the once-only prompt flags. Purchase only opens
/// a page; nothing here starts a trial or grants a licence.
/// </summary>
public static partial class TrialUpsellService
{
    /// <summary>The site the account pages live on; the ApiAddress setting points it at a server.</summary>
    private const string SiteBaseUrl = "https://lanneren.example/";

    /// <summary>Only "pl…" tags count as Polish; blank falls back to the app's language.</summary>
    public static bool IsPolish(string lang) => AppLanguage.IsPolish(string.IsNullOrWhiteSpace(lang) ? ResolveAppLanguage() : lang);

    /// <summary>The running App's language, English when there is no App.</summary>
    public static string ResolveAppLanguage()
        => Microsoft.UI.Xaml.Application.Current is App app && !string.IsNullOrWhiteSpace(app.language) ? app.language : AppLanguage.English;

    private static string SitePage(string lang, string path)
        => ApiAddress.Resolve(SiteBaseUrl + (IsPolish(lang) ? "pl/" : "") + path);

    public static string GetMyAccountUrl(string lang) => SitePage(lang, "my-account/");
    public static string GetSubscriptionsUrl(string lang) => SitePage(lang, "my-account/subscriptions/");
    public static string GetDevicesUrl(string lang) => SitePage(lang, "my-account/devices/");
    public static string GetRegisterUrl(string lang) => SitePage(lang, "register/");
    public static string GetChangelogsWebUrl(string lang) => SitePage(lang, "changelog/");
    public static string GetAppLoginCodeUrl(string lang) => SitePage(lang, "app-login/");

    public static string GetEulaWebUrl(string lang)
        => ApiAddress.Resolve(IsPolish(lang) ? Engine.Legal.EulaUpdateAccept.DefaultUrlPl : Engine.Legal.EulaUpdateAccept.DefaultUrlEn);

    /// <summary>The pay page for a source, tagged with where the click came from.</summary>
    public static string GetAccountUrl(string lang, string source)
        => ApiAddress.Resolve(PayBaseUrl.TrimEnd('/') + "/" + (IsPolish(lang) ? "pl/" : "")
                              + "?utm_source=" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(source) ? SurfaceBtnBuy : source.Trim()));

    /// <summary>The shop page for a plan with the free-user coupon, tagged with the source.</summary>
    public static string GetCouponPurchaseUrl(string lang, string plan, string source)
    {
        string url = FreeUserDiscountService.GetPurchaseUrl(lang, plan);
        if (string.IsNullOrWhiteSpace(source)) return ApiAddress.Resolve(url);
        return ApiAddress.Resolve(url + (url.Contains('?') ? "&" : "?") + "utm_source=" + Uri.EscapeDataString(source.Trim()));
    }

    /// <summary>The browser sign-in link of the desktop app: account site + session, machine and the page to land on.</summary>
    public static string GetDesktopAutologinUrl(string lang, string sessionId, string hwid, string next)
    {
        string url = GetMyAccountUrl(lang).TrimEnd('/') + "/autologin?session=" + Uri.EscapeDataString(sessionId ?? string.Empty)
                     + "&hwid=" + Uri.EscapeDataString(hwid ?? string.Empty);
        return string.IsNullOrWhiteSpace(next) ? url : url + "&next=" + Uri.EscapeDataString(next.Trim());
    }

    /// <summary>Links to the account pages from an alert get the alert's tag; other links stay as they are.</summary>
    public static string AppendAlertUtmIfAccountUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return url;
        string account = GetMyAccountUrl(AppLanguage.English);
        string accountPl = GetMyAccountUrl(AppLanguage.Polish);
        if (url.IndexOf(account, StringComparison.OrdinalIgnoreCase) < 0 && url.IndexOf(accountPl, StringComparison.OrdinalIgnoreCase) < 0)
            return url;
        return url + (url.Contains('?') ? "&" : "?") + "utm_source=" + Uri.EscapeDataString(SurfaceAlert);
    }

    /// <summary>
    /// Opens the purchase page in the browser. arm: an upgrade of the account (the pay page);
    /// otherwise a free user the discount applies to gets the shop page with the coupon.
    /// </summary>
    public static void OpenPurchase(string source, bool arm = false)
    {
        string lang = ResolveAppLanguage();
        string url = !arm && Microsoft.UI.Xaml.Application.Current is App app && FreeUserDiscountService.IsEligible(app)
            ? GetCouponPurchaseUrl(lang, "basic", source)
            : GetAccountUrl(lang, source);
        try
        {
            new Functions().OpenBrowserSafe(url, TrayUrlBrowserMode.ReuseTab, null);
        }
        catch
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }
    }

    /// <summary>The Home trial button: no trial is started from here; it opens the plans page.</summary>
    public static Task StartTrialFromHomeAsync(Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        OpenPurchase("home_trial", false);
        return Task.CompletedTask;
    }

    public static int GetOptimizeSuccessCount()
        => int.TryParse(UserDataVault.GetSettingValue(KeyOptimizeSuccessCount), out int n) ? Math.Max(n, 0) : 0;

    /// <summary>Counts a successful optimize; true on every OptimizeUpsellEvery-th one.</summary>
    public static bool RegisterOptimizeSuccessAndShouldShowUpsell()
    {
        int count = GetOptimizeSuccessCount() + 1;
        UserDataVault.UpsertSettingValue(KeyOptimizeSuccessCount, count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return count % OptimizeUpsellEvery == 0;
    }

    public static bool IsLt24hPromptShown() => UserDataVault.GetSettingBool(KeyLt24h, false);
    public static void MarkLt24hPromptShown() => UserDataVault.UpsertSettingBool(KeyLt24h, true);

    // The first commit fills the surface names and setting keys from hidden strings whose proxies
    // exist nowhere. They are not decoded: each proxy gives a neutral placeholder of its own
    // ("h" + 8 hex digits of the proxy's name), so the keys stay apart and the values stay hidden.
    private static string Placeholder(string name)
        => "h" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)), 0, 4).ToLowerInvariant();

    private static string t_2A0F2D() => Placeholder(nameof(t_2A0F2D));
    private static string i1O0FM() => Placeholder(nameof(i1O0FM));
    private static string d76_fU() => Placeholder(nameof(d76_fU));
    private static string a9L() => Placeholder(nameof(a9L));
    private static string jd1RSU() => Placeholder(nameof(jd1RSU));
    private static string ZF5u0() => Placeholder(nameof(ZF5u0));
    private static string MC6() => Placeholder(nameof(MC6));
    private static string HAMfg() => Placeholder(nameof(HAMfg));
    private static string x_w() => Placeholder(nameof(x_w));
    private static string s8P7() => Placeholder(nameof(s8P7));

    // The four call tables the Ensure methods name (the alert-day and optimize-count helpers above).
    private static void FqbnCos()
    {
        unsafe
        {
            pendingOpsA = new nint[5];
            pendingOpsA[0] = (nint)(delegate*<string, string>)(&AlertReadSetting);
            pendingOpsA[1] = (nint)(delegate*<DateTime>)(&AlertUtcNow);
            pendingOpsA[2] = (nint)(delegate*<System.Globalization.CultureInfo>)(&AlertInvariantCulture);
            pendingOpsA[3] = (nint)(delegate*<ref DateTime, string, IFormatProvider, string>)(&AlertFormatDate);
            pendingOpsA[4] = (nint)(delegate*<string, string, StringComparison, bool>)(&AlertEquals);
        }
    }

    private static void RestEventRegistrationTokenListWithCount()
    {
        unsafe
        {
            pendingOpsB = new nint[4];
            pendingOpsB[0] = (nint)(delegate*<DateTime>)(&AlertMarkUtcNow);
            pendingOpsB[1] = (nint)(delegate*<System.Globalization.CultureInfo>)(&AlertMarkInvariantCulture);
            pendingOpsB[2] = (nint)(delegate*<ref DateTime, string, IFormatProvider, string>)(&AlertMarkFormatDate);
            pendingOpsB[3] = (nint)(delegate*<string, string, void>)(&AlertWriteSetting);
        }
    }

    private static void IsolatedStorageFilePermissionAttributeContextID()
    {
        unsafe
        {
            pendingOpsC = new nint[3];
            pendingOpsC[0] = (nint)(delegate*<string, string>)(&OptimizeReadSetting);
            pendingOpsC[1] = (nint)(delegate*<string, ref int, bool>)(&OptimizeTryParse);
            pendingOpsC[2] = (nint)(delegate*<int, int, int>)(&OptimizeMax);
        }
    }

    private static void NoOptimizationVTI()
    {
        unsafe
        {
            pendingOpsD = new nint[3];
            pendingOpsD[0] = (nint)(delegate*<int>)(&OptimizeCurrentCount);
            pendingOpsD[1] = (nint)(delegate*<ref int, string>)(&OptimizeFormatCount);
            pendingOpsD[2] = (nint)(delegate*<string, string, void>)(&OptimizeWriteSetting);
        }
    }
}

/// <summary>
/// Hidden-string proxies the first commit names but does not hold. Nothing is decoded: an address
/// comes back as a placeholder the way Engine/ApiCrypto.B64DecodeUtf8 gives one (under
/// api.lanneren.example, which the ApiAddress setting points at this machine).
/// </summary>
internal static class Internals
{
    internal static string NullableSubstituteChecksum2Build()
        => Engine.ApiCrypto.ApiCrypto.B64DecodeUtf8(nameof(NullableSubstituteChecksum2Build));
}
