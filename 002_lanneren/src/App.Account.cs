namespace lanneren;

/// <summary>Sent with App.AccountChanged (login, logout, account switch).</summary>
public sealed class AccountChangedEventArgs : EventArgs
{
}

// Account state; the login window and StartupPipeline set it.
public partial class App
{
    private bool _isLoggedIn;
    private string _username = "";

    /// <summary>Raised when the login state or the account name changes.</summary>
    public event EventHandler<AccountChangedEventArgs> AccountChanged;

    public bool IsLoggedIn
    {
        get => _isLoggedIn;
        set
        {
            if (_isLoggedIn == value) return;
            _isLoggedIn = value;
            AccountChanged?.Invoke(this, new AccountChangedEventArgs());
            NotifyLicenseUiChanged();
        }
    }

    public string username
    {
        get => _username;
        set
        {
            if (string.Equals(_username, value, StringComparison.Ordinal)) return;
            _username = value;
            AccountChanged?.Invoke(this, new AccountChangedEventArgs());
        }
    }

    public string AccountEmail = "";
    public bool autologinbool;
    public string hwid = "";

    /// <summary>Identifies the signed-in account in UI stamps; "" when logged out.</summary>
    public string AccountKey => IsLoggedIn ? username ?? "" : "";

    /// <summary>Credentials of the signed-in account, as the API client sends them.</summary>
    public static string Username;
    public static string Password;

    public static string CurrentUsername => Current?.username ?? "";
}
