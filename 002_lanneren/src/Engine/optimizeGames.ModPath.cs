/*
 * Finds a mod's entry in a game's mod list and runs string-producing work under a time limit. Both
 * methods return an empty string when they get no usable result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace lanneren.Engine;

public partial class optimizeGames
{
    public async Task<string> FindModPathAsync(string gameid, string GameNameToFindFolder, string modid)
    {
        string[] lines = Array.Empty<string>();

        lines = await GetModListAsync(gameid, GameNameToFindFolder).ConfigureAwait(false);

        for (int i = 0; i < lines.Length; ++i)
        {
            // Only the text before the first pipe is compared, so the line "42|name" matches modid
            // "42".
            var parts = (lines[i].Split(new string[] { "|" }, StringSplitOptions.None))[0];

            if (parts == modid)
            {
                return lines[i];
            }
        }

        return "";
    }

    private static async Task<string> RunWithTimeoutAsync(Func<string> taskFunction, int timeoutSeconds)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));

        try
        {
            var task = Task.Run(taskFunction, cts.Token);
            // The infinite delay ends only when the token cancels after timeoutSeconds, and then
            // the result is empty. taskFunction is not passed the token, so its work keeps
            // running.
            var completed = await Task.WhenAny(task, Task.Delay(-1, cts.Token));

            if (completed == task)
            {
                return await task;
            }

            return string.Empty;
        }
        catch (OperationCanceledException)
        {
            return string.Empty;
        }
        catch (Exception)
        {
            // An exception from taskFunction surfaces at await task and also ends as an empty
            // string.
            return string.Empty;
        }
    }

    private enum GConfigFolderPrep
    {
        Ready,
        Skip,
        AbortRun
    }
}
