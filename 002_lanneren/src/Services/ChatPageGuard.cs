/*
 * Allows reading a page only for absolute http or https URLs whose host is not on a fixed deny
 * list.
 */
using System;
using System.Linq;

namespace lanneren.Services;

public static class ChatPageGuard
{
    /// <summary>
    /// Each entry blocks that exact host and any subdomain of it.
    /// </summary>
    private static readonly string[] NoRead =
    {
        "paypal.com", "stripe.com", "przelewy24.pl", "payu.pl", "payu.com", "tpay.com", "cashbill.pl", "blik.com", "revolut.com", "wise.com",
        "pkobp.pl", "ipko.pl", "mbank.pl", "santander.pl", "ing.pl", "pekao.com.pl", "aliorbank.pl", "millennium.pl", "bnpparibas.pl", "citibank.pl", "credit-agricole.pl", "velobank.pl", "nestbank.pl",
        "1password.com", "bitwarden.com", "lastpass.com", "accounts.google.com", "login.live.com", "login.microsoftonline.com",
        "pay.vendor.example"
    };

    public static bool MayRead(string url)
    {
        // Relative URLs, unparsable strings and other schemes such as file are refused.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u)
            || (u.Scheme != "http" && u.Scheme != "https"))
            return false;
        string host = u.Host.ToLowerInvariant();
        // A lowercase suffix match with a leading dot: "a.pay.vendor.example" is blocked, but
        // "xpay.vendor.example" is not.
        return !NoRead.Any(h => host == h || host.EndsWith("." + h, StringComparison.Ordinal));
    }
}
