/*
 * Maps raw validity text from the API to display text: blank or error becomes a localized error,
 * free-list markers become a localized label, no-data markers become a dash, and anything else
 * passes through unchanged.
 */
using lanneren.Properties.Langs;

namespace lanneren.Services
{
    /// <summary>รูปแบบข้อความวันหมดอายุจาก API สำหรับแสดงผล</summary>
    public static class LicenseValidityText
    {
        public static string Format(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw) ||
                raw.Equals("error", System.StringComparison.OrdinalIgnoreCase))
                return lang.account_error;

            if (raw is "Free List" or "FreeList")
                return lang.account_free_list;

            if (raw is "No data" or "No info" or "NoData")
                return "-";

            return raw;
        }

        /// <summary>
        /// Unlike Format, only blank text and "error" in any case count as no value; no-data
        /// markers still count as displayable.
        /// </summary>
        public static bool HasDisplayValue(string? raw)
            => !string.IsNullOrWhiteSpace(raw) && !raw.Equals("Error", System.StringComparison.OrdinalIgnoreCase);
    }
}
