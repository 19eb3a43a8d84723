/*
 * Fetches the compressed files listed in a diff table from the project's update folder on the
 * server into a per-project folder under roaming application data. Each download is checked
 * against its recorded compressed hash. After each file passes, ProgressChanged subscribers
 * receive the fraction of items done.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace EvroRix.Updater.Classes
{
    public class UpdateDownloader
    {
        public string Project { get; private set; }
        public string DownloadPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Cyvotro corporate", "Updater",
            Project);

        public event DoubleProgressChangedEventHandler ProgressChanged;

        public UpdateDownloader(string project)
        {
            Project = project;
        }

        public void DownloadDiff(UpdateHashTable diffTable)
        {
            var comparer = new ByteArrayComparer();
            var webRoot = $"http://update.cyvotro.example/data/{Project}/update/";
            // Any previous download is wiped first, so the folder holds only the files of this
            // diff.
            if (Directory.Exists(DownloadPath))
            {
                Directory.Delete(DownloadPath, true);
            }
            Directory.CreateDirectory(DownloadPath);
            using (var client = new WebClient())
            {
                for (var i = 0; i < diffTable.Items.Keys.Count; i++)
                {
                    var itemKey = diffTable.Items.Keys.ElementAt(i);
                    var item = diffTable.Items[itemKey];
                    // Path.Combine leaves the URL intact because webRoot already ends in a slash.
                    var url = Path.Combine(webRoot, item.CompressedFileName);
                    var destFile = Path.Combine(DownloadPath, item.CompressedFileName);
                    // Rejects names such as ..\x that would resolve outside the download folder.
                    // The first bad name or checksum mismatch aborts the loop, and files
                    // downloaded before it stay in place.
                    if (!IsWithinDirectory(DownloadPath, destFile))
                    {
                        throw new InvalidOperationException("Invalid file name in update map");
                    }
                    client.DownloadFile(url, destFile);
                    var downloadedCompressedHash = HashHelper.ComputeHash(destFile);
                    if (comparer.Compare(item.CompressedHash, downloadedCompressedHash) != 0)
                    {
                        throw new InvalidOperationException("Download checksum failed");
                    }
                    // Example: with four items the reported progress is 0.25, 0.5, 0.75 and 1.0.
                    ProgressChanged?.Invoke(this, new DoubleProgressEventArgs
                    {
                        Progress = (i + 1.0) / diffTable.Items.Keys.Count
                    });
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute and given a trailing separator before the case-insensitive
        /// prefix test, so C:\dl2\x does not count as inside C:\dl\.
        /// </summary>
        private static bool IsWithinDirectory(string baseDirectory, string path)
        {
            var separator = Path.DirectorySeparatorChar.ToString();
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            if (!root.EndsWith(separator))
            {
                root += separator;
            }
            var fullPath = Path.GetFullPath(path);
            if (!fullPath.EndsWith(separator))
            {
                fullPath += separator;
            }
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
