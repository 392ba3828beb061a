using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace lanneren.Core
{
    /// <summary>
    /// The Windows common file dialogs for the WinUI pages (no picker needs a packaged app):
    /// open one or many files, save a file, pick a folder. Filters are in the Win32 form
    /// "Name\0*.ext\0\0". Every call returns null (or an empty list) when the user cancels.
    /// </summary>
    public static class NativeFileDialog
    {
        private const int OFN_OVERWRITEPROMPT = 0x00000002, OFN_NOCHANGEDIR = 0x00000008, OFN_ALLOWMULTISELECT = 0x00000200,
            OFN_PATHMUSTEXIST = 0x00000800, OFN_FILEMUSTEXIST = 0x00001000, OFN_EXPLORER = 0x00080000;
        private const int BufferChars = 32 * 1024;
        private const string JsonFilter = "JSON (*.json)\0*.json\0\0";

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OPENFILENAME
        {
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            public string lpstrFilter;
            public IntPtr lpstrCustomFilter;
            public int nMaxCustFilter;
            public int nFilterIndex;
            public IntPtr lpstrFile;
            public int nMaxFile;
            public IntPtr lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir;
            public string lpstrTitle;
            public int Flags;
            public short nFileOffset;
            public short nFileExtension;
            public string lpstrDefExt;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public IntPtr lpTemplateName;
            public IntPtr pvReserved;
            public int dwReserved;
            public int FlagsEx;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BROWSEINFO
        {
            public IntPtr hwndOwner;
            public IntPtr pidlRoot;
            public IntPtr pszDisplayName;
            public string lpszTitle;
            public uint ulFlags;
            public IntPtr lpfn;
            public IntPtr lParam;
            public int iImage;
        }

        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetOpenFileNameW(ref OPENFILENAME ofn);

        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetSaveFileNameW(ref OPENFILENAME ofn);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHBrowseForFolderW(ref BROWSEINFO bi);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SHGetPathFromIDListW(IntPtr pidl, StringBuilder path);

        public static string? Open(IntPtr owner, string title, string filter, string defaultExtension)
        {
            var files = Run(owner, title, filter, defaultExtension, null, save: false, many: false);
            return files.Count > 0 ? files[0] : null;
        }

        public static List<string> OpenMany(IntPtr owner, string title, string filter, string defaultExtension)
            => Run(owner, title, filter, defaultExtension, null, save: false, many: true);

        public static string? Save(IntPtr owner, string title, string filter, string defaultExtension, string fileName)
        {
            var files = Run(owner, title, filter, defaultExtension, fileName, save: true, many: false);
            return files.Count > 0 ? files[0] : null;
        }

        public static string? OpenJson(IntPtr owner, string title) => Open(owner, title, JsonFilter, "json");

        public static string? SaveJson(IntPtr owner, string title, string fileName) => Save(owner, title, JsonFilter, "json", fileName);

        /// <summary>A folder chosen in the shell's folder browser; initial is not preselected.</summary>
        public static string? PickFolder(IntPtr owner, string title, string? initial = null)
        {
            const uint BIF_RETURNONLYFSDIRS = 0x0001, BIF_NEWDIALOGSTYLE = 0x0040;
            var bi = new BROWSEINFO { hwndOwner = owner, lpszTitle = title ?? "", ulFlags = BIF_RETURNONLYFSDIRS | BIF_NEWDIALOGSTYLE };
            IntPtr pidl = IntPtr.Zero;
            try
            {
                pidl = SHBrowseForFolderW(ref bi);
                if (pidl == IntPtr.Zero) return null;
                var path = new StringBuilder(1024);
                return SHGetPathFromIDListW(pidl, path) && path.Length > 0 ? path.ToString() : null;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                return null;
            }
            finally
            {
                if (pidl != IntPtr.Zero) ShellNative.CoTaskMemFree(pidl);
            }
        }

        private static List<string> Run(IntPtr owner, string title, string filter, string defaultExtension, string? fileName, bool save, bool many)
        {
            var result = new List<string>();
            IntPtr buffer = Marshal.AllocHGlobal(BufferChars * 2);
            try
            {
                var initial = new char[BufferChars];
                if (!string.IsNullOrEmpty(fileName))
                    Path.GetFileName(fileName).AsSpan(0, Math.Min(Path.GetFileName(fileName).Length, BufferChars - 1)).CopyTo(initial);
                Marshal.Copy(initial, 0, buffer, BufferChars);

                var ofn = new OPENFILENAME
                {
                    lStructSize = Marshal.SizeOf<OPENFILENAME>(),
                    hwndOwner = owner,
                    lpstrFilter = string.IsNullOrEmpty(filter) ? "All files (*.*)\0*.*\0\0" : filter,
                    nFilterIndex = 1,
                    lpstrFile = buffer,
                    nMaxFile = BufferChars,
                    lpstrTitle = title ?? "",
                    lpstrDefExt = (defaultExtension ?? "").TrimStart('*', '.'),
                    Flags = OFN_EXPLORER | OFN_NOCHANGEDIR | OFN_PATHMUSTEXIST
                            | (save ? OFN_OVERWRITEPROMPT : OFN_FILEMUSTEXIST)
                            | (many ? OFN_ALLOWMULTISELECT : 0),
                };
                bool ok = save ? GetSaveFileNameW(ref ofn) : GetOpenFileNameW(ref ofn);
                if (!ok) return result;

                var chars = new char[BufferChars];
                Marshal.Copy(buffer, chars, 0, BufferChars);
                // Several files come back as the folder, then each name, each ending in \0, with
                // \0\0 at the end; one file comes back as its full path.
                var parts = new List<string>();
                int start = 0;
                for (int i = 0; i < chars.Length; i++)
                {
                    if (chars[i] != '\0') continue;
                    if (i == start) break;
                    parts.Add(new string(chars, start, i - start));
                    start = i + 1;
                }
                if (parts.Count == 1) result.Add(parts[0]);
                else if (parts.Count > 1) for (int i = 1; i < parts.Count; i++) result.Add(Path.Combine(parts[0], parts[i]));
                return result;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
