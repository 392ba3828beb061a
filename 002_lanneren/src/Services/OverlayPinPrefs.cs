using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using lanneren.Engine.Management;

namespace lanneren.Services
{
    // User configured overlay pins, every pin is a png, jpg, jpeg, bmp, gif or svg image the user picked. At most 8 pins,
    // each stored by where it sits on the screen, how big it is, and whether it is shown. The files are copied into the
    // app's own pin folder.
    internal static class OverlayPinPrefs
    {
        public const int MaxPins = 8, MinSize = 8, MaxSize = 90;
        // Defaults only, the users own bindings live in the vault, see OverlayHotkeyCombo in the overlay backend.
        public static string DefaultToggleKey = "Alt+K", DefaultPresetKey = "Ctrl+Shift+O";
        private static string PinsKey = "OverlayPins", PresetsKey = "OverlayPinPresets";
        public static event Action Changed;

        public static string Folder
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanneRen", "overlay-pins");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// Nothing is written and Changed doesn't fire when the value is already the same.
        /// </summary>
        public static bool Enabled { get => ReadBool("OverlayPinsEnabled", false); set { if (ReadBool("OverlayPinsEnabled", false) == value) return; UserDataVault.UpsertSettingBool("OverlayPinsEnabled", value); Changed?.Invoke(); } }
        // Hides the shown pins without unpinning them, a preset switch turns it back to false.
        public static bool Hidden { get => ReadBool("OverlayPinsHidden", false); set { UserDataVault.UpsertSettingBool("OverlayPinsHidden", value); Changed?.Invoke(); } }
        // The preset the user is working on, saving pushes changes into it so the user never manages two lists at once.
        // Empty means the *loose* mix, what the user built without attaching a preset.
        public static string ActivePreset { get => Read("OverlayPinPreset"); set => UserDataVault.UpsertSettingValue("OverlayPinPreset", value ?? ""); }

        // Hotkey defaults. The overlay backend maps the tokens, see OverlayHotkeyCombo, so a user can move either of them.
        public static string ToggleKey { get => OverlayHotkeyCombo.Keep(Read("OverlayPinsToggleKey"), "Alt+O"); set => UserDataVault.UpsertSettingValue("OverlayPinsToggleKey", value); }
        public static string PresetKey { get => OverlayHotkeyCombo.Keep(Read("OverlayPinsPresetKey"), "Alt+Shift+O"); set => UserDataVault.UpsertSettingValue("OverlayPinsPresetKey", value); }

        private static List<OverlayPin> _pins;
        public static IReadOnlyList<OverlayPin> Pins => _pins ??= Load<OverlayPin>("OverlayPins");
        private static List<OverlayPinPreset> _presets;
        public static IReadOnlyList<OverlayPinPreset> Presets => _presets ??= Load<OverlayPinPreset>("OverlayPinPresets");

        public static OverlayPin Find(string id) => Pins.FirstOrDefault(p => p.Id == id);

        private const int SvgEdge = 1024;
        public static OverlayPin Add(string sourcePath, string name)
        {
            if (Pins.Count >= MaxPins || !File.Exists(sourcePath)) return null;
            string ext = Path.GetExtension(sourcePath).ToLowerInvariant();
            if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".bmp" && ext != ".gif" && ext != ".svg") return null;
            var pin = new OverlayPin { Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(sourcePath) : name.Trim() };
            if (ext == ".svg")
            {
                // The rasterized copy is named after the pin id with a .png extension, whatever
                // the source was called.
                string png = Path.Combine(Folder, pin.Id + ".png");
                if (!SvgToPng(sourcePath, png)) return null;
                pin.File = png;
                return Insert(pin);
            }
            string dest = Path.Combine(Folder, pin.Id + ext);
            File.Copy(sourcePath, dest, true);
            pin.File = dest;
            return Insert(pin);
        }

