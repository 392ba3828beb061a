/*
 * Refuses a change when the focus names the GPU optimization entry, comparing only the text before
 * the first dot, case-insensitively; for example, "optimizegpu.fan" is refused and null or "" is
 * allowed.
 */
using System;

namespace lanneren.Services;

public static class ChatGpuGuard
{
    public static bool MayChange(string focus)
    {
        string key = (focus ?? "").Trim();
        int dot = key.IndexOf('.');
        if (dot >= 0) key = key.Substring(0, dot);
        return !key.Equals("OptimizeGpu", StringComparison.OrdinalIgnoreCase)
            && !key.Equals("Menu_OptimizeGpu", StringComparison.OrdinalIgnoreCase);
    }
}
