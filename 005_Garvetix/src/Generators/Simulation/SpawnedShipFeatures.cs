/*
 * Declares how a spawned object is searched for, plus combinable feature flags for spawned ships
 * with a hashing helper.
 */
using System;

namespace Garvetix.Generators.Simulation
{
    internal enum SpawnedObjectSearchMode
    {
        First,
        Latest,
        Nearest,
        Random
    }

    [Flags]
    internal enum SpawnedShipFeatures
    {
        None = 0,
        Landmark = 1 << 0,
        Station = 1 << 1,
        OperationalStation = 1 << 2,
        FtlPoint = 1 << 3,
        HideUntilDiscovered = 1 << 4,
        Invulnerable = 1 << 5
    }

    /// <summary>
    /// Hashes the features as their int value, so the hash depends only on which bits are set.
    /// </summary>
    internal static class SpawnedShipFeaturesExtensions
    {
        /// <summary>
        /// The features hash as their flag bits.
        /// </summary>
        public static void GetIntegrityHash(this SpawnedShipFeatures features, Garvetix.Game.Multiplayer.IntegrityHash iHash)
            => ((int)features).GetIntegrityHash(iHash);
    }
}