        // A vector picture is drawn once into a png here, so the flyout never sees the vector again.
        private static bool SvgToPng(string svgPath, string pngPath)
        {
            try
            {
                // These statics are set before every open, so each load is parsed without
                // following external entities, elements, images or a DTD.
                Svg.SvgDocument.ResolveExternalXmlEntites = Svg.ExternalType.None;
                Svg.SvgDocument.ResolveExternalElements = Svg.ExternalType.None;
                Svg.SvgDocument.ResolveExternalImages = Svg.ExternalType.None;
                Svg.SvgDocument.DisableDtdProcessing = true;
                var doc = Svg.SvgDocument.Open<Svg.SvgDocument>(svgPath);
                System.Drawing.SizeF d = doc.GetDimensions();
                // When the reported size is under one pixel in either direction the view box is
                // tried, and then a square of SvgEdge.
                if (d.Width < 1 || d.Height < 1) d = new System.Drawing.SizeF(doc.ViewBox.Width, doc.ViewBox.Height);
                if (d.Width < 1 || d.Height < 1) d = new System.Drawing.SizeF(SvgEdge, SvgEdge);
                // Scales so the longer side becomes SvgEdge: a 200x100 drawing gives scale 5.12
                // and a 1024x512 bitmap; a 10x40 one gives 256x1024.
                float scale = SvgEdge / Math.Max(d.Width, d.Height);
                int w = Math.Max(1, (int)Math.Round(d.Width * scale));
                int h = Math.Max(1, (int)Math.Round(d.Height * scale));
                // Draw can hand back null, which counts as a failed import so no pin is added.
                using var bmp = doc.Draw(w, h);
                if (bmp == null) return false;
                bmp.Save(pngPath, System.Drawing.Imaging.ImageFormat.Png);
                return true;
            }
            catch { return false; }
        }

        // The picture was already copied when the import was picked, so this stores the path it was handed
        // instead of copying it again.
        public static OverlayPin AddStored(string storedPath, string name)
        {
            if (Pins.Count >= MaxPins || !File.Exists(storedPath)) return null;
            return Insert(new OverlayPin { Name = name, File = storedPath });
        }

        // New pins fan out from the top left so they do not land on top of each other.
        private static OverlayPin Insert(OverlayPin pin)
        {
            int count = Pins.Count;
            // Each new pin moves 0.06 down and right and stops at 0.9: the third pin (count 2)
            // lands at 0.14, 0.20.
            pin.X = Math.Min(0.9, 0.02 + count * 0.06);
            pin.Y = Math.Min(0.9, 0.08 + count * 0.06);
            // Pins was just read, so _pins is loaded by the time it is used here.
            _pins.Add(pin);
            Save();
            return pin;
        }

        public static void Remove(string id)
        {
            OverlayPin pin = Find(id);
            if (pin == null) return;
            _pins.Remove(pin);
            // The pin id is also removed from every preset so that no preset keeps pointing at a
            // pin that no longer exists.
            foreach (OverlayPinPreset p in Presets)
            {
                p.Visible.Remove(id);
                p.Layout?.RemoveAll(x => x.Id == id);
                p.Shots?.RemoveAll(s => s.Id == id);
            }
            // Only files inside the app's pin folder are deleted; a stored path from elsewhere is
            // left in place.
            try { if (pin.File.StartsWith(Folder, StringComparison.OrdinalIgnoreCase) && File.Exists(pin.File)) File.Delete(pin.File); } catch { }
            SavePresets();
            Save();
        }

        private static void Save() => Save(true);
        private static void Save(bool notify)
        {
            // Every pin save also pushes the layout into the attached preset, and any failure is
            // swallowed so a broken vault never throws into the UI.
            try { UserDataVault.UpsertSettingValue("OverlayPins", JsonSerializer.Serialize(_pins ?? new List<OverlayPin>())); SyncActivePreset(); } catch { }
            if (notify) Changed?.Invoke();
        }

        /// <summary>A pin's place keeper, for moves made outside its own drag (the HUD's lift out from under the menu).</summary>
        public static (string Id, PinDrag Drag) Get(string id) => (id, new PinDrag(id));

        internal sealed class PinDrag(string id)
        {
            /// <summary>Keeps the pin at an absolute spot, stored as its fraction of the free travel like a drag end.</summary>
            public void Place(int x, int y, int gx, int gy, int gw, int gh, int w, int h) => Update(id, p =>
            {
                p.X = gw > w ? Math.Clamp((double)(x - gx) / (gw - w), 0, 1) : 0;
                p.Y = gh > h ? Math.Clamp((double)(y - gy) / (gh - h), 0, 1) : 0;
            });
        }

        public static void Update(string id, Action<OverlayPin> change, bool notify = true)
        {
            OverlayPin pin = Find(id);
            if (pin == null) return;
            change(pin);
            // Applied after the caller's change, so no edit can leave the size or opacity out of
            // range; a SizeY of zero means unset and is left as is.
            pin.Size = Math.Clamp(pin.Size, MinSize, MaxSize);
            if (pin.SizeY != 0) pin.SizeY = Math.Clamp(pin.SizeY, MinSize, MaxSize);
            pin.Opacity = Math.Clamp(pin.Opacity, 15, 100);
            Save(notify);
        }

        // The picture a pin draws in the active preset, so switching a preset swaps the look, not only the place.
        public static string ShownFile(OverlayPin pin)
        {
            if (pin == null) return "";
            string active = ActivePreset;
            if (active.Length > 0)
            {
                // Only a shot whose file still exists wins; otherwise the pin falls back to its
                // own file, so a deleted preset folder never leaves a blank pin.
                OverlayPinShot shot = Presets.FirstOrDefault(p => p.Name == active)?.Shots?.FirstOrDefault(s => s.Id == pin.Id && File.Exists(s.File));
                if (shot != null) return shot.File;
            }
            return pin.File ?? "";
        }

