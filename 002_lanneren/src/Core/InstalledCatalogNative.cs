using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace lanneren.Core
{
    /// <summary>
    /// The program file of a packaged app: the Executable of the first Application in the
    /// package folder's AppxManifest.xml.
    /// </summary>
    internal static class InstalledCatalogNative
    {
        public static string? TryPackageFolder(string sourceType, string packageFolder)
        {
            if (string.IsNullOrWhiteSpace(packageFolder) || !Directory.Exists(packageFolder)) return null;
            try
            {
                var manifest = Path.Combine(packageFolder, "AppxManifest.xml");
                if (!File.Exists(manifest)) return null;
                var doc = XDocument.Load(manifest);
                var exe = doc.Descendants().Where(e => e.Name.LocalName == "Application")
                    .Select(e => (string?)e.Attribute("Executable"))
                    .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
                if (exe is null) return null;
                var path = Path.Combine(packageFolder, exe.Replace('/', '\\'));
                return File.Exists(path) ? path : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
