using System;

namespace lanneren.Engine
{
    public static partial class CatalogNewFlag
    {
        /// <summary>
        /// True while a "new"/"nowe" token of the catalog's ';'-separated function list is less
        /// than ActiveDays old (a bare token counts as new today).
        /// </summary>
        public static bool Has(string? functions)
        {
            foreach (var token in (functions ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (TryParseStartUtc(token, out var startUtc) && DateTime.UtcNow < startUtc.AddDays(ActiveDays))
                    return true;
            }
            return false;
        }
    }

    public static partial class CatalogSoonFlag
    {
        /// <summary>True when the ';'-separated function list carries the coming-soon token.</summary>
        public static bool Has(string? functions)
        {
            foreach (var token in (functions ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (token.Equals(Token, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
