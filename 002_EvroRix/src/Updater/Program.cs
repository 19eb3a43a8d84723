/*
 * Runs one update in order: compute the file differences for the folder, download them, install
 * them from the download folder into the target, then start the given program. Each step uses the
 * result of the one before it, so the order cannot change.
 */
using System;
using EvroRix.Updater.Classes;

namespace Updater
{
    /// <summary>
    /// Started by UpdateApp.StartUpdater with the project, the folder to update and the program to start afterwards.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Needs three arguments. Fewer make this indexing throw IndexOutOfRangeException.
            var project = args[0];
            var updatePath = args[1];
            var startupPath = args[2];

            var diff = new UpdateChecker(updatePath, project).GetDiff();
            Console.WriteLine($"{diff.Items.Count} file(s) to update in {updatePath}");

            var downloader = new UpdateDownloader(project);
            downloader.ProgressChanged += (sender, e) => Console.WriteLine($"Download {e.Progress * 100:0}%");
            downloader.DownloadDiff(diff);

            var installer = new UpdateInstaller(downloader.DownloadPath, updatePath);
            installer.ProgressChanged += (sender, e) => Console.WriteLine($"Install {e.Progress * 100:0}%");
            installer.InstallDiff(diff);

            Console.WriteLine($"Starting {startupPath}");
            // Runs even when the diff held no files.
            UpdateApp.StartApp(startupPath);
        }
    }
}
