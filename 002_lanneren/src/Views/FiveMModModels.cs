using System.Collections.Generic;

namespace lanneren.Views
{
    /// <summary>One FiveM add-on group of the games page's mod list (its options are the choices in it).</summary>
    public sealed class FiveMModGroup
    {
        public string GroupKey { get; set; } = "";
        public string Title { get; set; } = "";
        public List<FiveMSetting> Options { get; set; } = new();
        public int GroupVersion { get; set; }
        /// <summary>The group holds only the one-click "optimize FiveM" action.</summary>
        public bool OneClickOnly { get; set; }
    }

    /// <summary>One choice of a FiveM add-on group.</summary>
    public sealed class FiveMSetting
    {
        private const string SmoothKey = "smoothoptimizations";

        public string Name { get; set; } = "";
        public int OptionSet { get; set; }
        public string OptionKey { get; set; } = "";
        public string GroupKey { get; set; } = "";
        public FiveMModGroup? Group { get; set; }
        /// <summary>Only one choice of the group can be on.</summary>
        public bool IsMutuallyExclusive { get; set; }
        public bool Installed { get; set; }
        /// <summary>The group's main (summary / one-click) row.</summary>
        public bool IsSmoothOptimizeMain { get; set; }
        /// <summary>Found installed on disk although the add-on list no longer offers it.</summary>
        public bool IsSmoothLeftoverInstalledOption { get; set; }
        public bool IsHiddenAsAdditionalOption { get; set; }
        public int PendingMissingFileCount { get; set; }

        /// <summary>A choice of the one-click "optimize FiveM" group.</summary>
        public bool IsSmoothOptimizeOption => string.Equals(GroupKey, SmoothKey, System.StringComparison.OrdinalIgnoreCase);

        /// <summary>The one-click optimize switch itself (its main row or its own key).</summary>
        public bool IsSmoothOptimizeToggle() => IsSmoothOptimizeMain || string.Equals(OptionKey, SmoothKey, System.StringComparison.OrdinalIgnoreCase);

        /// <summary>The choice counts as active for its group's summary row when it is installed.</summary>
        public bool IsSmoothOptimizeStackActive() => Installed;
    }

    /// <summary>A FiveM add-on without choices.</summary>
    public sealed class FiveMSingle
    {
        public string Name { get; set; } = "";
        public string AppKey { get; set; } = "";
        public bool Installed { get; set; }
    }
}
