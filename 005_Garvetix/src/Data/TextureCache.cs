/*
 * Loads textures through a disk cache whose file name is a hash of a fixed string, the source
 * path, its last write time, the post-process parameters and the power-of-two flag, so editing the
 * source or changing any setting leads to a new cache file. On a hit the gzip file is read back;
 * on a miss or an unreadable cache file the source is loaded, processed and written to a new cache
 * file. Every cache file read or written is recorded in UsedCacheFiles, and DeleteUnusedCacheFiles
 * deletes all other files in the cache folder, so it belongs after every texture has been loaded.
 */
using Halfling.Geometry;
using Halfling.IO;
using Halfling.Graphics;
using Halfling.Logging;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace Garvetix.Data;

internal static class TextureCache
{
   public static readonly HashSet<AbsolutePath> UsedCacheFiles = new HashSet<AbsolutePath>();

   public static TextureData LoadTexture(string filepath,
         PostProcessParams postProcessParams,
         bool requirePow2, out IntVector2 sourceSize)
   {
      return LoadTexture(filepath, postProcessParams,
            requirePow2, out sourceSize, false);
   }

   public static TextureData LoadTexture(string filepath,
         PostProcessParams postProcessParams,
         bool requirePow2, out IntVector2 sourceSize, bool forceLoadFromScratch = false)
   {
      // Without compression nothing is loaded or cached: the result is null with a default size,
      // which callers must handle.
      if (postProcessParams.Compression == CompressionFormat.None)
      {
         sourceSize = default;
         return null;
      }

      string hash;
      using (var hashWriter = new HashWriter())
      {
         // A fixed string in the hash; changing it gives every texture a new cache name.
         hashWriter.Write("0.15.18");
         hashWriter.Write(filepath);
         hashWriter.Write(File.GetLastWriteTimeUtc(filepath).Ticks);
         postProcessParams.WriteTo(hashWriter);
         hashWriter.Write(requirePow2);

         // The path operator joins the cache folder and file name, so hash holds the full cache
         // file path, not only the hash.
         hash = Paths.TextureCacheFolder/(hashWriter.ComputeHashString() + ".cache");
      }

      if (!forceLoadFromScratch)
      {
         if (File.Exists(hash))
         {
            try
            {
               UsedCacheFiles.Add(new AbsolutePath(hash));

               using (FileStream fs = File.OpenRead(hash))
               using (var dec = new GZipStream(fs, CompressionMode.Decompress))
               using (var dr = new BinaryReader(dec))
               {
                  sourceSize = dr.ReadIntVector2();
                  TextureData texture = TextureData.ReadFromRaw(dr);
                  return texture;
               }
            }
            catch (Exception e)
            {
               Logger.Log(e.ToString());
               try
               {
                  File.Delete(hash);
               }
               catch (Exception ex)
               {
                  Logger.Log(ex.ToString());
               }
               // After a failed read the file is deleted and the load retried with
               // forceLoadFromScratch set, which skips the cache, so the retry cannot recurse
               // again.
               return LoadTexture(filepath, postProcessParams, requirePow2,
                     out sourceSize, true);
            }
         }
      }

      var assets = GameApp.Assets;
      assets.LoadingUncachedAssets = true;

      TextureData newTexture = TextureData.LoadFrom(filepath);
      sourceSize = newTexture.PixelSize;
      if (requirePow2)
      {
         // sourceSize was taken before resizing, so it reports the source's original pixel size
         // even when the texture is padded to powers of two.
         newTexture.MakePowerOf2();
      }
      newTexture.ApplyPostProcessParams(postProcessParams);

      try
      {
         Directory.CreateDirectory(Paths.TextureCacheFolder);
         using (FileStream fs = File.Create(hash))
         using (var cs = new GZipStream(fs, CompressionLevel.Optimal))
         using (var bw = new BinaryWriter(cs))
         {
            bw.Write(sourceSize);
            newTexture.WriteToRaw(bw);
            UsedCacheFiles.Add(new AbsolutePath(hash));
         }
      }
      catch
      {
         // Any failure while writing deletes the partial file so a later load does not read a
         // truncated cache; the freshly processed texture is still returned.
         if (File.Exists(hash))
         {
            try
            {
               File.Delete(hash);
            }
            catch (Exception e)
            {
               Logger.Log(e.ToString());
               // Ignore; nonessential
            }
         }
      }

      return newTexture;
   }

   public static void DeleteUnusedCacheFiles()
   {
      if (Directory.Exists(Paths.TextureCacheFolder))
      {
         string[] files = Directory.GetFiles(Paths.TextureCacheFolder);
         foreach (string cacheFile in files)
         {
            // Files are compared as AbsolutePath values, the same form in which used files were
            // recorded.
            if (!UsedCacheFiles.Contains(new AbsolutePath(cacheFile)))
            {
               try
               {
                  File.Delete(cacheFile);
               }
               catch
               {
                  // Ignore; nonessential
               }
            }
         }
      }
   }
}
