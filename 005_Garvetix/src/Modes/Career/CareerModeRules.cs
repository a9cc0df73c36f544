/*
 * Holds the career mode's rule data as read from serialized rule files, and builds lookup tables
 * used to work out which techs a ship design needs. The generic constructor first reads every
 * marked field. It then indexes techs by each of their IDs, by the parts and doors they unlock and
 * by the techs they upgrade from, rewrites prerequisites that name an upgradable tech, and indexes
 * sector types by ID. IsShipDesignLegal, GetTechsRequired and GetTotalTechsCost read these tables,
 * so they rely on the constructor having run. The smaller classes are plain rule records; fields
 * marked PortableHash take part in the portable hash, while icons, names, colors and sounds are
 * only serialized.
 */
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Modes.Career.Missions;
using Garvetix.Modes.Career.TechTree;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.Doodads;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Serialization;
using Garvetix.Resources;
using Halfling.PortableHashing;
using Garvetix.Modes.Career.Map;
using Garvetix.Modes.Career.TradeRoutes;
using Garvetix.Generators.Simulation;
using Halfling.Timing;
using Halfling.Audio;
using Halfling.Collections;
using Halfling;
using Halfling.Pooling;
using Halfling.Serialization.Generic;

namespace Garvetix.Modes.Career
{
    [
        ReflectivePortableHashing(Explicit = true),
        ReflectiveSerialization(Explicit = true)
    ]
    internal class CareerModeRules
    {
        [Serialize]
        public ISprite Icon;

        [Serialize]
        public ISprite LargeIcon;

        [Serialize]
        public CareerModeGuiRules Gui;

        [Serialize]
        public CareerModeMapRules Map;

        [
            Serialize,
            PortableHash
        ]
        public MapSize[] MapSizes;

        [
            Serialize,
            PortableHash
        ]
        public CombatDifficultyRules[] CombatDifficultyLevels;

        [
            Serialize,
            PortableHash
        ]
        public EconDifficultyRules[] EconDifficultyLevels;

        [
            Serialize,
            PortableHash
        ]
        public CrewScarcityRules[] CrewScarcityLevels;

        [Serialize]
        public StarterShipRules[] StarterShips;

        [
            Serialize,
            PortableHash
        ]
        public TechRules[] Techs;

        /// <summary>
        /// Not serialized; filled only by the constructor. TechsByID holds a key for every ID from
        /// GetAllIDs, so one tech can appear under several keys.
        /// </summary>
        public readonly Dictionary<ID<TechRules>, TechRules> TechsByID = new();
        /// <summary>
        /// Maps a part ID to each tech that lists it in PartsUnlocked, in the order the techs
        /// appear in Techs; a part unlocked by two techs gets both.
        /// </summary>
        public readonly Dictionary<ID<PartRules>, List<TechRules>> TechsByPart = new();
        public readonly Dictionary<ID<DoorRules>, List<TechRules>> TechsByDoor = new();
        /// <summary>
        /// Maps a tech ID to the techs whose UpgradedFrom names it, i.e. the techs that upgrade
        /// from it.
        /// </summary>
        public readonly Dictionary<ID<TechRules>, List<TechRules>> TechUpgrades = new();

        [
            Serialize,
            PortableHash
        ]
        public SectorTypeRules[] SectorTypes;

        public readonly Dictionary<ID<SectorTypeRules>, SectorTypeRules> SectorTypesByID = new();

        [Serialize,
        PortableHash]
        public Dictionary<ID<TradeShipRules>, TradeShipRules> TradeShips;

        [Serialize,
        PortableHash]
        public ExplorationRules Exploration;

        [Serialize,
        PortableHash]
        public WantedRules Wanted;

        [Serialize,
        PortableHash]
        public DialogueRules Dialogue;

        [Serialize]
        public Dictionary<ID<MissionMetatype>, MissionMetatype> MissionMetatypes;

