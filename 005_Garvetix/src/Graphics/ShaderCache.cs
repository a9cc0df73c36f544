/*
 * Caches compiled shader bytes on disk under a name hashed from the source paths, their last write
 * times and a cache-buster string, so editing a source gives a new file name. Each read or write
 * records its file in a shared set guarded by a lock. DeleteUnusedCacheFiles removes every other
 * file in the folder, so it belongs after all shaders for the run have been requested. A miss
 * tells the asset loader that uncached loading is happening.
 */
using System.Diagnostics.CodeAnalysis;
using Halfling.Graphics;
using Halfling.IO;

namespace Garvetix.Graphics;

class ShaderCache : IShaderCache
{
	public static readonly ShaderCache Instance = new();
	static readonly HashSet<AbsolutePath> _usedCacheFiles = new();

	ShaderCache() { }

	public static void DeleteUnusedCacheFiles()
	{
		if (System.IO.Directory.Exists(Paths.ShaderCacheFolder))
		{
			lock (_usedCacheFiles)
			{
				foreach (var path in System.IO.Directory.GetFiles(Paths.ShaderCacheFolder))
				{
					if (!_usedCacheFiles.Contains(new(path)))
					{
						try
						{
							System.IO.File.Delete(path);
						}
						catch
						{ }
					}
				}
			}
		}
	}

	public bool TryGetCachedShader(IEnumerable<AbsolutePath>? filepaths, string? cacheBuster, [MaybeNullWhen(false)] out byte[] data)
	{
		// A read error falls through to the miss path, the same as a missing file.
		var file = GetCacheFile(filepaths, cacheBuster);
		if (System.IO.File.Exists(file))
		{
			try
			{
				data = System.IO.File.ReadAllBytes(file);
				lock (_usedCacheFiles)
				{
					_usedCacheFiles.Add(file);
				}
				return true;
			}
			catch
			{}
		}

		GameApp.Assets.LoadingUncachedAssets = true;

		data = default;
		return false;
	}

	public void PutCachedShader(IEnumerable<AbsolutePath>? filepaths, string? cacheBuster, byte[] data)
	{
		var file = GetCacheFile(filepaths, cacheBuster);
		try
		{
			System.IO.Directory.CreateDirectory(file.Directory);
			System.IO.File.WriteAllBytes(file, data);
			lock (_usedCacheFiles)
			{
				_usedCacheFiles.Add(file);
			}
		}
		catch
		{
		}
	}

	public void DeleteCachedShader(IEnumerable<AbsolutePath>? filepaths, string? cacheBuster)
	{
		var file = GetCacheFile(filepaths, cacheBuster);
		try
		{
			System.IO.File.Delete(file);
		}
		catch
		{}
	}

	static AbsolutePath GetCacheFile(IEnumerable<AbsolutePath>? filepaths, string? cacheBuster)
	{
		// We're manually constructing a binary stream that is used to generate
		// a hash string.
		using var writer = new HashWriter();
		// Changing this leading value renames every cache file at once. Path order also changes
		// the hash.
		writer.Write(0); // Version Number
		if (filepaths is not null)
		{
			foreach (var filepath in filepaths)
			{
				writer.Write(filepath);
				writer.Write(System.IO.File.GetLastWriteTimeUtc(filepath).Ticks);
			}
		}
		writer.Write(cacheBuster);

		return Paths.ShaderCacheFolder / (writer.ComputeHashString() + ".cache");
	}
}
