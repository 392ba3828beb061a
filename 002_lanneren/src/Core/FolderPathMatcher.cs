using System;
using System.Collections.Generic;

namespace lanneren.Core
{
    /// <summary>
    /// Holds the folder being added by InstalledAppScanner.AddUniqueFolder; xhs tells whether a
    /// listed folder is the same path (case-insensitive).
    /// </summary>
    internal sealed class FolderPathMatcher
    {
        public string trimmed;

        public bool xhs(string existing) =>
            string.Equals(existing?.TrimEnd('\\', '/'), trimmed, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The folders collected so far, passed by ref while scanning.</summary>
    internal struct FolderAccumulator
    {
        public List<string> result;
    }
}
