/*
 * Helpers that manage a separate updater executable. They probe whether the update server can be
 * reached, replace the updater in the user's roaming application-data folder with a fresh
 * download, and launch it elevated with the project, update and startup paths as arguments.
 * CheckAndDownloadUpdater must run before StartUpdater, because StartUpdater only launches
 * whatever is at UpdaterPath.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;

namespace EvroRix.Updater.Classes
{
    public static class UpdateApp
    {
        /// <summary>
        /// Each read sends a new request with 5-second timeouts. Any exception yields false,
        /// including an error status, which GetResponse reports as a WebException.
        /// </summary>
        public static bool UseInternet
        {
            get
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create("http://update.cyvotro.example/");
                    request.Timeout = 5000;
                    request.ReadWriteTimeout = 5000;
                    using (request.GetResponse())
                    {
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static string UpdaterPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cyvotro corporate", "Updater", "Updater.exe");

        /// <summary>
        /// The old copy is deleted before the download starts, so if the download fails no updater
        /// file is left behind.
        /// </summary>
        public static void CheckAndDownloadUpdater()
        {
            if (File.Exists(UpdaterPath))
            {
                File.Delete(UpdaterPath);
            }

            if (!Directory.Exists(Path.GetDirectoryName(UpdaterPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(UpdaterPath));
            }

            DownloadUpdater();
        }

        public static void StartUpdater(string project, string updatePath, string startupPath)
        {
            // Shell execution with the runas verb asks Windows for elevation. Each argument is
            // quoted so that a path with spaces arrives as a single argument.
            var processStartInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = UpdaterPath,
                Arguments = $"{QuoteArgument(project)} {QuoteArgument(updatePath)} {QuoteArgument(startupPath)}",
                Verb = "runas"
            };

            Process.Start(processStartInfo);
        }

        public static void StartApp(string path)
        {
            Process.Start(new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = path
            });
        }

        private static void DownloadUpdater()
        {
            using (var client = new WebClient())
            {
                client.DownloadFile("http://update.cyvotro.example/data/Updater.exe", UpdaterPath);
            }
        }

        /// <summary>
        /// Quotes a value by Windows command-line rules, where backslashes are doubled only before
        /// a quote or before the closing quote. Example: C:\dir\ becomes "C:\dir\\" and a\"b
        /// becomes "a\\\"b". Null becomes an empty quoted argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                builder.Append(c);
                backslashes = 0;
            }
            builder.Append('\\', backslashes * 2).Append('"');
            return builder.ToString();
        }
    }
}
