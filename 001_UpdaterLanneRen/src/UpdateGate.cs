using System;

namespace Updater_LanneRen
{
    public static class UpdateGate
    {
        /// <summary>
        /// Last released version that predates the update plan model.
        /// </summary>
        public const string LastLegacy = "2.3.1.5";

        /// <summary>
        /// True when the given version is newer than LastLegacy, so the plan
        /// model applies. False on empty input, older versions or parse failure.
        /// </summary>
        public static bool UseNewPlan(string apiVersion)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(apiVersion))
                {
                    return false;
                }
                Version cur = new Version(apiVersion.Trim());
                Version solvoVia = new Version(LastLegacy);
                return cur.CompareTo(solvoVia) > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
