/*
 * Computes an MD5 digest over the files under the Data folder, stores it in a "datahash" file and
 * later checks the folder against that stored value. CalculateDataHash sends each root path to
 * HashPath, which expands directories into a sorted file list and feeds each file's UTF-8 path and
 * then its bytes into one running MD5. Renaming, adding, removing or editing a file therefore
 * changes the digest. GenerateDatahashFile has to have run before ValidateDataHash can return
 * true, and validation returns false when the file is missing or any step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Garvetix
{
	internal static class DataHasher
	{
		private const string DATAHASH_FILE = "datahash";

		private static readonly string[] HASH_PATHS = {
			"Data",
		};

		public static string CalculateDataHash()
		{
			using (MD5 md5 = MD5.Create())
			{
				foreach (var path in HASH_PATHS)
				{
					HashPath(path, md5);
				}

				// Finalizing with an empty block is what makes md5.Hash readable, and all the data
				// has already gone in through TransformBlock.
				md5.TransformFinalBlock(new byte[0], 0, 0);

				// Produces 32 lowercase hex characters: 16 digest bytes, with the dashes removed.
				return BitConverter.ToString(md5.Hash).Replace("-", "").ToLower();
			}
		}

		public static void GenerateDatahashFile()
		{
			string hash = CalculateDataHash();

			using (FileStream hashWriter = new FileStream(DATAHASH_FILE, FileMode.Create, FileAccess.Write))
			{
				using (BinaryWriter binaryWriter = new BinaryWriter(hashWriter))
				{
					// BinaryWriter writes a length-prefixed string, which is the format ReadString
					// expects at validation.
					binaryWriter.Write(hash);
				}
			}
		}

		public static bool ValidateDataHash()
		{
			if (!File.Exists(DATAHASH_FILE))
				return false;

			try
			{
				string expectedHash;
				using (FileStream hashReader = new FileStream(DATAHASH_FILE, FileMode.Open, FileAccess.Read))
				{
					using (BinaryReader binaryReader = new BinaryReader(hashReader))
					{
						expectedHash = binaryReader.ReadString();
					}
				}

				string actualHash = CalculateDataHash();

				Halfling.Logging.Logger.Log("Actual data hash: " + actualHash);
				Halfling.Logging.Logger.Log("Expected data hash: " + expectedHash);

				return actualHash == expectedHash;
			}
			catch (Exception e)
			{
				Halfling.Logging.Logger.Log(e.ToString());
				return false;
			}
		}

		private static void HashPath(string path, MD5 md5)
		{
			if (Directory.Exists(path))
			{
				// Sorting fixes the feed order, so the digest doesn't depend on the order the file
				// system lists files in.
				List<string> files = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories).OrderBy(p => p).ToList();

				foreach (var file in files)
				{
					HashPath(file, md5);
				}
			}
			else
			{
				//skip hidden files
				if ((File.GetAttributes(path) & FileAttributes.Hidden) != 0)
					return;

				//skip unused source files
				if (Path.GetFileName(path).StartsWith("source."))
					return;

				byte[] pathBytes = System.Text.Encoding.UTF8.GetBytes(path);
				// The path is hashed along with the content, so moving a file with unchanged bytes
				// still changes the digest.
				md5.TransformBlock(pathBytes, 0, pathBytes.Length, pathBytes, 0);

				byte[] file = File.ReadAllBytes(path);
				md5.TransformBlock(file, 0, file.Length, file, 0);
			}
		}
	}
}
