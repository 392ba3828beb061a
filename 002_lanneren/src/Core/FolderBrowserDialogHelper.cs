using System;
using System.Threading;
using System.Threading.Tasks;

namespace lanneren.Core;

/// <summary>The shell's folder browser for the WinUI pages, run on its own STA thread so no UI thread blocks.</summary>
public static class FolderBrowserDialogHelper
{
    /// <summary>(true, folder) when one was chosen; (false, "") when cancelled or off Windows.</summary>
    public static Task<(bool ok, string path)> PickFolderAsync(string title, string? initial = null)
    {
        if (!OperatingSystem.IsWindows())
            return Task.FromResult((false, ""));
        var tcs = new TaskCompletionSource<(bool, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            string? picked = NativeFileDialog.PickFolder(IntPtr.Zero, title ?? "", initial);
            tcs.TrySetResult((!string.IsNullOrWhiteSpace(picked), picked ?? ""));
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }
}
