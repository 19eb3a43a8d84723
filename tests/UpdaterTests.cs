/*
 * Tests the updater end to end: building a hash table from a folder, publishing it as zip files
 * and a map file, installing a diff, and checking, downloading and running the updater against one
 * live update server. UpdateServerFixture starts that server once for every test in the
 * "UpdateServer" collection, and those tests share it. Each test builds its folders with Folder,
 * which wipes and recreates them, so every test starts from known contents.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EvroRix.Updater.Classes;
using Stubs;
using Xunit;

namespace Tests
{
    public class UpdateServerFixture : IDisposable
    {
        public const string Project = "TestProject";
        /// <summary>
        /// A field initializer runs before the constructor body, so the "app" folder the server
        /// publishes exists before Start is called. Test folders must not reuse the name "app", or
        /// Folder would delete the served files.
        /// </summary>
        public readonly UpdateServer Server = new UpdateServer(Folder("app", false), Project);

        public UpdateServerFixture()
        {
            Server.Start();
        }

        public void Dispose()
        {
            Server.Stop();
        }

        // a.txt, sub/b.txt and c.txt; an outdated folder has another sub/b.txt and no c.txt.
        public static string Folder(string name, bool outdated)
        {
            // Deleting any earlier copy first keeps files left by an earlier run out of the table.
            string path = Path.Combine(Path.GetTempPath(), "cyvotro-tests", name);
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            Directory.CreateDirectory(Path.Combine(path, "sub"));
            File.WriteAllText(Path.Combine(path, "a.txt"), "one");
            File.WriteAllText(Path.Combine(path, "sub", "b.txt"), outdated ? "old" : "two");
            if (!outdated)
            {
                File.WriteAllText(Path.Combine(path, "c.txt"), "three");
            }
            return path;
        }
    }

    /// <summary>
    /// Binds the fixture to every class marked [Collection("UpdateServer")], so they share one
    /// server and xUnit does not run them in parallel with each other.
    /// </summary>
    [CollectionDefinition("UpdateServer")]
    public class UpdateServerCollection : ICollectionFixture<UpdateServerFixture>
    {
    }

    public class UpdateFilesTests
    {
        static string[] Lines(UpdateHashTable table)
        {
            // Flattens each entry to its key plus both hashes in hex, so two tables can be
            // compared as string arrays. Assert.Equal compares arrays in order, so both tables
            // must also list their entries in the same order.
            return table.Items.Select(i => i.Key + HexHelper.ByteArrayToString(i.Value.OriginalHash) + HexHelper.ByteArrayToString(i.Value.CompressedHash)).ToArray();
        }

        static UpdateHashTable Publish(string app)
        {
            UpdateHashTable table = UpdateHashTable.TableFromDirectory(app);
            table.MakeCompressedDirectory(app + "-published");
            table.MakeMapFile(app + ".map");
            return table;
        }

        [Fact]
        public void TableKeepsSubfolderAndRoundTripsThroughZipsAndMap()
        {
            string app = UpdateServerFixture.Folder("hash", false);
            UpdateHashTable table = Publish(app);
            // Keys are paths relative to the folder, with forward slashes for subfolders.
            Assert.Equal(new[] { "a.txt", "c.txt", "sub/b.txt" }, table.Items.Keys.OrderBy(k => k));
            // OriginalHash is the SHA-1 of the file's raw bytes.
            Assert.Equal(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes("two")), table.Items["sub/b.txt"].OriginalHash);
            foreach (UpdateHashTable.HashItem item in table.Items.Values)
            {
                // Each compressed file is a zip whose entry is named after the original file and
                // holds its unchanged text.
                using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(app + "-published", "update", item.CompressedFileName)))
                using (var reader = new StreamReader(zip.GetEntry(item.OriginalFileName).Open()))
                {
                    Assert.Equal(File.ReadAllText(item.OriginalPath), reader.ReadToEnd());
                }
            }
            Assert.Equal(Lines(table), Lines(UpdateHashTable.TableFromMapFile(app + ".map")));
        }

        [Fact]
        public void InstallerInstallsDiffAndRefusesPathOutsideFolder()
        {
            string app = UpdateServerFixture.Folder("release", false);
            Publish(app);
            // The diff is the full map with all three files. In the outdated install, a.txt
            // already matches, b.txt holds "old" and c.txt is missing.
            UpdateHashTable diff = UpdateHashTable.TableFromMapFile(app + ".map");
            string updatePath = Path.Combine(app + "-published", "update");
            string install = UpdateServerFixture.Folder("installed", true);
            new UpdateInstaller(updatePath, install).InstallDiff(diff);
            Assert.Equal("two", File.ReadAllText(Path.Combine(install, "sub", "b.txt")));
            Assert.Equal("three", File.ReadAllText(Path.Combine(install, "c.txt")));
            // A successful install leaves no .backup files behind.
            Assert.Empty(Directory.GetFiles(install, "*.backup", SearchOption.AllDirectories));
            string kept = UpdateServerFixture.Folder("kept", true);
            // Replaces the expected hash so it no longer matches the packed content of b.txt.
            diff.Items["sub/b.txt"].OriginalHash = new byte[20];
            Assert.Throws<InvalidOperationException>(() => new UpdateInstaller(updatePath, kept).InstallDiff(diff));
            // A refused install leaves the old file in place.
            Assert.Equal("old", File.ReadAllText(Path.Combine(kept, "sub", "b.txt")));
            // Points an entry's target one level above the install folder.
            diff.Items.Values.First().OriginalPath = "../a.txt";
            Assert.Throws<InvalidOperationException>(() => new UpdateInstaller(updatePath, install).InstallDiff(diff));
        }
    }

    [Collection("UpdateServer")]
    public class UpdateServerTests
    {
        const string Project = UpdateServerFixture.Project;
        readonly UpdateServerFixture Fixture;

        public UpdateServerTests(UpdateServerFixture fixture)
        {
            Fixture = fixture;
        }

        static UpdateChecker Outdated(string name)
        {
            return new UpdateChecker(UpdateServerFixture.Folder(name, true), Project);
        }

        [Fact]
        public void CheckerListsNewAndChangedFilesOnly()
        {
            UpdateChecker checker = Outdated("checked");
            // a.txt is identical in both folders and the outdated folder has no extra files, so
            // only these two keys differ.
            Assert.Equal(new[] { "c.txt", "sub/b.txt" }, checker.GetDiff().Items.Keys.OrderBy(k => k));
            Assert.True(checker.IsUpdateNeed());
            // A folder built like the served one needs no update.
            Assert.False(new UpdateChecker(UpdateServerFixture.Folder("current", false), Project).IsUpdateNeed());
        }

        [Fact]
        public void DownloaderFetchesDiffAndChecksCompressedHash()
        {
            UpdateHashTable diff = Outdated("downloaded").GetDiff();
            var downloader = new UpdateDownloader(Project);
            double progress = 0;
            // Keeps only the last reported value, which must reach 1 once the download ends.
            downloader.ProgressChanged += (sender, e) => progress = e.Progress;
            downloader.DownloadDiff(diff);
            Assert.Equal(1, progress);
            Assert.All(diff.Items.Values, i => Assert.True(File.Exists(Path.Combine(downloader.DownloadPath, i.CompressedFileName))));
            // With a wrong compressed hash, the repeated download must throw instead of keeping
            // the file.
            diff.Items.Values.Last().CompressedHash = new byte[20];
            Assert.Throws<InvalidOperationException>(() => downloader.DownloadDiff(diff));
        }

        [Fact]
        public void UseInternetFollowsServerAndUpdaterIsDownloaded()
        {
            UpdateApp.CheckAndDownloadUpdater();
            // The downloaded updater must match, byte for byte, the one beside the test assembly.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe")), File.ReadAllBytes(UpdateApp.UpdaterPath));
            Assert.True(UpdateApp.UseInternet);
            // Stopping the shared server must turn UseInternet false. The finally block restarts
            // it so later tests in the collection still have a server.
            Fixture.Server.Stop();
            try
            {
                Assert.False(UpdateApp.UseInternet);
            }
            finally
            {
                Fixture.Server.Start();
            }
        }

        // As the app does: the downloaded Updater.exe runs alone. Under Mono the program it starts afterwards must be an executable file.
        [Fact]
        public void DownloadedUpdaterBringsOutdatedFolderUpToDate()
        {
            string install = UpdateServerFixture.Folder("updated", true);
            UpdateApp.CheckAndDownloadUpdater();
            UpdateApp.StartUpdater(Project, install, "/bin/true");
            // A checker keeps the tables it read, so each look takes a new one; a file being moved aside can vanish under it.
            bool Needed()
            {
                // An IOException counts as still needing an update, so polling goes on.
                try { return new UpdateChecker(install, Project).IsUpdateNeed(); } catch (IOException) { return true; }
            }
            Stopwatch waited = Stopwatch.StartNew();
            // The updater runs as its own process, so this polls every half second for up to 60
            // seconds.
            while (Needed() && waited.Elapsed < TimeSpan.FromSeconds(60))
            {
                System.Threading.Thread.Sleep(500);
            }
            // Checks again after the loop, so the test fails if the 60 seconds ran out.
            Assert.False(Needed());
            Assert.Equal("two", File.ReadAllText(Path.Combine(install, "sub", "b.txt")));
        }
    }
}