        [Serialize]
        public List<MissionCategory> MissionCategories;

        [Serialize,
        PortableHash]
        public SystemVisitMissionsRules SystemVisitMissions;

        [Serialize,
        PortableHash]
        public int MaxPlayers;

        [Serialize,
        PortableHash]
        public HashSet<ID<ShipRules>> AllowedShipClasses;

        [Serialize,
        PortableHash]
        public float AIStationAvoidanceDistance;

        [Serialize,
        PortableHash]
        public float StationOperationalEnemyCheckDistance;

        [Serialize,
        PortableHash]
        public float ReputationLossPerValueDamageMilitary;

        [Serialize,
        PortableHash]
        public float ReputationLossPerValueDamageCivilian;

        [Serialize,
        PortableHash]
        public float SalvagingDisabledMoneyRewardFactor;

        [Serialize]
        public HashSet<ID<PartCategory>>[] NonJunkShipCategorySets;

        [Serialize]
        public Dictionary<ID<ResourceRules>, Range<float>> NpcSpawnedResourceFractions;

        [Serialize,
        PortableHash]
        public FameTitleRules[] FameTitles;

        [Serialize,
        PortableHash]
        public ReputationTitleRules[] ReputationTitles;

        [Serialize]
        public ID<DoodadRules> CustomMarkerDoodad;

        [Serialize]
        public ISprite CustomMarkerIcon;

        [GenericConstructor]
        public CareerModeRules(GenericSerialReader reader, ProgressTracker pt)
        {
            // Must come first: the loops below read Techs and SectorTypes, which are only set once
            // the reflective read has filled the serialized fields.
            reader.ReflectiveRead(this, false, pt);

            //process techs for easier logic later
            foreach (var tech in Techs)
            {
                foreach (var id in tech.GetAllIDs())
                {
                    // Every ID of every tech must be unique across all techs; a clash stops
                    // loading with an exception instead of letting one tech overwrite another.
                    if (!TechsByID.TryAdd(id, tech))
                    {
                        throw new InvalidOperationException($"Duplicate tech ID {tech.ID}.");
                    }
                }

                if (tech.PartsUnlocked is not null)
                {
                    foreach (var id in tech.PartsUnlocked)
                    {
                        // Get-or-create: the assignment inside Add leaves techList pointing at the
                        // new list, so the tech is added to it on the next line.
                        if (!TechsByPart.TryGetValue(id, out var techList))
                        {
                            TechsByPart.Add(id, techList = new());
                        }

                        techList.Add(tech);
                    }
                }

                if (tech.DoorsUnlocked is not null)
                {
                    foreach (var doorID in tech.DoorsUnlocked)
                    {
                        if (!TechsByDoor.TryGetValue(doorID, out var techList))
                        {
                            TechsByDoor.Add(doorID, techList = new());
                        }

                        techList.Add(tech);
                    }
                }

                if (tech.UpgradedFrom is not null)
                {
                    foreach (var preID in tech.UpgradedFrom)
                    {
                        if (!TechUpgrades.TryGetValue(preID, out var techList))
                        {
                            TechUpgrades.Add(preID, techList = new());
                        }

                        techList.Add(tech);
                    }
                }
            }

            //process upgrade deps
            foreach (var tr in Techs)
            {
                if (tr.Prerequisites is null) continue;

                // Loops over a copy because the body removes from and appends to Prerequisites,
                // which would break enumeration of the live list. Example: C has prerequisites [A]
                // and B has UpgradedFrom [A], so TechUpgrades[A] is [B] and C's prerequisites
                // become [B]. IDs appended here are not checked again in this pass.
                foreach (var prereq in new List<ID<TechRules>>(tr.Prerequisites))
                {
                    if (TechUpgrades.TryGetValue(prereq, out var upgrades))
                    {
                        tr.Prerequisites.Remove(prereq);
                        // Each replacement is the upgrading tech's primary ID. The TechRules
                        // objects are changed in place, so later readers of Prerequisites see the
                        // rewritten list.
                        tr.Prerequisites.AddRange(upgrades.Select(tr2 => tr2.ID));
                    }
                }
            }

            //processed sectors
            foreach (var sectorType in SectorTypes)
            {
                // Same rule as for techs: a repeated sector type ID stops loading with an
                // exception.
                if (!SectorTypesByID.TryAdd(sectorType.ID, sectorType))
                {
                    throw new InvalidOperationException($"$Duplicate sector type ID {sectorType.ID}.");
                }
            }
        }

