using System;

namespace lanneren.Core;

public static partial class IconHelper
{
    /// <summary>
    /// Run by the static constructor: the id that names this process's temporary icon files and
    /// an empty table of icon handles.
    /// </summary>
    private static void InitializeStaticState()
    {
        _instanceId = NewId();
        _handles = Array.Empty<IntPtr>();
    }
}
