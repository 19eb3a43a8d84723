using System;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace EvroRix.Updater.Classes
{
    /// <summary>
    /// Extended arguments for download progress
    /// </summary>
    public class DoubleProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Progress in range [0;1]
        /// </summary>
        public double Progress { get; set; }
    }

    /// <summary>
    /// All overloads share one SHA1 instance, so each returns a 20-byte hash.
    /// </summary>
    public static class HashHelper
    {
        /// <summary>
        /// Get SHA1 hash of byte array
        /// </summary>
        /// <param name="buffer">Byte array</param>
        /// <returns>SHA1 hash</returns>
        public static IEnumerable<byte> ComputeHash(IEnumerable<byte> buffer)
        {
            // Copies the sequence to an array, so any IEnumerable is accepted.
            return HashEncoder.ComputeHash(buffer.ToArray());
        }

        /// <summary>
        /// Get SHA1 hash of stream
        /// </summary>
        /// <param name="stream">Buffer stream</param>
        /// <returns>SHA1 hash</returns>
        public static IEnumerable<byte> ComputeHash(Stream stream)
        {
            return HashEncoder.ComputeHash(stream);
        }

        /// <summary>
        /// Get SHA1 hash of file
        /// </summary>
        /// <param name="path">Path to file</param>
        /// <returns>SHA1 hash</returns>
        public static IEnumerable<byte> ComputeHash(string path)
        {
            // Opened read-only and disposed once the hash is computed.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return ComputeHash(stream);
            }
        }

        /// <summary>
        /// Instance of SHA1 hash encoder
        /// </summary>
        static SHA1 HashEncoder { get; set; } = SHA1.Create();
    }

    /// <summary>
    /// IComparer for byte arrays
    /// </summary>
    public class ByteArrayComparer : IComparer<IEnumerable<byte>>
    {
        public int Compare(IEnumerable<byte> x, IEnumerable<byte> y)
        {
            // Lexicographic order: the first differing byte decides, and when one is a prefix, the
            // shorter sorts first. For example, {1,2} < {1,2,0}, and {1,3} > {1,2,9}.
            for (int i = 0; i < Math.Min(x.Count(), y.Count()); i++)
            {
                int result = x.ElementAt(i).CompareTo(y.ElementAt(i));
                if (result != 0)
                {
                    return result;
                }
            }
            return x.Count().CompareTo(y.Count());
        }
    }
}

namespace EvroRix.Updater.Classes
{
    /// <summary>
    /// Hex text of hashes in the update map file
    /// </summary>
    public static class HexHelper
    {
        public static string ByteArrayToString(IEnumerable<byte> bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        public static byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
