using lanneren.Models;

namespace lanneren;

// Licence state of the running app. The login, licence and trial code (LoginWindow, StartupPipeline,
// AppSessionTimers, Functions) set these fields; everything here only reads them. Nothing is granted
// by default: a fresh App is logged out, on the basic type, with no trial and no partner licence.
public partial class App
{
    private string _licenseType = "";
    private bool _trialbool;
    private bool _trialPartner;

    /// <summary>Raised whenever a licence, trial or partner flag changes, and by NotifyLicenseUiChanged.</summary>
    public event EventHandler LicenseUiChanged;

    /// <summary>Licence type reported by the server ("basic", "pro"); empty until a check ran.</summary>
    public string license_type
    {
        get => _licenseType;
        set
        {
            if (string.Equals(_licenseType, value, StringComparison.Ordinal)) return;
            _licenseType = value;
            NotifyLicenseUiChanged();
        }
    }

    /// <summary>A time-limited trial runs (set by the trial check).</summary>
    public bool trialbool
    {
        get => _trialbool;
        set
        {
            if (_trialbool == value) return;
            _trialbool = value;
            NotifyLicenseUiChanged();
        }
    }

    /// <summary>A partner licence (PartnerLic) is active.</summary>
    public bool trialPartner
    {
        get => _trialPartner;
        set
        {
            if (_trialPartner == value) return;
            _trialPartner = value;
            NotifyLicenseUiChanged();
        }
    }

    /// <summary>Trial marker the trial check writes ("tr" while the trial file is valid).</summary>
    public string tb = "";
    public string trial_timer_status = "";
    public bool TrialOfferLocked;
    public string license_tier = "";
    public bool license_admin;
    public string nextPayment = "";

    /// <summary>The partner licence record; null when none was found.</summary>
    public static LicenseDataPLL PartnerLic;

    /// <summary>The current app is on a trial (time-limited or partner).</summary>
    public static bool IsTrial => Current is App app && (app.trialbool || app.trialPartner);

    /// <summary>Lower-case, trimmed licence type; "" for null or blank.</summary>
    public static string NormalizeLicenseType(string licenseType) =>
        string.IsNullOrWhiteSpace(licenseType) ? "" : licenseType.Trim().ToLowerInvariant();

    /// <summary>Only the paid "pro" type counts (any casing); basic, trial and unknown types do not.</summary>
    public static bool IsProLicenseType(string licenseType) =>
        NormalizeLicenseType(licenseType) == "pro";

    /// <summary>
    /// Pro catalogue access: a partner licence, a running trial, or a logged-in account with a paid
    /// Pro licence (the rule AccountV shows).
    /// </summary>
    public bool HasProCatalogAccess() =>
        trialPartner || trialbool || (IsLoggedIn && IsProLicenseType(license_type));

    public bool HasProCatalog() => HasProCatalogAccess();

    /// <summary>A paid Pro licence on a logged-in account (no trial, no partner licence).</summary>
    public bool HasProLicense() =>
        IsLoggedIn && IsProLicenseType(license_type) && !trialbool && !trialPartner;

    public void NotifyLicenseUiChanged() => LicenseUiChanged?.Invoke(this, EventArgs.Empty);
}

// Licence-key cache SwApiClient.CheckLicenseTypeAsync reads before asking the server. It lives in memory
// only and is filled only by SaveLicenseKeyAsync, which SwApiClient calls after the server answered with a
// licence tier; a fresh App holds no verified key, so its first check always goes to the server.
public partial class App
{
    private const string NoLicenseTier = "0easyoptimizer.4.0.s";
    private DateTime? _licenseKeySavedUtc;
    private string _licenseKeyUser = "";

    /// <summary>The server confirmed this account's licence less than 24 hours ago (and it is still logged in).</summary>
    public bool IsLicenseKeyVerified()
    {
        if (_licenseKeySavedUtc is not DateTime saved || !IsLoggedIn) return false;
        if (!string.Equals(_licenseKeyUser, Username ?? "", StringComparison.Ordinal)) return false;
        TimeSpan age = DateTime.UtcNow - saved;
        return age >= TimeSpan.Zero && age < TimeSpan.FromHours(24);
    }

    /// <summary>The tier the last verified check stored in license_type; tier 0 when it holds no tier.</summary>
    public string CachedLicenseType() =>
        license_type is "0easyoptimizer.4.0.s" or "1easyoptimizer.4.0.s" or "2easyoptimizer.4.0.s" or "3easyoptimizer.4.0.s"
            ? license_type
            : NoLicenseTier;

    /// <summary>The licence key saved for this machine ("" when none was saved); the server checks it.</summary>
    public string GetHWIDLicenceKey() => SettingStringRead("HWIDLicenceKey", "");

    /// <summary>Marks the licence as verified by the server at <paramref name="verifiedUtc"/>.</summary>
    public Task SaveLicenseKeyAsync(DateTime verifiedUtc)
    {
        _licenseKeySavedUtc = verifiedUtc;
        _licenseKeyUser = Username ?? "";
        return Task.CompletedTask;
    }
}

// Licence refresh: asks the server again (Functions.RefreshLicenseInfoAsync) and tells the UI.
public partial class App
{
    private System.Threading.Timer _licenseRefreshTimer;

    /// <summary>Reads the licence type from the server again (after a trial start or login change).</summary>
    public async Task RefreshLicenseStateAsync()
    {
        await new lanneren.Engine.Functions().RefreshLicenseInfoAsync(true).ConfigureAwait(true);
        NotifyLicenseUiChanged();
    }

    /// <summary>Refreshes the licence state once an hour from now on (StartupPipeline starts it once).</summary>
    public void StartLicenseRefreshTimer()
    {
        if (_licenseRefreshTimer != null) return;
        _licenseRefreshTimer = new System.Threading.Timer(_ => _ = RefreshLicenseStateSafeAsync(), null,
            TimeSpan.FromHours(1), TimeSpan.FromHours(1));
    }

    private async Task RefreshLicenseStateSafeAsync()
    {
        try { await RefreshLicenseStateAsync().ConfigureAwait(false); }
        catch (Exception ex) { lanneren.Core.LiveTraceLog.Log("licence", "refresh failed: " + ex.GetType().Name); }
    }
}
