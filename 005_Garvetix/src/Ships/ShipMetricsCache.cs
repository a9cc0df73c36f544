/*
 * Caches per-file ship metrics (rules ID, part and door counts, author, description) for ship
 * images in a folder, so an unchanged file is not parsed again. GetShipInfo hashes the file with
 * MD5 and reuses the cached entry only when the stored hash matches; otherwise it parses the file
 * through Ship.LoadMetrics and marks the cache dirty. Cost and crew are not stored but recomputed
 * from the current rules on every lookup. The constructor loads "ships.cache" from the folder and
 * drops entries whose files no longer exist. SaveCacheFile, also run on Dispose, writes it back
 * only when dirty, and failures on either side are logged rather than thrown.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.Logging;
using Halfling.ObjectBits;
using Halfling.Serialization;

namespace Garvetix.Ships;

internal class ShipMetricsCache : IDisposable
{
    /// <summary>
    /// Only members marked [Serialize] are persisted, and they hold counts and IDs rather than
    /// totals, so rule changes show up in GetCostAndCrew without reparsing.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    private class CacheInfo
    {
        [Serialize]
        public byte[] FileHash;

        [Serialize]
        public readonly Data.ID<ShipRules> RulesID;

        [Serialize]
        public readonly Dictionary<Data.ID<PartRules>, int> Parts;

        [Serialize]
        public readonly Dictionary<Data.ID<DoorRules>, int> Doors;

        [Serialize(Optional = true, DefaultValue = "")]
        public readonly string Author;

        [Serialize(Optional = true, DefaultValue = "")]
        public readonly string Description;

        /// <summary>
        /// Parses from the stream's current position, so the caller must rewind after hashing; the
        /// two discarded outputs of LoadMetrics are not cached.
        /// </summary>
        public CacheInfo(FileStream fs, byte[] hash)
        {
            this.FileHash = hash;
            using (TextureData texture = TextureData.LoadFrom(fs))
            {
                this.Parts = new Dictionary<Data.ID<PartRules>, int>();
                this.Doors = new Dictionary<Data.ID<DoorRules>, int>();

                Ship.LoadMetrics(texture, out ShipRules shipRules, this.Parts, this.Doors, out _, out _,
                    out this.Author, out this.Description);
                this.RulesID = shipRules.ID;
            }
        }

        /// <summary>
        /// A length mismatch fails before any byte is compared.
        /// </summary>
        public bool HashEquals(byte[] hash)
        {
            if (this.FileHash.Length != hash.Length)
            {
                return false;
            }

            for (int i = 0; i < hash.Length; i++)
            {
                if (this.FileHash[i] != hash[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// IDs missing from the ship's rules add nothing to either total. For example, 3 parts with
        /// Cost 20 and CrewCapacity 2 give cost 60 and crew 6, before the crew charge.
        /// </summary>
        public void GetCostAndCrew(out int cost, out int crew)
        {
            cost = 0;
            crew = 0;
            ShipRules shipRules = GameApp.Rules.GetShipRules(this.RulesID);
            foreach ((Data.ID<PartRules> id, int count) in Parts)
            {
                if (shipRules.PartsByID.TryGetValue(id, out PartRules partRules))
                {
                    cost += partRules.Cost * count;
                    crew += partRules.CrewCapacity * count;
                }
            }

            foreach ((Data.ID<DoorRules> id, int count) in Doors)
            {
                if (shipRules.DoorsByID.TryGetValue(id, out DoorRules doorRules))
                {
                    cost += doorRules.Cost * count;
                }
            }

            // Crew capacity also adds cost: with 10 crew and CostPerCrew 50, 500 is added to
            // the part and door total.
            cost += crew * GameApp.Rules.Crew.CostPerCrew;
        }
    }

    /// <summary>
    /// Keys are file names relative to Folder.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheInfo> _cache = new ConcurrentDictionary<string, CacheInfo>();

    /// <summary>
    /// Set when memory and file differ: stale entries dropped on load, or an entry added or
    /// replaced in GetShipInfo.
    /// </summary>
    private bool _needsSave;
    public AbsolutePath Folder { get; }

    public ShipMetricsCache(AbsolutePath folder)
    {
        Folder = folder ?? throw new ArgumentNullException(nameof(folder));

        // If reading fails partway, entries already added stay in the cache and the error is only
        // logged.
        try
        {
            AbsolutePath cachePath = Folder / "ships.cache";
            if (File.Exists(cachePath))
            {
                OBNode node;
                using (FileStream stream = File.OpenRead(cachePath))
                {
                    node = new OBNode(stream);
                }
                Dictionary<string, CacheInfo>? readCache = App.ObjectsBitsSerializer.Read<Dictionary<string, CacheInfo>>(node);
                foreach ((string key, CacheInfo value) in readCache)
                {
                    AbsolutePath shipPath = Folder / key;
                    if (File.Exists(shipPath))
                    {
                        // A duplicate key throws, which the catch below logs.
                        if (!_cache.TryAdd(key, value))
                        {
                            throw new Exception("Couldn't add ship to cache.");
                        }
                    }
                    else
                    {
                        _needsSave = true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log(ex.ToString());
        }
    }

    void IDisposable.Dispose()
    {
        SaveCacheFile();
    }

    public void SaveCacheFile()
    {
        // Nothing changed since the last load or save, so the file is left as is.
        if (!_needsSave)
        {
            return;
        }

        try
        {
            // Entries whose ship file was deleted after caching are left out of the written file.
            Dictionary<string, CacheInfo> newCache = new Dictionary<string, CacheInfo>();
            foreach ((string key, CacheInfo value) in _cache)
            {
                AbsolutePath shipPath = Folder / key;
                if (File.Exists(shipPath))
                {
                    newCache.Add(key, value);
                }
            }

            OBNode node = new OBNode();
            App.ObjectsBitsSerializer.Write(node, newCache);
            AbsolutePath cachePath = Folder / "ships.cache";
            using (FileStream stream = File.Create(cachePath))
            {
                node.WriteTo(stream);
            }
            // Cleared only after a successful write, so a failed save is retried on the next call.
            _needsSave = false;
        }
        catch (Exception ex)
        {
            Logger.Log(ex.ToString());
        }
    }

    public void GetShipInfo([NotNull] string filename, out int cost, out int crew,
        out string author, out string description)
    {
        if (filename == null)
        {
            throw new ArgumentNullException(nameof(filename));
        }

        AbsolutePath shipPath = Folder / filename;
        using (FileStream fs = File.OpenRead(shipPath))
        using (var md = System.Security.Cryptography.MD5.Create())
        {
            byte[] hash = md.ComputeHash(fs);
            // ComputeHash reads to the end, and CacheInfo must parse from the start.
            fs.Position = 0;

            string name = shipPath.Filename;
            // A missing entry or changed file content causes a reparse that replaces the old
            // entry.
            if (!_cache.TryGetValue(name, out CacheInfo cacheInfo) || !cacheInfo.HashEquals(hash))
            {
                cacheInfo = new CacheInfo(fs, hash);
                _cache[name] = cacheInfo;
                _needsSave = true;
            }

            // Totals come from the rules current at this call, not from the time of caching.
            cacheInfo.GetCostAndCrew(out cost, out crew);
            author = cacheInfo.Author;
            description = cacheInfo.Description;
        }
    }
}