        // Saving the current mix as a named preset, so a reusable setup does not have to be rebuilt pin by pin.
        // The picture files are copied with it.
        public static void SavePreset(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return;
            // The cast holds because Presets is always backed by the List from Load.
            var presets = (List<OverlayPinPreset>)Presets;
            // Names are matched without regard to case here, so saving "Work" over "work"
            // refreshes that preset and keeps its stored spelling.
            OverlayPinPreset existing = presets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (existing == null) { existing = new OverlayPinPreset { Name = name }; presets.Add(existing); }
            existing.Visible = Pins.Where(p => p.Visible).Select(p => p.Id).ToList();
            // Only visible pins get pictures copied, but the layout below covers every pin.
            existing.Shots = Snapshot(name, existing.Visible);
            // Where each pin sat, so a reused preset comes back in place.
            existing.Layout = Pins.Select(Place).ToList();
            ActivePreset = existing.Name;
            SavePresets();
            Changed?.Invoke();
        }

        public static void DeletePreset(string name)
        {
            ((List<OverlayPinPreset>)Presets).RemoveAll(p => p.Name == name);
            if (ActivePreset == name) ActivePreset = "";
            // The pictures a preset kept, the user deletes the preset, they delete the files too.
            try { string dir = PresetDir(name); if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            SavePresets();
            Changed?.Invoke();
        }

        public static void ApplyPreset(string name)
        {
            OverlayPinPreset preset = Presets.FirstOrDefault(p => p.Name == name);
            if (preset == null) return;
            // Switching theme switches the picture a pin draws, not only where it sits, so a changed image set is a changed look.
            bool hasShots = preset.Shots != null && preset.Shots.Count > 0;
            foreach (OverlayPin pin in Pins)
            {
                // A preset with shots decides visibility from the shots list, and Visible is only
                // the fallback when it has none.
                pin.Visible = hasShots ? preset.Shots.Exists(s => s.Id == pin.Id) : preset.Visible.Contains(pin.Id);
                OverlayPinPlace place = preset.Layout?.FirstOrDefault(p => p.Id == pin.Id);
                // A pin that is not in the layout keeps its current place and look, and only its
                // visibility follows the preset.
                if (place == null) continue;
                pin.X = place.X;
                pin.Y = place.Y;
                pin.Size = Math.Clamp(place.Size, MinSize, MaxSize);
                // A SizeY of zero or below stays zero, so an unset height is never clamped up to
                // MinSize.
                pin.SizeY = place.SizeY > 0 ? Math.Clamp(place.SizeY, MinSize, MaxSize) : 0;
                pin.KeepAspect = place.KeepAspect;
                pin.Opacity = Math.Clamp(place.Opacity, 15, 100);
            }
            ActivePreset = preset.Name;
            // Applying a preset shows the pins again.
            UserDataVault.UpsertSettingBool("OverlayPinsHidden", false);
            // Save also runs SyncActivePreset, which writes the pins just applied back into this
            // preset.
            Save();
        }

        // The loose mix, no preset attached, what the user got by hand.
        public static void Detach()
        {
            ActivePreset = "";
            Changed?.Invoke();
        }

        // Cycles through the presets for the hotkey, back to the start after the last one.
        public static string NextPreset()
        {
            if (Presets.Count == 0) return null;
            int index = -1;
            // No break, so if names repeat the last match is used; an unmatched or empty
            // ActivePreset leaves index at -1, which starts from the first preset.
            for (int i = 0; i < Presets.Count; i++) if (Presets[i].Name == ActivePreset) index = i;
            // The modulo wraps past the last preset: with three presets and index 2 the next is 0.
            string name = Presets[(index + 1) % Presets.Count].Name;
            ApplyPreset(name);
            return name;
        }

        private static OverlayPinPlace Place(OverlayPin pin) => new OverlayPinPlace { Id = pin.Id, X = pin.X, Y = pin.Y, Size = pin.Size, SizeY = pin.SizeY, KeepAspect = pin.KeepAspect, Opacity = pin.Opacity };

        // Height that keeps the shown picture's aspect at the pin's width.
        internal static int SizeYFromAspect(OverlayPin pin)
        {
            // When the picture can't be read the pin stays square: the height falls back to the
            // clamped width.
            if (!TryRasterSize(ShownFile(pin), out int w, out int h) || w < 1 || h < 1) return Math.Clamp(pin.Size, MinSize, MaxSize);
            // For a 400x200 picture at size 60 the height is 30; the result is clamped to
            // MinSize..MaxSize.
            return Math.Clamp((int)Math.Round(pin.Size * (h / (double)w)), MinSize, MaxSize);
        }

        private static bool TryRasterSize(string file, out int w, out int h)
        {
            w = h = 0;
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) return false;
            try
            {
                // The bytes are read into memory first, so the image holds no lock on the file,
                // which may later be copied or deleted.
                byte[] bytes = File.ReadAllBytes(file);
                using var ms = new MemoryStream(bytes);
                using var img = System.Drawing.Image.FromStream(ms);
                w = img.Width;
                h = img.Height;
                return w > 0 && h > 0;
            }
            catch { return false; }
        }