        public bool IsShipDesignLegal(Ship ship)
        {
            //must be of an allowed class
            if (!AllowedShipClasses.Contains(ship.Rules.ID)) return false;

            return ship.UpdateBlueprintValidity();
        }

        /// <summary>
        /// Adds into the caller's set without clearing it. A tech already in the set counts as
        /// handled, and its prerequisites are not walked again. Example: a part unlocked by T1,
        /// whose prerequisite is T0, adds T1 and then T0. Throws ArgumentNullException if the ship
        /// or the set is null.
        /// </summary>
        public void GetTechsRequired(Ship ship, HashSet<TechRules> techs)
        {
            if (ship is null) throw new ArgumentNullException(nameof(ship));
            if (techs is null) throw new ArgumentNullException(nameof(techs));

            foreach (var bpPart in ship.BlueprintParts)
            {
                if (TechsByPart.TryGetValue(bpPart.Rules.ID, out var techSet))
                {
                    foreach (var tech in techSet)
                    {
                        _AddTech(tech);
                    }
                }
            }

            foreach (var bpDoor in ship.BlueprintDoors)
            {
                if (TechsByDoor.TryGetValue(bpDoor.Rules.ID, out var techSet))
                {
                    foreach (var tech in techSet)
                    {
                        _AddTech(tech);
                    }
                }
            }

            // Recursion stops at any tech already in the set, which also ends a prerequisite
            // cycle. TechsByID[dep] throws KeyNotFoundException for a prerequisite ID that no tech
            // declares.
            void _AddTech(TechRules tech)
            {
                if (!techs.Add(tech)) return;

                if (tech.Prerequisites is null) return;

                foreach (var dep in tech.Prerequisites)
                {
                    _AddTech(TechsByID[dep]);
                }
            }
        }

        /// <summary>
        /// Sums the cost of each distinct required tech once, prerequisites included. Example: T1
        /// costing 100 with prerequisite T0 costing 50 gives 150, even if several parts need T1.
        /// </summary>
        public int GetTotalTechsCost(Ship ship)
        {
            // A pooled temporary set, returned by the using declaration when the method exits.
            using var techs = TempHashSet<TechRules>.Alloc();
            GetTechsRequired(ship, techs);
            return techs.Sum(t => t.Cost);
        }
    }

    [ReflectiveSerialization(Explicit = true)]
    internal class CareerModeGuiRules
    {
        [Serialize]
        public Comms.CommsGuiRules Comms;

        [Serialize]
        public MissionsGuiRules Missions;

        [Serialize]
        public DangerLevelColorRules[] DangerLevelColors;

        [Serialize]
        public int[] TierValueMaximums;

        [Serialize]
        public int TierValueCombineOverhead;
    }

    [ReflectiveSerialization(Explicit = true)]
    internal class CareerModeMapRules
    {
        [Serialize]
        public ISprite FriendliesPresentSprite;

        [Serialize]
        public Vector2 FriendliesPresentSpriteOffset;
    }

    [ReflectiveSerialization(Explicit = true)]
    internal class DangerLevelColorRules
    {
        [Serialize]
        public int Tier;
        [Serialize]
        public Color Color;
    }

    [ReflectiveSerialization(Explicit = true)]
    internal class StarterShipRules
    {
        [Serialize]
        public ShipFile Ship;
        [Serialize]
        public KeyString DescriptionKey;
    }

