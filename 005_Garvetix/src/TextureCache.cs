/*
 * Loads textures through a disk cache of gzip-compressed, post-processed texture data. The cache
 * file name is a hash of a fixed string, the source path, its last write time, the post-process
 * parameters and the power-of-two flag, so changing any of these selects a different file. On a
 * hit the stored source size and raw data are read back. A failed read deletes the file and
 * rebuilds from source. Every cache file loaded or written is recorded in UsedCacheFiles, and
 * DeleteUnusedCacheFiles removes everything else in the cache folder, so it belongs after all
 * textures for the run are loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.Logging;

namespace Garvetix
{
	internal static class TextureCache
	{
		public static readonly HashSet<AbsolutePath> UsedCacheFiles = new HashSet<AbsolutePath>();


		public static TextureData LoadTexture(string filepath, PostProcessParams postProcessParams, bool requirePow2, out IntVector2D sourceSize)
		{
			return LoadTexture(filepath, postProcessParams, requirePow2, out sourceSize, false);
		}

		public static TextureData LoadTexture(string filepath, PostProcessParams postProcessParams, bool requirePow2, out IntVector2D sourceSize, bool forceLoadFromScratch = false)
		{
			// With no compression format nothing is loaded or cached: the result is null with a
			// default-constructed size.
			if (postProcessParams.Compression.Format == CompressionFormat.None)
			{
				sourceSize = new IntVector2D();
				return null;
			}

			string cachePath;
			using (HashWriter hasher = new HashWriter())
			{
				hasher.Write("0.14.9");
				hasher.Write(filepath);
				hasher.Write(File.GetLastWriteTimeUtc(filepath).Ticks);
				postProcessParams.WriteTo(hasher);
				hasher.Write(requirePow2);

				cachePath = Paths.TextureCacheFolder / (hasher.ComputeHashString() + Paths.TextureCacheFileExtension);
			}

			//if cache is available just load the file
			if (!forceLoadFromScratch && File.Exists(cachePath))
			{
				try
				{
					// The path is recorded before reading, and if the read fails the retry
					// computes the same path again.
					UsedCacheFiles.Add(new AbsolutePath(cachePath));
					TextureData data;
					using (FileStream fs = File.OpenRead(cachePath))
					using (GZipStream decompressor = new GZipStream(fs, CompressionMode.Decompress))
					using (BinaryReader reader = new BinaryReader(decompressor))
					{
						sourceSize = reader.ReadIntVector2D();
						data = TextureData.ReadFromRaw(reader);
					}
					return data;
				}
				catch (Exception e)
				{
					Logger.Log(e.ToString());
					try { File.Delete(cachePath); } catch (Exception e2) { Logger.Log(e2.ToString()); }
					// Passing true skips the cache check, so this recursion happens at most once.
					return LoadTexture(filepath, postProcessParams, requirePow2, out sourceSize, true);
				}
			}

			//cache on disk is missing or invalid
			GameApp.Assets.LoadingUncachedAssets = true;

			//load the image from disk
			TextureData textureData = TextureData.LoadFrom(filepath);

			// The size is taken before any power-of-two resize, so callers get the source
			// dimensions, and those same dimensions are stored in the cache.
			sourceSize = textureData.PixelSize;

			//apply other postprocessor stuff
			if (requirePow2)
				textureData.MakePowerOf2();
			textureData.ApplyPostprocessParams(postProcessParams);

			//now save the new file to cache
			try
			{
				Directory.CreateDirectory(Paths.TextureCacheFolder);
				using (FileStream fs = File.Create(cachePath))
				using (GZipStream compressor = new GZipStream(fs, CompressionLevel.Optimal))
				using (BinaryWriter writer = new BinaryWriter(compressor))
				{
					// The write order (size, then raw data) must match the read order in the
					// cache-hit branch.
					writer.Write(sourceSize);
					textureData.WriteToRaw(writer);
				}

				// The file is recorded only after a complete write.
				UsedCacheFiles.Add(new AbsolutePath(cachePath));
			}
			catch
			{
				// A partly written file is removed and the error is swallowed, so the texture is
				// still returned without being cached.
				if (File.Exists(cachePath))
				{
					try { File.Delete(cachePath); } catch (Exception e2) { Logger.Log(e2.ToString()); }
				}
			}

			return textureData;
		}

		public static void DeleteUnusedCacheFiles()
		{
			if (Directory.Exists(Paths.TextureCacheFolder))
			{
				string[] files = Directory.GetFiles(Paths.TextureCacheFolder);
				foreach (var file in files)
				{
					// Files not recorded as loaded or written in this run are deleted, and
					// failures to delete are ignored.
					if (!UsedCacheFiles.Contains(new AbsolutePath(file)))
					{
						try
						{
							File.Delete(file);
						}
						catch { }
					}
				}
			}
		}
	}
}
