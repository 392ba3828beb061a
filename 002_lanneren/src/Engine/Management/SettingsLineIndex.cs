using System;
using System.Collections.Generic;

namespace lanneren.Engine.Management
{
    internal static class SettingsLineIndex
    {
        public static Dictionary<string, string> Build(IEnumerable<string> lines)
        {
            Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);

            // Null input returns an empty map instead of throwing.
            if (lines == null)
                return map;

            foreach (string raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                // Splits at the first '=', so values may contain '='; "a=b=c" gives key "a", value
                // "b=c".
                int idx = raw.IndexOf('=');
                if (idx <= 0)
                    continue;

                string key = raw[..idx].Trim();
                string value = raw[(idx + 1)..].Trim();
                // Keeps the first value; later duplicates, including ones differing only in case,
                // are ignored.
                map.TryAdd(key, value);
            }

            return map;
        }
    }
}
