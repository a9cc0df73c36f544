/*
 * A mission reward that changes reputation with one faction by a base amount. The amount is scaled
 * by the economy difficulty's reputation factor and has no cap. GetRewardText shows the faction
 * icon with the amount wrapped in a bad or good tag by its sign, and GetDisplayLines and
 * GetStringArgs both reuse that text. The nested Spawner takes the faction from its own data
 * first, otherwise from the mission's faction argument, and returns null when neither is set, so
 * callers must accept a null reward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.PortableHashing;
using Halfling.Gui.Components.Text;
using Garvetix.Localization;
using Garvetix.Factions;
using Halfling;
using Halfling.Geometry;
using Garvetix.Generators.Simulation;
using Halfling.Random;
using Garvetix.Data;

namespace Garvetix.Modes.Career.Missions.Rewards
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Reputation")]
    [TrackMultipleReferences]
    [ReflectivePortableHashing(Explicit = true)]
    class ReputationReward : Reward
    {
        [Serialize]
        public int Reputation { get; set; }
        /// <summary>
        /// Marked optional, so data without it leaves the default ID.
        /// </summary>
        [Serialize(Optional = true)]
        public ID<FactionRules> Faction { get; set; }

        public ReputationReward(int reputation, ID<FactionRules> faction)
        {
            this.Reputation = reputation;
            this.Faction = faction;
        }
        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            // Hash order is type constant, Reputation, then Faction.
            base.GetIntegrityHash(iHash);
            Reputation.GetIntegrityHash(iHash);
            this.Faction.GetIntegrityHash(iHash);
        }

        public override void GiveReward(GameRoot game)
        {
            var careerMode = (CareerGameModeManager)game.Mode;
            careerMode.AddFactionReputation(Faction, GetTotalAmount(game));
        }

        public override string GetRewardText(float lerpT, GameRoot game, Dictionary<int, int> implicitFame = null)
        {
            var factionRules = GameApp.Rules.GetFactionRules(this.Faction);
            int totalAmount = GetTotalAmount(game);
            // A negative amount keeps its own minus sign and gets the bad tag; zero or more is
            // shown with "+" and the good tag.
            if (totalAmount < 0)
                return factionRules.TextIconXml + $" <bad>{totalAmount:n0}</bad>";
            else
                return factionRules.TextIconXml + $" <good>+{totalAmount:n0}</good>";
        }
        public override void GetDisplayLines(List<(ITextProvider, ITextProvider)> lines, GameRoot game, Dictionary<int, int> implicitFame = null)
        {
            var factionRules = GameApp.Rules.GetFactionRules(this.Faction);
            var tip = Strings.KeyStringFmt("Hud/ReputationTipFmt", factionRules.NameKey);
            // Implicit fame is not passed on; it has no effect on reputation.
            var text = GetRewardText(1f, game);
            lines.Add((new SimpleTextProvider(text), tip));
        }
        public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
        {
            base.GetStringArgs(args, game);
            // The argument holds the whole formatted text, including the icon, rather than a
            // number.
            args["reputation"] = GetRewardText(1f, game);
        }
        public override int GetRewardSortValue(SortValueType valueType, GameRoot game, int implicitFame = 0)
        {
            if (valueType == SortValueType.Reputation)
                return GetTotalAmount(game);
            return 0;
        }

        /// <summary>
        /// Truncation is toward zero: 15 × 0.5 gives 7, and −15 × 0.5 gives −7.
        /// </summary>
        int GetTotalAmount(GameRoot game)
        {
            var careerMode = (CareerGameModeManager)game.Mode;
            int factoredReputation = (int)(this.Reputation * careerMode.EconDifficulty.ReputationRewardFactor);
            return factoredReputation;
        }

        protected override int GetTypeIntegrityHash()
        {
            return 84153435;
        }

        [ReflectiveSerialization(Explicit = true)]
        [SerialDerivedType(TypeName = "Reputation")]
        [TrackMultipleReferences]
        [ReflectivePortableHashing(Explicit = true)]
        public class Spawner : RewardSpawner
        {
            [Serialize(Optional = true), PortableHash]
            public Range<int> Reputation;
            /// <summary>
            /// When set, this faction takes precedence over the faction passed to CreateReward.
            /// </summary>
            [Serialize(Optional = true), PortableHash]
            public ID<FactionRules>? Faction;

            [Serialize(Optional = true), PortableHash, KeyValuePairNames(Key = "Tier", Value = "Reputation")]
            public Dictionary<int, Range<int>> ReputationPerLowTier;
            [Serialize(Optional = true), PortableHash, KeyValuePairNames(Key = "Tier", Value = "Reputation")]
            public Dictionary<int, Range<int>> ReputationPerHighTier;
            [Serialize(Optional = true), PortableHash] public Range<float> ReputationPerTierMultiplier = 1f;
            [Serialize(Optional = true), PortableHash] public int RoundToMultiple = 1;
            public override Reward CreateReward(Mission mission, Rand rand, SpawnedObjectCollection objects, Vector2 loc, Range<int>? tierRange, ID<FactionRules>? faction)
            {
                ID<FactionRules> rewardFaction;
                // The spawner's own faction wins and the caller's faction is the fallback.
                if ((this.Faction ?? faction) is ID<FactionRules> fac)
                {
                    rewardFaction = fac;
                }
                else
                {
                    // No faction from either source means no reward is created.
                    return null;
                }
                int amount = rand.Int32(this.Reputation);
                if (tierRange.HasValue)
                {
                    var tier = tierRange.Value;
                    int tieredReputation = 0;
                    if (this.ReputationPerLowTier != null && this.ReputationPerLowTier.TryGetValue(tier.Min, out var rep))
                    {
                        tieredReputation += rand.Int32(rep);
                    }
                    if (this.ReputationPerHighTier != null && this.ReputationPerHighTier.TryGetValue(tier.Max, out rep))
                    {
                        tieredReputation += rand.Int32(rep);
                    }
                    // The multiplier is drawn only for a nonzero bonus, which keeps the random
                    // sequence the same as when no tier table matched.
                    if (tieredReputation != 0)
                    {
                        tieredReputation = (int)Mathx.Round(tieredReputation * rand.Single(this.ReputationPerTierMultiplier));
                    }
                    amount += tieredReputation;
                }
                // Example: 37 with RoundToMultiple 5 gives 7.4, which rounds to 7 and becomes 35.
                amount = (int)(Mathx.Round((float)amount / this.RoundToMultiple) * this.RoundToMultiple);
                return new ReputationReward(amount, rewardFaction);
            }
        }
    }
}
