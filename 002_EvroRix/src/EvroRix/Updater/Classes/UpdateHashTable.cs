/*
 * Holds a set of files keyed by lowercased relative path. Each entry carries the hash of the
 * original content and, once packed, the name and hash of its zip. A table comes from scanning a
 * directory, from a map file or from a map stream. On the publishing side, MakeCompressedDirectory
 * fills in the compressed fields and must run before MakeMapFile writes them out as
 * semicolon-separated lines. TableFromStream reads that same line format back, which is what makes
 * client and server tables comparable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace EvroRix.Updater.Classes
{
    public class UpdateHashTable
    {
        /// <summary>
        /// Recurses into subdirectories, passing the accumulated relative prefix as rootPath.
        /// Example: scanning C:\app finds C:\app\bin\x.dll in the nested call with rootPath bin,
        /// giving the key bin\x.dll. Returns null when the folder is missing, and a repeated key
        /// makes Dictionary.Add throw.
        /// </summary>
        public static UpdateHashTable TableFromDirectory(string path, string rootPath = "")
        {
            if (!Directory.Exists(path))
            {
                return null;
            }
            var result = new UpdateHashTable();
            var subDirectories = Directory.EnumerateDirectories(path);
            var files = Directory.EnumerateFiles(path);
            foreach (var file in files)
            {
                var item = new HashItem();
                var relativePath = file.Substring(path.Length);
                if (relativePath.StartsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    relativePath = relativePath.Substring(1);
                }
                // OriginalPath keeps the full on-disk path, which is where MakeCompressedDirectory
                // reads the file from.
                item.OriginalPath = file;
                item.OriginalFileName = Path.GetFileName(file);
                item.OriginalHash = HashHelper.ComputeHash(file).ToArray();
                result.Items.Add(Path.Combine(rootPath, relativePath).ToLower(), item);
            }
            foreach (var subDirectory in subDirectories)
            {
                var subDirectoryTable = TableFromDirectory(subDirectory, Path.Combine(rootPath, Path.GetFileName(subDirectory)));
                foreach (var item in subDirectoryTable.Items)
                {
                    result.Items.Add(item.Key, item.Value);
                }
            }
            return result;
        }

        public static UpdateHashTable TableFromMapFile(string path)
        {
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return TableFromStream(fileStream);
            }
        }

        /// <summary>
        /// Reads lines of the form
        /// originalHash;compressedHash;compressedName;originalName;relativePath until the first
        /// empty line or the end of the stream. The path is lowercased for the key but kept as
        /// written in OriginalPath. Disposing the reader also closes the stream that was passed in.
        /// </summary>
        public static UpdateHashTable TableFromStream(Stream stream)
        {
            var result = new UpdateHashTable();
            using (TextReader reader = new StreamReader(stream))
            {
                while (true)
                {
                    var line = reader.ReadLine();
                    if (string.IsNullOrEmpty(line))
                    {
                        break;
                    }
                    var parts = line.Split(';');
                    result.Items.Add(parts[4].ToLower(), new HashItem
                    {
                        OriginalHash = HexHelper.StringToByteArray(parts[0]),
                        CompressedHash = HexHelper.StringToByteArray(parts[1]),
                        CompressedFileName = parts[2],
                        OriginalFileName = parts[3],
                        OriginalPath = parts[4]
                    });
                }
            }
            return result;
        }

        public Dictionary<string, HashItem> Items { get; set; } = new Dictionary<string, HashItem>();

        public void MakeCompressedDirectory(string path)
        {
            var appPath = Path.Combine(path, "update");
            if (Directory.Exists(appPath))
            {
                Directory.Delete(appPath, true);
            }
            Directory.CreateDirectory(appPath);
            foreach (var item in Items)
            {
                // Each item gets a random zip name and a single entry named after the original
                // file, so extraction recreates that file name.
                item.Value.CompressedFileName = Path.GetRandomFileName();
                var compressedFilePath = Path.Combine(appPath, item.Value.CompressedFileName);
                using (var archive = ZipFile.Open(compressedFilePath, ZipArchiveMode.Create))
                {
                    archive.CreateEntryFromFile(item.Value.OriginalPath, item.Value.OriginalFileName, CompressionLevel.Optimal);
                }
                item.Value.CompressedHash = HashHelper.ComputeHash(compressedFilePath).ToArray();
            }
        }

        /// <summary>
        /// The last field written is the item key, not OriginalPath, so a reloaded table has the
        /// lowercased relative path as its OriginalPath.
        /// </summary>
        public void MakeMapFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            using (var fileStream = File.Create(path))
            using (TextWriter writer = new StreamWriter(fileStream))
            {
                foreach (var item in Items)
                {
                    writer.WriteLine(
                        HexHelper.ByteArrayToString(item.Value.OriginalHash) + ";" +
                        HexHelper.ByteArrayToString(item.Value.CompressedHash) + ";" +
                        item.Value.CompressedFileName + ";" +
                        item.Value.OriginalFileName + ";" +
                        item.Key);
                }
            }
        }

        public class HashItem
        {
            public string OriginalPath { get; set; }
            public string OriginalFileName { get; set; }
            public string CompressedFileName { get; set; }
            public byte[] OriginalHash { get; set; }
            public byte[] CompressedHash { get; set; }
        }
    }
}