    /// <summary>
    /// Each multiplier field starts at 1, so a level that omits one keeps a factor of 1.
    /// </summary>
    [
        ReflectivePortableHashing(Explicit = true),
        ReflectiveSerialization(Explicit = true)
    ]
    internal class CombatDifficultyRules
    {
        [
            Serialize,
            PortableHash
        ]
        public ID<CombatDifficultyRules> ID;

        [Serialize]
        public KeyString NameKey;

        [Serialize]
        public KeyString TipKey;

        /// <summary>
        /// CareerInit takes its default CombatDifficultyIndex from the level with this flag set.
        /// </summary>
        [Serialize(Optional = true),
        PortableHash]
        public bool IsDefault;

        [Serialize(Optional = true),
        PortableHash]
        public bool IsPlayerInvulnerable;

        [Serialize,
        PortableHash]
        public float EnemyCombatNoBuildRadius;

        [Serialize,
        PortableHash]
        public Time EnemyCombatNoBuildDuration;

        [Serialize(Optional = true),
        PortableHash]
        public float DamageVsEnemies = 1;

        [Serialize(Optional = true),
        PortableHash]
        public float DamageFromEnemies = 1;

        [Serialize(Optional = true),
        PortableHash]
        public float ResourceDrainVsEnemies = 1;

        [Serialize(Optional = true),
        PortableHash]
        public float ResourceDrainFromEnemies = 1;

        [Serialize(Optional = true),
        PortableHash]
        public float FireChanceVsEnemies = 1;

        [Serialize(Optional = true),
        PortableHash]
        public float FireChanceFromEnemies = 1;
    }

    [
        ReflectivePortableHashing(Explicit = true),
        ReflectiveSerialization(Explicit = true)
    ]
    internal class EconDifficultyRules
    {
        [Serialize,
        PortableHash]
        public ID<EconDifficultyRules> ID;

        [Serialize]
        public KeyString NameKey;

        [Serialize]
        public KeyString TipKey;

        /// <summary>
        /// CareerInit takes its default EconDifficultyIndex from the level with this flag set.
        /// </summary>
        [Serialize(Optional = true),
        PortableHash]
        public bool IsDefault;

        [Serialize,
        PortableHash]
        public int StartingMoney;

        [Serialize,
        PortableHash]
        public int StartingFame;

        /// <summary>
        /// Like the other factors below, starts at 1 when the level omits it.
        /// </summary>
        [Serialize(Optional = true),
        PortableHash]
        public float EnemyResourceDropRateFactor = 1;

        [Serialize(Optional = true),
        PortableHash]
        public float SelfResourceDropRateFactor = 1;

        [Serialize(Optional = true),
        PortableHash]
        public float MoneyRewardFactor = 1;

        [Serialize(Optional = true),
        PortableHash]
        public float FameRewardFactor = 1;

        [Serialize(Optional = true),
        PortableHash]
        public float ReputationRewardFactor = 1;

        [Serialize(Optional = true),
        PortableHash]
        public float ResourceSaleRefund = 1;

        /// <summary>
        /// A level that omits this keeps CrewResources.
        /// </summary>
        [Serialize(Optional = true),
        PortableHash]
        public ConstructionMode ConstructionMode = ConstructionMode.CrewResources;
    }

    [
        ReflectivePortableHashing(Explicit = true),
        ReflectiveSerialization(Explicit = true)
    ]
    internal class CrewScarcityRules
    {
        [Serialize,
        PortableHash]
        public ID<CrewScarcityRules> ID;

        [Serialize]
        public KeyString NameKey;

        [Serialize]
        public KeyString TipKey;

        /// <summary>
        /// CareerInit takes its default CrewScarcityIndex from the level with this flag set.
        /// </summary>
        [Serialize(Optional = true),
        PortableHash]
        public bool IsDefault;

