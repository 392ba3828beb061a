/*
 * Sorts files into eleven fixed categories by extension and gives each category and each file type
 * a display colour. Build fills the extension lookup once, when the class is first used; Of reads
 * it and falls back to Other, and ColorOf shades a category's base colour per type name. Category
 * ids double as indexes into All, so All must stay in id order.
 */
using System;
using System.Collections.Generic;

namespace lanneren.Domain.Tools
{
    internal static class DiskCategories
    {
        /// <summary>
        /// Id of the fallback category for unlisted extensions, and also its index in All.
        /// </summary>
        public const int Other = 10;
        public static readonly Category[] All =
        [
            new(0, "Wideo", "Video", 239, 93, 122),
            new(1, "Gry i paczki gier", "Games and game packs", 76, 201, 240),
            new(2, "Programy i biblioteki", "Programs and libraries", 99, 142, 255),
            new(3, "Dyski wirtualne i obrazy", "Virtual disks and images", 167, 123, 242),
            new(4, "Obrazy i grafika", "Images and graphics", 255, 180, 84),
            new(5, "Archiwa", "Archives", 233, 215, 88),
            new(6, "Muzyka i dźwięk", "Music and audio", 244, 122, 200),
            new(7, "Dokumenty", "Documents", 141, 214, 90),
            new(8, "Kod i projekty", "Code and projects", 61, 214, 191),
            new(9, "Bazy, cache, logi", "Databases, cache, logs", 154, 163, 189),
            new(10, "Inne", "Other", 110, 116, 136),
        ];

        private static readonly Dictionary<string, int> Map = Build();

        private static Dictionary<string, int> Build()
        {
            // Keys are stored with a leading dot and compared ordinally, so Of needs the dotted,
            // exactly cased form: ".mp4" finds 0, but ".MP4" or "mp4" gets Other.
            var m = new Dictionary<string, int>(StringComparer.Ordinal);
            // A later call overwrites an earlier one for the same key: "ts" is listed under video
            // and under code, and since code is added last, ".ts" maps to 8.
            void Add(int cat, string list) { foreach (var e in list.Split(' ', StringSplitOptions.RemoveEmptyEntries)) m["." + e] = cat; }

            Add(0, "mp4 mkv mov avi webm m4v flv wmv ts m2ts mts mpg mpeg vob 3gp braw r3d prores mxf");
            Add(1, "pak ucas utoc xpak vpk bsa ba2 bundle assets resource resources forge rpf arc wem bnk big iwd ff "
                 + "sabs sabl xsub ipak pck pkg uasset umap gcf bik bk2 usm acb awb dat000 vfs gpk upk ytd yft cas tocs");
            Add(2, "exe dll sys msi msix appx ocx node pyd so lib a cpl drv efi mui bin");
            Add(3, "vhdx vhd iso img vmdk vdi wim esd qcow2 avhdx vmsd vmem ffu swm");
            Add(4, "png jpg jpeg gif bmp webp psd tif tiff raw cr2 nef arw dng dds tga heic heif svg ico exr hdr ktx kra xcf ai");
            Add(5, "zip 7z rar tar gz tgz xz zst bz2 cab lz4 lzma");
            Add(6, "mp3 wav flac ogg m4a aac wma opus aiff mid");
            Add(7, "pdf doc docx xls xlsx ppt pptx txt md rtf odt ods csv epub xps");
            Add(8, "cs cpp c h hpp cc js mjs ts tsx jsx py java go rs html htm css scss xaml json xml yaml yml ps1 sh bat cmd sln csproj vcxproj resx php rb kt swift lua glsl hlsl shader");
            Add(9, "db sqlite sqlite3 vscdb ldb mdb edb idx log etl evtx tmp temp cache dmp mdmp pf blob jrs chk pack wal shm journal sdf");
            return m;
        }

        public static int Of(string ext) => Map.TryGetValue(ext, out var id) ? id : Other;

        /// <summary>
        /// Colour for a file type: its category hue with a small deterministic per-type shade offset, so a folder
        /// of e.g. png/jpg/gif stays readably one family while each type remains distinct at a glance.
        /// </summary>
        public static (byte R, byte G, byte B) ColorOf(DiskExt? ext)
        {
            // A null type gets the plain Other colour with no shade offset.
            if (ext is null) return (All[Other].R, All[Other].G, All[Other].B);
            var cat = All[ext.Category];
            // Hashes the type name by XOR then multiply per character in wrapping 32-bit
            // arithmetic, so the shade depends only on the name and is the same on every run.
            uint h = 2166136261u;
            foreach (var c in ext.Name) { h ^= c; h *= 16777619u; }
            double f = 0.86 + (h % 29) / 100.0;   // deterministic ~0.86–1.14 multiplier
            // Example: f = 0.86 + 28/100 = 1.14 turns 239 into 272.46, clamped to 255; f = 0.86
            // turns 239 into 205.54, truncated to 205.
            static byte Scale(byte v, double f) => (byte)Math.Clamp(v * f, 0, 255);
            return (Scale(cat.R, f), Scale(cat.G, f), Scale(cat.B, f));
        }

        public sealed record Category(int Id, string NamePl, string NameEn, byte R, byte G, byte B);
    }
}
