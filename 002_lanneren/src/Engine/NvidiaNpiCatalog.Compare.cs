using System;
using System.Collections.Generic;

namespace lanneren.Engine;

public static partial class NvidiaNpiCatalog
{
    private sealed partial class NpiVersionComparer
    {
        /// <summary>
        /// Dotted versions part by part: numbers by value ("2.10" after "2.9"), other parts
        /// ordinally ignoring case; a missing part sorts first; null sorts before anything.
        /// </summary>
        public int Compare(string? x, string? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return -1;
            if (y == null) return 1;
            var a = x.Trim().TrimStart('v', 'V').Split('.', '-', '_');
            var b = y.Trim().TrimStart('v', 'V').Split('.', '-', '_');
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                if (i >= a.Length) return -1;
                if (i >= b.Length) return 1;
                int c = long.TryParse(a[i], out var na) && long.TryParse(b[i], out var nb)
                    ? na.CompareTo(nb)
                    : string.Compare(a[i], b[i], StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
            }
            return 0;
        }
    }
}