        /// <summary>
        /// Serialized but not part of the portable hash, like the two fields after it.
        /// </summary>
        [Serialize]
        public Range<int> CrewFamePrereqFameRange;

        [Serialize]
        public int CrewFamePrereqFameRoundToMultiple;

        [Serialize]
        public Range<int> CrewFamePrereqCountRange;
    }

    [
        ReflectivePortableHashing(Explicit = true),
        ReflectiveSerialization(Explicit = true)
    ]
    internal class ExplorationRules
    {
        [Serialize,
        PortableHash]
        public float SectorSize;

        [Serialize,
        PortableHash]
        public float UnexploredRadius;

        /// <summary>
        /// Rendering data such as this material and the breadcrumb fields after it is not in the
        /// portable hash; only SectorSize and UnexploredRadius are.
        /// </summary>
        [Serialize]
        public IMaterial UnexploredMaterial;

        [Serialize]
        public int BreadcrumbPoints;

        [Serialize]
        public float BreadcrumbPointDistance;

        [Serialize]
        public Color BreadcrumbTrailBeginColor;

        [Serialize]
        public Color BreadcrumbTrailEndColor;
    }

    [
        ReflectivePortableHashing(Explicit = true),
        ReflectiveSerialization(Explicit = true)
    ]
    internal class WantedRules
    {
        [Serialize,
        PortableHash]
        public float SearchRadius;

        [Serialize,
        PortableHash]
        public float AggroRadius;

        [Serialize,
        PortableHash]
        public Time SearchingExpireTime;

        [Serialize,
        PortableHash]
        public ID<BuiltinShipTag>[] PoliceShipTags;

        [Serialize,
        PortableHash]
        public Range<float> PoliceSpawnDistance;

        [Serialize,
        PortableHash]
        public HashSet<ID<SimObjectSpawner>> PoliceSpawnAvoidableDoodadTags;

        [Serialize,
        PortableHash]
        public float PoliceSpawnAvoidableDoodadBuffer;

        [Serialize,
        PortableHash]
        public ID<ShipAIRules> PoliceAIType;

        [Serialize,
        PortableHash]
        public Time MultiThreadedPoliceSpawnDelay;

        /// <summary>
        /// The only WantedRules field left out of the portable hash.
        /// </summary>
        [Serialize]
        public ISoundEffect WantedAlertSound;
    }

    [
        ReflectivePortableHashing(Explicit = true),
        ReflectiveSerialization(Explicit = true)
    ]
    internal class DialogueRules
    {
        [Serialize,
        PortableHash]
        public int SurrenderAreaCheckRadius;

        [Serialize,
        PortableHash]
        public Time AISurrenderDuration;

        [Serialize,
        PortableHash]
        public Time PlayerSurrenderDuration;

        [Serialize,
        PortableHash]
        public Time AIHailDuration;

        [Serialize,
        PortableHash]
        public float SurrenderValidCheckBufferMult;

        [Serialize,
        PortableHash]
        public int SurrenderPayoutRoundToMultiple;

        [Serialize,
        PortableHash]
        public Time LastFireTimeToBeConsideredAttacking;
    }

    /// <summary>
    /// Only NameKey is left out of the portable hash; IsVictory is false when omitted.
    /// </summary>
    [
        ReflectivePortableHashing(Explicit = true),
        ReflectiveSerialization(Explicit = true)
    ]
    internal class FameTitleRules
    {
        [Serialize,
        PortableHash]
        public int Fame;

        [Serialize]
        public KeyString NameKey;

        [Serialize,
        PortableHash]
        public int WantedPoliceTier;

        [Serialize(Optional = true),
        PortableHash]
        public bool IsVictory;

        [Serialize,
        PortableHash]
        public int PlayerSurrenderBaseCost;

        [Serialize,
        PortableHash]
        public int PlayerWantedPayoffCost;
    }
}
