/*
 * Settings that drive FireManager. With Explicit set, only fields marked Serialize are loaded, and
 * only those marked PortableHash feed the portable hash, so sprites, layers and effects can change
 * without altering it.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Fire
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    class FireRules
    {
        /// <summary>
        /// Time between fire ticks; every per-update chance and amount below applies once per tick.
        /// </summary>
        [Serialize, PortableHash]
        public Time UpdateInterval;
        /// <summary>
        /// Chance per tick for each of the four neighbours separately.
        /// </summary>
        [Serialize, PortableHash]
        public float SpreadChancePerUpdate;
        [Serialize, PortableHash]
        public float KillChancePerUpdate;
        [Serialize, PortableHash]
        public int DamagePerUpdate;
        [Serialize, PortableHash]
        public int DefaultFireExtinguishPriority;
        /// <summary>
        /// Optional, so it stays null when absent from the data.
        /// </summary>
        [Serialize(Optional=true), PortableHash]
        public ID<PartRules>? AssociateFireExtinguishJobWithPart;
        [Serialize, PortableHash]
        public ID<AmmoRules> FireExtinguishAmmo;
        /// <summary>
        /// When true, crew carrying any FireExtinguishAmmo are skipped by fire kills.
        /// </summary>
        [Serialize, PortableHash]
        public bool ImmuneWhenCarryingExtinguisher;
        [Serialize, PortableHash]
        public Range<Time> FireExtinguishTime;
        [Serialize, PortableHash]
        public int NearbyFireSearchIterations;
        [Serialize]
        public AtlasSprite FireSprite;
        [Serialize]
        public ID<ShipRenderLayerRules> FireSpriteLayer;
        [Serialize]
        public AtlasSprite IndicatorSprite;
        [Serialize]
        public ID<ShipRenderLayerRules> IndicatorSpriteLayer;
        [Serialize]
        public MultiMediaEffectRules FireEffects;
        [Serialize]
        public MultiMediaEffectRules ExtingisherEffects;

        /// <summary>
        /// Yields the sprites drawn on the given layer: both when the two sprites share that layer,
        /// none when neither uses it.
        /// </summary>
        public IEnumerable<AtlasSprite> GetAtlasSprites(
            ID<ShipRenderLayerRules> layerID)
        {
            if (layerID == FireSpriteLayer)
                yield return FireSprite;
            if (layerID == IndicatorSpriteLayer)
                yield return IndicatorSprite;
        }
    }
}
