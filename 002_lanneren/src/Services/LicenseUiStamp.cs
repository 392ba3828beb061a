/*
 * Builds a pipe-joined fingerprint of the app's license state plus a caller-supplied extra, and
 * reports a change only when it differs from the previous call's fingerprint, so repeated UI
 * refreshes can be skipped.
 */
using System.Globalization;

namespace lanneren.Services
{
    /// <summary>ข้าม refresh UI ซ้ำเมื่อ state ไม่เปลี่ยน</summary>
    internal sealed class LicenseUiStamp
    {
        /// <summary>
        /// Starts null, so the first call always reports a change.
        /// </summary>
        private string? _last;

        public bool Changed(App app, string extra = "")
        {
            var snap = Snapshot(app) + "|" + extra;
            if (string.Equals(snap, _last, System.StringComparison.Ordinal))
                return false;
            _last = snap;
            return true;
        }

        private static string Snapshot(App? app)
        {
            // A null app still yields a fingerprint of "|" plus the extra.
            if (app == null)
                return "";
            return string.Join("|",
                app.AccountKey,
                App.NormalizeLicenseType(app.license_type),
                app.HasProCatalogAccess() ? "1" : "0",
                app.trialbool ? "1" : "0",
                app.trialPartner ? "1" : "0",
                TrialUiHelper.CanOfferTrial(app) ? "1" : "0",
                AppSettingsLoader.Generation.ToString(CultureInfo.InvariantCulture));
        }
    }
}
