/*
 * Computes an MD5 fingerprint of the Data folder, relative to the working directory, and stores or
 * checks it in a datahash file. CalculateDataHash feeds every file under each path in HASH_PATHS
 * into one running MD5 through HashPath, then finalises it as lowercase hex. GenerateDatahashFile
 * writes that string; ValidateDataHash recomputes it and compares it with the stored one.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Halfling.Logging;

namespace Garvetix.Data
{
    static class DataHasher
    {
        private static readonly string[] HASH_PATHS =
        {
            "Data",
        };

        private const string DATAHASH_FILE = "datahash";

        public static string CalculateDataHash()
        {
            using var md5 = MD5.Create();
            foreach (var path in HASH_PATHS)
            {
                HashPath(path, md5);
            }
            // The empty final block closes the hash, and md5.Hash is available only after it; the
            // result is 32 lowercase hex characters with the dashes removed.
            md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return BitConverter.ToString(md5.Hash).Replace("-", "").ToLower();
        }

        public static void GenerateDatahashFile()
        {
            var hash = CalculateDataHash();
            // BinaryWriter.Write(string) writes a length prefix, which the ReadString call in
            // ValidateDataHash expects.
            using var outputStream = new FileStream(DATAHASH_FILE, FileMode.Create, FileAccess.Write);
            using var writer = new BinaryWriter(outputStream);
            writer.Write(hash);
        }

        public static bool ValidateDataHash()
        {
            // A missing file counts as a mismatch.
            if (!File.Exists(DATAHASH_FILE))
            {
                return false;
            }

            try
            {
                string expectedHash;
                using (var inputStream = new FileStream(DATAHASH_FILE, FileMode.Open, FileAccess.Read))
                {
                    using var reader = new BinaryReader(inputStream);
                    expectedHash = reader.ReadString();
                }
                var actualHash = CalculateDataHash();
                Logger.Log($"Actual data hash: {actualHash}");
                Logger.Log($"Expected data hash: {expectedHash}");
                return actualHash == expectedHash;
            }
            catch (Exception ex)
            {
                // Any read or hashing failure is logged and reported as a mismatch rather than
                // thrown.
                Logger.Log(ex.ToString());
                return false;
            }
        }

        private static void HashPath(string path, MD5 md5)
        {
            if (Directory.Exists(path))
            {
                // Sorted so the hash does not depend on the order the file system lists files;
                // GetFiles returns only files, so each recursive call takes the file branch.
                var files = Directory
                    .GetFiles(path, "*.*", SearchOption.AllDirectories)
                    .OrderBy(p => p)
                    .ToList();
                foreach (var file in files)
                {
                    HashPath(file, md5);
                }
            }
            else
            {
                if ((File.GetAttributes(path) & FileAttributes.Hidden) != 0)
                {
                    return;
                }
                // Files named starting with "source." are left out, so they can change without
                // changing the hash.
                if (Path.GetFileName(path).StartsWith("source.", StringComparison.Ordinal))
                {
                    return;
                }
                // The path is hashed before the content, so renaming or moving a file changes the
                // hash even when its bytes are identical.
                var pathBytes = Encoding.UTF8.GetBytes(path);
                md5.TransformBlock(pathBytes, 0, pathBytes.Length, pathBytes, 0);
                var bytes = File.ReadAllBytes(path);
                md5.TransformBlock(bytes, 0, bytes.Length, bytes, 0);
            }
        }
    }
}
