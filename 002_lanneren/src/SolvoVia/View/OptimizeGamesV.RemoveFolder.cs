/*
 * Deletes a folder tree file by file while reporting byte-based progress to a progress window,
 * then removes the emptied directories and the folder itself.
 */
using lanneren.Core;
using System;
using System.IO;
using System.Threading.Tasks;

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeGamesV : System.Windows.Controls.UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        private async Task RemoveFolderWithProgressAsync(string folderPath, RemoveProgressWindow progressWindow)
        {
            if (Directory.Exists(folderPath))
            {
                string[] files = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories);
                double deletedBytes = 0;
                long totalSize = 0;

                foreach (var file in files)
                    if (File.Exists(file))
                        totalSize += new FileInfo(file).Length;
                
                // An empty tree's total is clamped to 1 so the percent calculation never divides
                // by zero.
                totalSize = totalSize == 0 ? 1 : totalSize;
                foreach (var file in files)
                    if (File.Exists(file))
                    {
                        // A file that fails to delete is skipped, and its bytes are not counted,
                        // so progress can finish below 100.
                        try
                        {
                            long fileSize = new FileInfo(file).Length;
                            File.Delete(file);

                            deletedBytes += fileSize;
                            double deletedMB = deletedBytes / (1024 * 1024.0);
                            double totalMB = totalSize / (1024 * 1024.0);
                            // Example: 512 MB deleted of 2048 MB gives 0.25 * 100, truncated to
                            // 25.
                            int progress = (int)((deletedBytes / totalSize) * 100);

                            string removedText = lang == "pl-PL" ? "Usunięto:" : "Removed:";
                            progressWindow.UpdateProgress(progress, $"{removedText} {deletedMB:F2} MB / {totalMB:F2} MB");
                        }
                        catch
                        {
                        }
                        // Yields briefly after each file so other work, such as window updates,
                        // can run between deletions.
                        await Task.Delay(1);
                    }

                // Subfolders already removed with a parent are skipped by the Exists check.
                foreach (var dir in Directory.GetDirectories(folderPath, "*", SearchOption.AllDirectories)) if (Directory.Exists(dir)) Directory.Delete(dir, true);
                if (Directory.Exists(folderPath)) Directory.Delete(folderPath, true);
            }
        }
    }
}
