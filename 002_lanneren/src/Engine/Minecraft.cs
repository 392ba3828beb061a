using System.IO.Compression;
using System.Net.Http;

namespace lanneren.Engine
{
    /// <summary>
    /// The games page's Minecraft step. The version list, the loader ids of a version and the mod
    /// packs (a pack's download, its base loader id and the base's download) come from the
    /// project's API (Functions.MinecraftApiAsync; an empty reply when offline, "error" /
    /// "notfound" when the server has nothing). The packs go into the launcher's folder
    /// (%APPDATA%\.minecraft): the base into "versions", the mods into "mods".
    /// </summary>
    public sealed class Minecraft
    {
        private static readonly Dictionary<string, McLoaderIds> LoaderCache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

        private static string LauncherFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");

        public Task<string> Get_Minecraft_Api_VersionsAsync() => new Functions().MinecraftApiAsync("minecraft_versions");

        /// <summary>
        /// The version list as "a|b|c": a JSON array's brackets and quotes go, commas and line
        /// breaks become '|'. Text without them comes back trimmed.
        /// </summary>
        public static string NormalizeApiText(string? raw)
        {
            string t = (raw ?? "").Trim().Trim('[', ']').Replace("\"", "");
            var parts = t.Split(new[] { ',', '|', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return string.Join("|", parts);
        }

        public Task<string> Get_ForgeFabricIDSAsync(string version) => new Functions().MinecraftApiAsync("minecraft_loaders", ("version", version ?? ""));

        /// <summary>
        /// Loader ids from "forge=47.2.0|fabric=0.15.7|neoforge=20.4.1" (':' works as '=' and ';'
        /// or a line break as '|'; keys in any case). Unknown keys are ignored.
        /// </summary>
        public static McLoaderIds ParseLoaderIds(string? raw)
        {
            var ids = new McLoaderIds();
            foreach (var pair in (raw ?? "").Split(new[] { '|', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int sep = pair.IndexOfAny(new[] { '=', ':' });
                if (sep <= 0) continue;
                string key = pair[..sep].Trim().ToLowerInvariant();
                string value = pair[(sep + 1)..].Trim();
                switch (key)
                {
                    case "forge": ids.ForgeId = value; break;
                    case "fabric": ids.FabricId = value; break;
                    case "neoforge": ids.NeoForgeId = value; break;
                }
            }
            return ids;
        }

        /// <summary>
        /// The loader ids of every version at once: one line a version, "version;forge=..|fabric=..".
        /// Versions without any loader are left out; an empty dictionary when the server has none.
        /// </summary>
        public async Task<Dictionary<string, McLoaderIds>> TryGetVersionsLoadersBulkAsync()
        {
            var result = new Dictionary<string, McLoaderIds>(StringComparer.OrdinalIgnoreCase);
            string raw = await new Functions().MinecraftApiAsync("minecraft_loaders_all").ConfigureAwait(false);
            foreach (var line in raw.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int sep = line.IndexOf(';');
                if (sep <= 0) continue;
                var ids = ParseLoaderIds(line[(sep + 1)..]);
                if (ids.HasAny) result[line[..sep].Trim()] = ids;
            }
            return result;
        }

        /// <summary>Fetches a version's loader ids once and keeps them for the next lookups.</summary>
        public async Task Prewarm_MinecraftLoaders_IDsAsync(string version)
        {
            if (string.IsNullOrWhiteSpace(version) || TryGetCachedLoaders(version, out _)) return;
            var ids = ParseLoaderIds(await Get_ForgeFabricIDSAsync(version).ConfigureAwait(false));
            if (!ids.HasAny) return;
            lock (LoaderCache) LoaderCache[version.Trim()] = ids;
        }

        public static bool TryGetCachedLoaders(string version, out McLoaderIds ids)
        {
            lock (LoaderCache) return LoaderCache.TryGetValue((version ?? "").Trim(), out ids!);
        }

        public Task<string> Get_Minecraft_Mods_URLAsync(string modsId) => new Functions().MinecraftApiAsync("minecraft_mods_url", ("modsid", modsId ?? ""));

        public Task<string> Get_Minecraft_Mods_BASEIDAsync(string modsId) => new Functions().MinecraftApiAsync("minecraft_mods_baseid", ("modsid", modsId ?? ""));

        public Task<string> Get_Minecraft_Mods_BASE_URLAsync(string baseId) => new Functions().MinecraftApiAsync("minecraft_mods_base_url", ("baseid", baseId ?? ""));

        /// <summary>The launcher's "versions" folder (made when missing), or "Error" without the launcher folder or a pack.</summary>
        public Task<string> Go_To_Base_Minecraft_FolderAsync(string modsUrl) => Task.FromResult(LauncherSubfolder("versions", modsUrl));

        /// <summary>The launcher's "mods" folder (made when missing), or "Error" without the launcher folder or a pack.</summary>
        public Task<string> Go_To_Mcloader_Mods_FolderAsync(string modsUrl) => Task.FromResult(LauncherSubfolder("mods", modsUrl));

        /// <summary>Puts the pack's base (loader version) into the versions folder.</summary>
        public Task Install_Mods_BaseAsync(string baseUrl, string versionsFolder) => DownloadIntoAsync(baseUrl, versionsFolder);

        /// <summary>Puts the pack's mods into the mods folder.</summary>
        public Task Install_Modsloader_And_ModsAsync(string modsFolder, string versionsFolder, string modsUrl) => DownloadIntoAsync(modsUrl, modsFolder);

        private static string LauncherSubfolder(string name, string packUrl)
        {
            if (!Directory.Exists(LauncherFolder) || !IsHttpUrl(packUrl)) return "Error";
            try { return Directory.CreateDirectory(Path.Combine(LauncherFolder, name)).FullName; }
            catch (IOException) { return "Error"; }
            catch (UnauthorizedAccessException) { return "Error"; }
        }

        /// <summary>A .zip is unpacked into the folder (files replaced); any other file is saved into it under its own name.</summary>
        private static async Task DownloadIntoAsync(string url, string folder)
        {
            if (!IsHttpUrl(url) || string.IsNullOrWhiteSpace(folder) || folder == "Error") return;
            Directory.CreateDirectory(folder);
            var bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
            string name = Path.GetFileName(new Uri(url).LocalPath);
            if (string.IsNullOrWhiteSpace(name)) name = "minecraft_pack.zip";
            if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
                zip.ExtractToDirectory(folder, overwriteFiles: true);
            }
            else
            {
                await File.WriteAllBytesAsync(Path.Combine(folder, name), bytes).ConfigureAwait(false);
            }
        }

        private static bool IsHttpUrl(string? url)
            => Uri.TryCreate(url ?? "", UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>The loader ids of one Minecraft version (kept ones first).</summary>
    public static class McLoaderUtil
    {
        public static async Task<McLoaderIds> FetchVersionLoaderIdsAsync(string version)
        {
            if (Minecraft.TryGetCachedLoaders(version, out var cached)) return cached;
            var mc = new Minecraft();
            await mc.Prewarm_MinecraftLoaders_IDsAsync(version).ConfigureAwait(false);
            return Minecraft.TryGetCachedLoaders(version, out var ids) ? ids : new McLoaderIds();
        }
    }

    /// <summary>The Minecraft version list for the version tiles.</summary>
    public static class McInstall
    {
        /// <summary>The versions the server lists ("error"/"notfound" left out); empty when offline.</summary>
        public static List<string> FetchVersionList()
        {
            string raw = new Minecraft().Get_Minecraft_Api_VersionsAsync().GetAwaiter().GetResult();
            return Minecraft.NormalizeApiText(raw).Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(v => !v.Equals("error", StringComparison.OrdinalIgnoreCase) && !v.Equals("notfound", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
    }
}
