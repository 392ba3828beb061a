using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace lanneren.Core
{
    /// <summary>
    /// Shell shortcuts (.lnk) and Apps-folder lookups over ShellNative.
    /// </summary>
    internal static class ShellHelper
    {
        /// <summary>
        /// PIDL of the shell:AppsFolder item with this AppUserModelID or parsing name, or zero; the
        /// caller frees it with ShellNative.CoTaskMemFree.
        /// </summary>
        public static IntPtr FindAppsFolderItemPidL(string appIdOrName)
        {
            if (string.IsNullOrWhiteSpace(appIdOrName)) return IntPtr.Zero;
            try
            {
                int hr = ShellNative.SHParseDisplayName(@"shell:AppsFolder\" + appIdOrName.Trim(), IntPtr.Zero, out var pidl, 0, out _);
                return hr == 0 ? pidl : IntPtr.Zero;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>Tells Explorer that file associations and icons changed, so it redraws them.</summary>
        public static void NotifyAssociationsChanged()
        {
            try { ShellNative.SHChangeNotify(ShellNative.SHCNE_ASSOCCHANGED, ShellNative.SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero); }
            catch { }
        }

        /// <summary>Writes a shortcut to target; false when it could not be saved.</summary>
        public static bool TryCreateFileShortcut(string linkPath, string target, string arguments, string iconPath, string description)
            => TryCreateShortcutWithAppId(linkPath, target, arguments, iconPath, description, null);

        /// <summary>Writes a shortcut that also carries an AppUserModelID (its own taskbar group) when appId is set.</summary>
        internal static bool TryCreateShortcutWithAppId(string linkPath, string target, string arguments, string iconPath, string description, string? appId)
            => TrySave(linkPath, link =>
            {
                link.SetPath(target);
                link.SetArguments(arguments ?? "");
                var dir = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(dir)) link.SetWorkingDirectory(dir);
                if (!string.IsNullOrEmpty(iconPath)) link.SetIconLocation(iconPath, 0);
                if (!string.IsNullOrEmpty(description)) link.SetDescription(description);
            }, appId);

        /// <summary>The arguments stored in a shortcut, or null when it cannot be read.</summary>
        public static string? TryReadShortcutArguments(string linkPath)
        {
            object? obj = null;
            try
            {
                if (!File.Exists(linkPath)) return null;
                obj = new ShellNative.CShellLink();
                ((IPersistFile)obj).Load(linkPath, 0);
                var sb = new StringBuilder(1024);
                ((ShellNative.IShellLinkW)obj).GetArguments(sb, sb.Capacity);
                return sb.ToString();
            }
            catch
            {
                return null;
            }
            finally
            {
                if (obj != null) Marshal.FinalReleaseComObject(obj);
            }
        }

        /// <summary>Points an existing shortcut at another icon and saves it.</summary>
        public static bool TrySetShortcutIcon(string linkPath, string iconPath)
        {
            object? obj = null;
            try
            {
                if (!File.Exists(linkPath)) return false;
                obj = new ShellNative.CShellLink();
                ((IPersistFile)obj).Load(linkPath, 2 /* STGM_READWRITE */);
                ((ShellNative.IShellLinkW)obj).SetIconLocation(iconPath, 0);
                ((IPersistFile)obj).Save(linkPath, true);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (obj != null) Marshal.FinalReleaseComObject(obj);
            }
        }

        private static bool TrySave(string linkPath, Action<ShellNative.IShellLinkW> fill, string? appId)
        {
            object? obj = null;
            try
            {
                var dir = Path.GetDirectoryName(linkPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                obj = new ShellNative.CShellLink();
                fill((ShellNative.IShellLinkW)obj);
                if (!string.IsNullOrEmpty(appId))
                {
                    var store = (ShellNative.IPropertyStore)obj;
                    var key = ShellNative.AppUserModelId;
                    var value = ShellNative.PROPVARIANT.FromString(appId);
                    try { store.SetValue(ref key, ref value); store.Commit(); }
                    finally { value.Dispose(); }
                }
                ((IPersistFile)obj).Save(linkPath, true);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (obj != null) Marshal.FinalReleaseComObject(obj);
            }
        }
    }
}