        // A change made while a preset is attached saves into that preset, so switching themes keeps what the user dragged
        // instead of restoring the layout the preset was made with.
        private static void SyncActivePreset()
        {
            string active = ActivePreset;
            if (active.Length == 0 || _pins == null) return;
            OverlayPinPreset preset = Presets.FirstOrDefault(p => p.Name == active);
            if (preset == null) return;
            preset.Visible = _pins.Where(p => p.Visible).Select(p => p.Id).ToList();
            preset.Layout = _pins.Select(Place).ToList();
            preset.Shots ??= new List<OverlayPinShot>();
            // Shots for pins that are no longer visible are dropped, keeping the shots list in
            // step with Visible.
            preset.Shots.RemoveAll(s => !preset.Visible.Contains(s.Id));
            // A pin added while the preset was attached had no picture in it, so it would fall back to the single picture.
            List<string> missing = preset.Visible.Where(id => !preset.Shots.Exists(s => s.Id == id && File.Exists(s.File))).ToList();
            // The old entries for these ids are removed before the new copies are added, so no id
            // appears twice.
            if (missing.Count > 0) { preset.Shots.RemoveAll(s => missing.Contains(s.Id)); preset.Shots.AddRange(Snapshot(preset.Name, missing)); }
            SavePresets();
        }

        // Copies the shown pictures under the preset, so applying it back way later shows the same pictures, not whatever
        // the shared single picture became since.
        private static List<OverlayPinShot> Snapshot(string name, List<string> ids)
        {
            var shots = new List<OverlayPinShot>();
            string dir;
            try { dir = PresetDir(name); Directory.CreateDirectory(dir); } catch { return shots; }
            foreach (string id in ids)
            {
                OverlayPin pin = Find(id);
                if (pin == null || !File.Exists(pin.File)) continue;
                string ext = Path.GetExtension(pin.File);
                // A file with no extension is stored as .png.
                if (ext.Length == 0) ext = ".png";
                string file = Path.Combine(dir, pin.Id + ext);
                try
                {
                    // When the pin already points at its file inside this preset folder, copying
                    // it onto itself is skipped.
                    if (!string.Equals(Path.GetFullPath(pin.File), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase))
                        File.Copy(pin.File, file, true);
                    shots.Add(new OverlayPinShot { Id = pin.Id, File = file });
                }
                catch { }
            }
            return shots;
        }

        private static string PresetDir(string name)
        {
            var safe = new System.Text.StringBuilder();
            // Any character that is not a letter or digit becomes a dash, so "My Set!" maps to
            // "my-set"; names differing only in such characters share a folder.
            foreach (char c in name.Trim().ToLowerInvariant()) safe.Append(char.IsLetterOrDigit(c) ? c : '-');
            string folder = safe.ToString().Trim('-');
            // A name made only of symbols still gets a folder.
            if (folder.Length == 0) folder = "preset";
            return Path.Combine(Folder, "presets", folder);
        }

        private static void SavePresets()
        {
            try { UserDataVault.UpsertSettingValue("OverlayPinPresets", JsonSerializer.Serialize(_presets ?? new List<OverlayPinPreset>())); } catch { }
        }

        private static List<T> Load<T>(string key)
        {
            try
            {
                string raw = Read(key);
                // Empty or unreadable JSON gives an empty list rather than null, so Pins and
                // Presets are never null.
                if (raw.Length > 0) return JsonSerializer.Deserialize<List<T>>(raw) ?? new List<T>();
            }
            catch { }
            return new List<T>();
        }

        private static string Read(string key)
        {
            // Before the vault is initialized every setting reads as empty, so the defaults apply.
            try { return UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(key) ?? "" : ""; } catch { return ""; }
        }

        private static bool ReadBool(string key, bool fallback)
        {
            string raw = Read(key);
            if (string.IsNullOrWhiteSpace(raw)) return fallback;
            // Only "1", "true" and "True" count as true; any other non-empty value reads as false.
            return raw == "1" || raw == "true" || raw == "True";
        }
    }
}
