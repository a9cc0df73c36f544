/*
 * Abstract bases for mission rewards and their spawners. A Reward grants itself, supplies animated
 * text, display lines, string arguments and sort values, and can adjust GUI labels around the
 * reward animation. Its integrity hash starts with a per-type constant, and subclasses call the
 * base before hashing their own fields. A RewardSpawner turns data-defined settings into a reward
 * for a mission, using the random source, tier range and faction, and may return null.
 */
using System;
using System.Collections.Generic;
using Halfling.Gui.Components.Text;
using Garvetix.Game;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Halfling.Gui.Components;
using Garvetix.Game.Multiplayer;
using Halfling.Gui;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Generators.Simulation;
using Halfling;
using Halfling.Geometry;
using Garvetix.Factions;
using Halfling.Random;
using Garvetix.Data;

namespace Garvetix.Modes.Career.Missions.Rewards
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialBaseType(Explicit = true, ValueFieldName = "")]
    [TrackMultipleReferences]
    [ReflectivePortableHashing(Explicit = true)]
    abstract class Reward
    {
        /// <summary>
        /// The values are 0, 1 and 2; overrides compare with ==, so each call asks for one kind.
        /// </summary>
        [Flags]
        public enum SortValueType
        {
            Money = 0,
            Fame = 1 << 0,
            Reputation = 2 << 0
        }
        public abstract void GiveReward(GameRoot game);
        public abstract string GetRewardText(float lerpT, GameRoot game, Dictionary<int, int> implicitFame = null);
        public abstract int GetRewardSortValue(SortValueType valueType, GameRoot game, int implicitFame = 0);
        public abstract void GetDisplayLines(List<(ITextProvider, ITextProvider)> lines, GameRoot game, Dictionary<int, int> implicitFame = null);
        public virtual void GetStringArgs(Dictionary<string, object> args, GameRoot game) { }

        /// <summary>
        /// The default passes null; overrides that store an amount here read it back in
        /// OnRewardAnimation.
        /// </summary>
        public virtual void OnRewardPreAnimation(GameRoot game, out object animInfo)
        {
            animInfo = null;
        }
        public virtual void OnRewardAnimation(GameRoot game, object animInfo) { }

        protected abstract int GetTypeIntegrityHash();
        public virtual void GetIntegrityHash(IntegrityHash iHash)
        {
            this.GetTypeIntegrityHash().GetIntegrityHash(iHash);
        }
    }
    [ReflectiveSerialization(Explicit = true)]
    [SerialBaseType(Explicit = true, ValueFieldName = "")]
    [TrackMultipleReferences]
    [ReflectivePortableHashing(Explicit = true)]
    abstract class RewardSpawner
    {
        public abstract Reward CreateReward(Mission mission, Rand rand, SpawnedObjectCollection objects, Vector2 loc, Range<int>? tierRange, ID<FactionRules>? faction);
    }
}
