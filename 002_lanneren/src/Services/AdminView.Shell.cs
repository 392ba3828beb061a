using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

namespace lanneren.Services;

// The check half of AdminView: the answer is the logged-in account's admin flag from the licence
// reply (App.license_admin); the preview switch is the admin's own, kept for the session.
internal static partial class AdminView
{
    static AdminView() => RetryAfterFail = TimeSpan.FromMinutes(5);

    /// <summary>True when the current account is a server admin.</summary>
    internal static bool IsServerAdmin { get { lock (Gate) return _flag; } }

    /// <summary>The admin preview switch; always off for anyone who is not an admin.</summary>
    internal static bool PreviewOn { get { lock (Gate) return _flag && _preview == true; } }

    internal static void SetPreview(bool on)
    {
        lock (Gate)
        {
            if (!_flag) return;
            _preview = on;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Reads the answer again for the current account. Without force an answer for the same account
    /// is kept until RetryAfterFail has passed. Changed is raised only when the answer changes.
    /// </summary>
    internal static Task RefreshAsync(bool force)
    {
        if (Interlocked.Exchange(ref _checking, 1) == 1) return Task.CompletedTask;
        bool changed;
        try
        {
            var app = Application.Current as App;
            string account = app?.AccountKey ?? "";
            bool admin = app is not null && app.IsLoggedIn && app.license_admin;
            lock (Gate)
            {
                if (!force && _answered && _checkedAccount == account && DateTime.UtcNow - _lastCheckUtc < RetryAfterFail)
                    return Task.CompletedTask;
                changed = !_answered || _flag != admin || _checkedAccount != account;
                // Another account never inherits the previous account's preview switch.
                if (_checkedAccount != account) _preview = null;
                _flag = admin;
                _answered = true;
                _checkedAccount = account;
                _lastCheckUtc = DateTime.UtcNow;
                if (changed) _epoch++;
            }
        }
        finally { Volatile.Write(ref _checking, 0); }
        if (changed) Changed?.Invoke();
        return Task.CompletedTask;
    }
}
