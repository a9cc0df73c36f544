/*
 * Mode-wide build battle rules, created by the generic serializer. The constructor first reads the
 * serialized fields reflectively, then derives lookup tables from them: the total offerings per
 * round, and techs indexed by ID, unlocked part, unlocked resource and category. It also records a
 * toggle choice per tech and a set of whitelisted part IDs. Fields marked [PortableHash] enter the
 * portable hash; the icons and the derived tables do not.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Graphics;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.Doodads;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;

namespace Garvetix.Modes.Pvp.BuildBattle
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    class BuildBattleModeRules : PvpModeRules
    {
        /// <summary>
        /// The icons are serialized only and are not part of the portable hash.
        /// </summary>
        [Serialize]
        public ISprite Icon;

        [Serialize]
        public ISprite VictoryPointIcon;

        [Serialize]
        public ISprite VictoryPointWonIcon;

        [Serialize]
        public ISprite RefundIcon;

        [Serialize]
        public ISprite StashIcon;

        [Serialize]
        public ISprite SendToStashIcon;

        /// <summary>
        /// Multiplies each round's build time limit in BuildBattleInit.GetBuildTotalTime.
        /// </summary>
        [Serialize]
        [PortableHash]
        public float BuildGameSpeed;

        [Serialize]
        [PortableHash]
        public Time CapturePointIncomeInterval;

        [Serialize]
        [PortableHash]
        public Time BaseCountdownInterval;

        [Serialize]
        [PortableHash]
        public Time FastCountdownStart;

        [Serialize]
        [PortableHash]
        public Time FastCountdownInterval;

        [Serialize]
        [PortableHash]
        public Time FastestCountdownStart;

        [Serialize]
        [PortableHash]
        public ID<ShipRules> ShipRules;

        [Serialize]
        [PortableHash]
        public ID<ShipAIRules> AIRules;

        [Serialize]
        [PortableHash]
        public int RandomOfferingsPerRound;

        [Serialize]
        [PortableHash]
        public int ExtraFirstRoundOfferings;

        /// <summary>
        /// Each category may appear only once; a repeat makes the constructor throw. Its counts are
        /// added into TotalOfferingsPerRound.
        /// </summary>
        [Serialize]
        [PortableHash]
        public List<(ID<BuildBattleTechCategory> CategoryID, int CategoryOfferingsPerRound)> TechOfferingsPerRound;

        /// <summary>
        /// RandomOfferingsPerRound plus every category count; for example 3 random offerings plus
        /// categories of 2 and 1 give 6.
        /// </summary>
        public int TotalOfferingsPerRound { get; }

        [Serialize]
        [PortableHash]
        public BuildBattleTechRules[] Techs;

        [Serialize]
        [PortableHash]
        public ID<PartRules>[] PartsWhitelist;

        /// <summary>
        /// The sets and dictionaries below are built in the constructor from the serialized fields;
        /// they are not serialized themselves.
        /// </summary>
        public readonly HashSet<ID<PartRules>> WhitelistedPartIDs = new HashSet<ID<PartRules>>();

        public readonly Dictionary<ID<BuildBattleTechRules>, BuildBattleTechRules> TechsByID = new Dictionary<ID<BuildBattleTechRules>, BuildBattleTechRules>();

        /// <summary>
        /// When several techs unlock the same part, the first in Techs order is kept.
        /// </summary>
        public readonly Dictionary<ID<PartRules>, BuildBattleTechRules> TechsByPart = new Dictionary<ID<PartRules>, BuildBattleTechRules>();

        public readonly Dictionary<ID<ResourceRules>, BuildBattleTechRules> TechsByResource = new Dictionary<ID<ResourceRules>, BuildBattleTechRules>();

        /// <summary>
        /// Keyed by tech ID, so only the first toggle choice each tech lists is stored.
        /// </summary>
        public readonly Dictionary<ID<BuildBattleTechRules>, (ID<PartToggleGuiRules> RulesID, int Index)> ToggleChoicesUnlockedByTech = new Dictionary<ID<BuildBattleTechRules>, (ID<PartToggleGuiRules> RulesID, int Index)>();

        /// <summary>
        /// Keys come only from TechOfferingsPerRound; techs are added under them later.
        /// </summary>
        public readonly Dictionary<ID<BuildBattleTechCategory>, HashSet<ID<BuildBattleTechRules>>> TechsByCategory = new Dictionary<ID<BuildBattleTechCategory>, HashSet<ID<BuildBattleTechRules>>>();

        [Serialize]
        [PortableHash]
        public CapturePointRules CapturePointRules;

        [Serialize]
        [PortableHash]
        public BuildAreaRules BuildAreaRules;

        [GenericConstructor]
        public BuildBattleModeRules(GenericSerialReader reader, ProgressTracker pt)
        {
            // Must run first, because every table below is built from the fields read here.
            // TechOfferingsPerRound, Techs and PartsWhitelist must be non-null, or the loops that
            // follow throw.
            reader.ReflectiveRead(this, false, pt);

            TotalOfferingsPerRound = RandomOfferingsPerRound;
            foreach (var item in TechOfferingsPerRound)
            {
                ID<BuildBattleTechCategory> categoryID = item.CategoryID;
                int categoryOfferings = item.CategoryOfferingsPerRound;
                // TryAdd fails on a repeated category, and that is treated as bad data.
                if (!TechsByCategory.TryAdd(categoryID, new HashSet<ID<BuildBattleTechRules>>()))
                {
                    throw new InvalidOperationException($"Duplicate tech category {categoryID}.");
                }
                TotalOfferingsPerRound += categoryOfferings;
            }

            foreach (BuildBattleTechRules tech in Techs)
            {
                // Tech IDs must be unique across Techs.
                if (!TechsByID.TryAdd(tech.ID, tech))
                {
                    throw new InvalidOperationException($"Duplicate tech ID {tech.ID}.");
                }
                if (tech.PartsUnlocked != null)
                {
                    foreach (var part in tech.PartsUnlocked)
                    {
                        // TryAdd keeps the first tech mapped to a part; later techs that list the
                        // same part are ignored without an error.
                        TechsByPart.TryAdd(part, tech);
                    }
                }
                if (tech.ResourcesUnlocked != null)
                {
                    foreach (var res in tech.ResourcesUnlocked)
                    {
                        TechsByResource.TryAdd(res, tech);
                    }
                }
                if (tech.ToggleChoicesUnlocked != null)
                {
                    foreach (var choice in tech.ToggleChoicesUnlocked)
                    {
                        // Later choices for the same tech fail TryAdd and are dropped.
                        ToggleChoicesUnlockedByTech.TryAdd(tech.ID, choice);
                    }
                }
                if (tech.Category != null)
                {
                    // Each listed category must be declared in TechOfferingsPerRound; otherwise
                    // the indexer throws KeyNotFoundException.
                    foreach (ID<BuildBattleTechCategory> cat in tech.Category)
                    {
                        TechsByCategory[cat].Add(tech.ID);
                    }
                }
            }

            // The HashSet merges duplicate whitelist entries.
            foreach (var partID in PartsWhitelist)
            {
                WhitelistedPartIDs.Add(partID);
            }
        }
    }
}
