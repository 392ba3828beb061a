/*
 * Builds the phone remote's view of vault shortcuts and launches one on request. ListForPhone
 * reads items and groups through SafeItems and SafeGroups, which turn an uninitialized vault or a
 * read failure into empty lists. It sorts items into per-group buckets and renders each one with
 * ItemJson, which adds a kind key and an optional inline icon. Run finds an item by id and hands
 * the TrayShortcut built by ToShortcut to TrayLaunchService. FromShortcut converts the other way
 * and mints an id when the shortcut has none.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using lanneren.Engine.Management;
using lanneren.Models;
using lanneren.Services;

namespace lanneren.Core
{
    // Lets the phone remote launch vault shortcuts and serves them grouped into
    // tabs. Every group with an id is listed, even when it holds no shortcuts;
    // shortcuts left uncategorized come back as a separate ungrouped list.
    internal static class MobileMacroApi
    {
        // { "groups": [ { id, name, items: [...] } ], "items": [ uncategorized... ] }
        public static JObject ListForPhone()
        {
            List<MobileMacroDto> all = SafeItems();
            List<MobileMacroGroupDto> groups = SafeGroups();

            // Map each group id -> its items array.
            Dictionary<string, JArray> itemsByGroup = new(System.StringComparer.OrdinalIgnoreCase);
            foreach (MobileMacroGroupDto group in groups)
            {
                if (!string.IsNullOrWhiteSpace(group.Id)) itemsByGroup[group.Id] = new JArray();
            }

            JArray ungrouped = new();
            foreach (MobileMacroDto dto in all)
            {
                // Items lacking an id or a name are dropped entirely rather than listed as
                // ungrouped.
                if (string.IsNullOrWhiteSpace(dto.Id) || string.IsNullOrWhiteSpace(dto.Name)) continue;
                JObject entry = ItemJson(dto);
                string gid = dto.GroupId ?? "";
                // A blank GroupId, or one naming no listed group (say "g9" when no group "g9"
                // exists), sends the item to the ungrouped list.
                if (!string.IsNullOrWhiteSpace(gid) && itemsByGroup.TryGetValue(gid, out JArray bucket))
                    bucket.Add(entry);
                else
                    ungrouped.Add(entry);
            }

            JArray groupsArray = new();
            foreach (MobileMacroGroupDto group in groups)
            {
                // Id-less groups are skipped here as well, matching the bucket setup above; a
                // blank name falls back to the id.
                if (string.IsNullOrWhiteSpace(group.Id)) continue;
                groupsArray.Add(new JObject
                {
                    ["id"] = group.Id,
                    ["name"] = string.IsNullOrWhiteSpace(group.Name) ? group.Id : group.Name,
                    ["items"] = itemsByGroup.TryGetValue(group.Id, out JArray bucket) ? bucket : new JArray()
                });
            }

            return new JObject { ["groups"] = groupsArray, ["items"] = ungrouped };
        }

        private static JObject ItemJson(MobileMacroDto dto)
        {
            JObject obj = new()
            {
                ["id"] = dto.Id,
                ["name"] = dto.Name,
                ["kind"] = KindKey(dto.Command)
            };

            string icon = IconData(dto);
            if (!string.IsNullOrEmpty(icon))
                obj["icon"] = icon;

            return obj;
        }

        // The stored icon, else the icon resolved from the command. Sent as a small
        // data URI so the phone draws the real image instead of a generic glyph.
        private static string IconData(MobileMacroDto dto)
        {
            try
            {
                string path = dto.IconPath;
                // The stored path is used only if it is non-blank and exists on disk; otherwise an
                // icon is resolved from the command and its browser executable.
                if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
                    path = TrayShortcutIconHelper.TryResolveIconFromCommand(
                        TrayShortcutCommandHelper.DetectKind(dto.Command), dto.Command, dto.Command, dto.UrlBrowserExecutable);
                if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
                    return null;

                byte[] bytes = System.IO.File.ReadAllBytes(path);
                // Both bounds are inclusive, so 24 to 14,000 bytes pass; a 14,000-byte file
                // becomes 18,668 base64 characters plus the data-URI prefix.
                if (bytes.Length < 24 || bytes.Length > 14000)
                    return null; // too small to be a real image, or too big to bother with

                string ext = System.IO.Path.GetExtension(path) ?? "";
                // The MIME type comes only from the extension: anything other than .jpg or .jpeg
                // is labelled image/png.
                string mime = (ext.Equals(".jpg", System.StringComparison.OrdinalIgnoreCase)
                               || ext.Equals(".jpeg", System.StringComparison.OrdinalIgnoreCase))
                              ? "image/jpeg" : "image/png";
                return "data:" + mime + ";base64," + System.Convert.ToBase64String(bytes);
            }
            catch
            {
                // Any read or resolution error means the item is sent without an icon instead of
                // failing the whole listing.
                return null;
            }
        }

        public static string Run(string id, out string error)
        {
            error = null;
            // Callers get a null result plus an error code: "unknown_id" for a blank or unmatched
            // id, "empty_command" for an item with nothing to launch.
            if (string.IsNullOrWhiteSpace(id)) { error = "unknown_id"; return null; }

            MobileMacroDto dto = null;
            foreach (MobileMacroDto candidate in SafeItems())
            {
                // The incoming id is trimmed and compared case-insensitively; the first matching
                // item wins.
                if (System.StringComparer.OrdinalIgnoreCase.Equals(candidate.Id, id.Trim()))
                {
                    dto = candidate;
                    break;
                }
            }

            if (dto == null) { error = "unknown_id"; return null; }
            if (string.IsNullOrWhiteSpace(dto.Command)) { error = "empty_command"; return null; }

            TrayLaunchService.LaunchShortcutOnUi(ToShortcut(dto), null);
            // The item's name is returned on success so the caller can report what was launched.
            return dto.Name;
        }

        public static TrayShortcut ToShortcut(MobileMacroDto dto)
        {
            // Null name, arguments, source type and browser executable become empty strings, and a
            // blank icon path becomes null.
            TrayShortcut shortcut = new()
            {
                Name = dto.Name ?? string.Empty,
                Command = dto.Command,
                Arguments = dto.Arguments ?? string.Empty,
                SourceType = dto.SourceType ?? string.Empty,
                RunAsAdmin = dto.RunAsAdmin,
                IconPath = string.IsNullOrWhiteSpace(dto.IconPath) ? null : dto.IconPath,
                UrlBrowserMode = (TrayUrlBrowserMode)dto.UrlBrowserMode,
                UrlBrowserExecutable = dto.UrlBrowserExecutable ?? string.Empty,
            };

            // The vault id is stamped onto the shortcut so it keeps the same identity as the
            // stored item.
            shortcut.AssignPersistedId(dto.Id);
            return shortcut;
        }

        public static MobileMacroDto FromShortcut(TrayShortcut shortcut)
        {
            // A null shortcut yields a default DTO with no id, which ListForPhone would skip.
            if (shortcut == null) return new MobileMacroDto();
            return new MobileMacroDto
            {
                Id = string.IsNullOrWhiteSpace(shortcut.Id) ? System.Guid.NewGuid().ToString("N") : shortcut.Id,
                Name = shortcut.Name ?? string.Empty,
                Command = shortcut.Command ?? string.Empty,
                Arguments = shortcut.Arguments ?? string.Empty,
                SourceType = shortcut.SourceType ?? string.Empty,
                RunAsAdmin = shortcut.RunAsAdmin,
                IconPath = shortcut.IconPath ?? string.Empty,
                UrlBrowserMode = (int)shortcut.UrlBrowserMode,
                UrlBrowserExecutable = shortcut.UrlBrowserExecutable ?? string.Empty,
                GroupId = string.Empty
            };
        }

        private static List<MobileMacroDto> SafeItems()
        {
            // An uninitialized vault returns an empty list without going through CrashProbe; only
            // exceptions thrown by the vault are reported.
            if (!MobileMacroVault.IsInitialized) return new List<MobileMacroDto>();
            try { return MobileMacroVault.GetItems(); }
            catch (System.Exception ex) { CrashProbe.Fail("Mobile macro.list", ex); return new List<MobileMacroDto>(); }
        }

        private static List<MobileMacroGroupDto> SafeGroups()
        {
            if (!MobileMacroVault.IsInitialized) return new List<MobileMacroGroupDto>();
            try { return MobileMacroVault.GetGroups(); }
            catch (System.Exception ex) { CrashProbe.Fail("Mobile macro.groups", ex); return new List<MobileMacroGroupDto>(); }
        }

        private static string KindKey(string command)
        {
            // Any kind not named here falls through to "exe".
            return TrayShortcutCommandHelper.DetectKind(command) switch
            {
                TrayShortcutCommandKind.Url => "url",
                TrayShortcutCommandKind.Folder => "folder",
                TrayShortcutCommandKind.Shell => "shell",
                TrayShortcutCommandKind.Steam => "steam",
                TrayShortcutCommandKind.Epic => "epic",
                _ => "exe"
            };
        }
    }
}
