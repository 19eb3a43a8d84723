/*
 * Applies a downloaded diff to an install folder one item at a time. Each zip from the download
 * folder is extracted into the item's relative directory, and the result is checked against the
 * recorded original hash. The current file is first moved to a .backup copy and put back if
 * extraction or the check fails. Only the item being processed is restored on error, and earlier
 * items keep their new versions. ProgressChanged reports the fraction done after each item.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace EvroRix.Updater.Classes
{
    public class UpdateInstaller
    {
        public UpdateInstaller(string downloadPath, string installPath)
        {
            DownloadPath = downloadPath;
            InstallPath = installPath;
        }

        public string DownloadPath { get; private set; }
        public string InstallPath { get; private set; }

        public event DoubleProgressChangedEventHandler ProgressChanged;

        public void InstallDiff(UpdateHashTable diffTable)
        {
            var comparer = new ByteArrayComparer();
            for (var i = 0; i < diffTable.Items.Keys.Count; i++)
            {
                var itemKey = diffTable.Items.Keys.ElementAt(i);
                var item = diffTable.Items[itemKey];
                // Path to compressed file
                var sourceFile = Path.Combine(DownloadPath,
                    item.CompressedFileName);
                // Target directory
                var destinationDirectoryPath = Path.Combine(
                    InstallPath,
                    Path.GetDirectoryName(item.OriginalPath));
                // Target file
                var destinationFilePath = Path.Combine(
                    destinationDirectoryPath,
                    item.OriginalFileName);
                // Backup file
                var backupFilePath = Path.Combine(
                    destinationDirectoryPath,
                    item.OriginalFileName + ".backup");
                // All four paths are built from map data, so each must resolve inside its base
                // folder before anything on disk is touched.
                if (!IsWithinDirectory(InstallPath, destinationDirectoryPath) ||
                    !IsWithinDirectory(InstallPath, destinationFilePath) ||
                    !IsWithinDirectory(InstallPath, backupFilePath) ||
                    !IsWithinDirectory(DownloadPath, sourceFile))
                {
                    throw new InvalidOperationException("Invalid file path in update map");
                }
                // A leftover backup from an earlier run is removed so that the move below cannot
                // fail on an existing target.
                if (File.Exists(backupFilePath))
                {
                    File.Delete(backupFilePath);
                }
                // Move destination file to backup
                if (File.Exists(destinationFilePath))
                {
                    // Moving the current file aside is also required because
                    // ZipFile.ExtractToDirectory throws when the target file already exists.
                    File.Move(destinationFilePath, backupFilePath);
                }
                try
                {
                    // Extract file
                    ZipFile.ExtractToDirectory(sourceFile, destinationDirectoryPath);
                    // Compute new file hash
                    var newHash = HashHelper.ComputeHash(destinationFilePath);
                    // Compare new file hash with desired hash
                    if (comparer.Compare(newHash, item.OriginalHash) != 0)
                    {
                        throw new InvalidOperationException("Install checksum failed");
                    }
                }
                catch
                {
                    // Restore the original file from its backup
                    if (File.Exists(backupFilePath))
                    {
                        // The partly written or wrong file is removed so that the backup can be
                        // moved back to its name.
                        File.Delete(destinationFilePath);
                        File.Move(backupFilePath, destinationFilePath);
                    }
                    throw;
                }
                // Reached only after a verified install, so the backup is no longer needed.
                if (File.Exists(backupFilePath))
                {
                    File.Delete(backupFilePath);
                }
                ProgressChanged?.Invoke(this, new DoubleProgressEventArgs
                {
                    Progress = (i + 1.0) / diffTable.Items.Keys.Count
                });
            }
        }

        /// <summary>
        /// Same containment test as in UpdateDownloader: both paths are made absolute, given a
        /// trailing separator and compared by case-insensitive prefix.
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
