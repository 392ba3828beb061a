// Stands in for Microsoft.Windows.CsWin32 (the source generator of Windows.Win32.* P/Invoke
// declarations, not served by NuGet here). The app's DiskUsageWindow imports the namespaces
// Windows.Win32, .Foundation, .UI.Shell and .UI.Shell.Common but calls none of their functions
// (its one shell32 call, SHObjectProperties, has its own DllImport), so the stand-in declares no
// function: it holds the namespaces, each with the type CsWin32 puts there, internal and empty.
namespace Windows.Win32
{
    internal static partial class PInvoke
    {
    }
}

namespace Windows.Win32.Foundation
{
    internal readonly partial struct HWND
    {
    }
}

namespace Windows.Win32.UI.Shell.Common
{
    internal partial struct ITEMIDLIST
    {
    }
}
