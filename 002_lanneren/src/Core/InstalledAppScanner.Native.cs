using System.Runtime.InteropServices;

namespace lanneren.Core
{
    public static partial class InstalledAppScanner
    {
        /// <summary>SHGetFileInfo's result record (shell32 SHFILEINFOW).</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public nint hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }
    }
}
