/*
 * A mission reward that raises the career mode's PlayerFame by a base amount. The amount is scaled
 * by the economy difficulty's fame factor and capped so the player's total cannot pass MaxFame.
 * GetTotalAmount recomputes the amount from the current PlayerFame on every call, so the text,
 * sort value, string arguments and granted amount all reflect the state at that moment. The two
 * animation hooks move the fame label's display delta down and then back up by the same amount,
 * which they pass through animInfo. The nested Spawner builds an instance from data-defined
 * ranges, per-tier tables, a multiplier and a rounding step.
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
using Garvetix.Gui;
using Halfling;
using Garvetix.Generators.Simulation;
using Garvetix.Data;
using Garvetix.Factions;
using Halfling.Geometry;
using Halfling.Random;

namespace Garvetix.Modes.Career.Missions.Rewards
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Fame")]
    [TrackMultipleReferences]
    [ReflectivePortableHashing(Explicit = true)]
    class FameReward : Reward
    {
        /// <summary>
        /// Base fame before the difficulty factor; it can be negative.
        /// </summary>
        [Serialize]
        public int Fame { get; set; }
        /// <summary>
        /// Cap on the player's total fame, not on this reward's size; the default Int32.MaxValue
        /// means no cap, and the value stays at that default when absent from serialized data.
        /// </summary>
        [Serialize(Optional = true)]
        public int MaxFame { get; set; } = Int32.MaxValue;

        public FameReward(int fame, int maxFame = Int32.MaxValue)
        {
            Fame = fame;
            MaxFame = maxFame;
        }
        protected FameReward() { }
        /// <summary>
        /// Hashes the type constant first, then Fame, then MaxFame; reordering or adding fields
        /// changes every resulting hash.
        /// </summary>
        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            base.GetIntegrityHash(iHash);
            Fame.GetIntegrityHash(iHash);
            this.MaxFame.GetIntegrityHash(iHash);
        }

        public override void GiveReward(GameRoot game)
        {
            // The cast requires a career game mode; any other mode throws InvalidCastException.
            var careerMode = (CareerGameModeManager)game.Mode;
            // GetTotalAmount reads PlayerFame before this addition, so the cap uses the total from
            // before the reward.
            careerMode.PlayerFame += GetTotalAmount(game);
        }

        public override string GetRewardText(float lerpT, GameRoot game, Dictionary<int, int> implicitFame = null)
        {
            // The implicitFame dictionary is looked up by this reward's MaxFame to add extra fame
            // to the preview; with no dictionary the extra is 0.
            var fame = GetTotalAmount(game, implicitFame?.GetCount(MaxFame) ?? 0);
            // Animates the shown number from 0 up; fame 200 at lerpT 0.25 shows 50.
            var lerpedFame = Mathx.Lerp(0, fame, (double)lerpT);
            if (fame > 0)
            {
                return WidgetRules.Instance.FameTextColor.FormatWithXml($"<img name='fame' colored='true'/> +{lerpedFame:n0}");
            }
            else
            {
                // A zero amount, for example when the cap is already reached, is drawn gray
                // instead of in the fame color.
                return $"<gray><img name='fame' colored='true'/> +{lerpedFame:n0}</gray>";
            }
        }
        public override void GetDisplayLines(List<(ITextProvider, ITextProvider)> lines, GameRoot game, Dictionary<int, int> implicitFame = null)
        {
            var text = GetRewardText(1f, game, implicitFame);
            if (text != null)
            {
                var tip = Strings.KeyString("Hud/FameTip");
                // Only a capped reward uses the limit format, which shows the text together with
                // the cap value.
                if (this.MaxFame < int.MaxValue)
                {
                    lines.Add((Strings.KeyStringFmt("Rewards/FameWithLimitFmt", text, this.MaxFame), tip));
                }
                else
                {
                    lines.Add((new SimpleTextProvider(text), tip));
                }
            }
        }
        public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
        {
            base.GetStringArgs(args, game);
            // Uses the amount without implicit fame.
            args["fame"] = GetTotalAmount(game).ToXmlFameString();
        }
        public override int GetRewardSortValue(SortValueType valueType, GameRoot game, int implicitFame = 0)
        {
            if (valueType == SortValueType.Fame)
                return GetTotalAmount(game, implicitFame);
            return 0;
        }


        public override void OnRewardPreAnimation(GameRoot game, out object animInfo)
        {
            var amount = this.GetTotalAmount(game);
            animInfo = amount;
            var careerMode = (CareerGameModeManager)game.Mode;
            // Lowers the label's display delta by the amount so the label shows that much less
            // until OnRewardAnimation adds the same stored amount back.
            careerMode.PlayerFameLabel.DisplayDelta -= amount;
        }
        public override void OnRewardAnimation(GameRoot game, object animInfo)
        {
            var amount = (int)animInfo;
            var careerMode = (CareerGameModeManager)game.Mode;
            careerMode.PlayerFameLabel.DisplayDelta += amount;
        }

        /// <summary>
        /// Example: Fame 100 with factor 1.5 gives 150, plus implicit 20 gives 170; with MaxFame
        /// 1000 and PlayerFame 900 the room is 100, so 100 is returned; with PlayerFame 1200 the
        /// room is clamped to 0 and 0 is returned.
        /// </summary>
        int GetTotalAmount(GameRoot game, int implicitFame = 0)
        {
            var careerMode = (CareerGameModeManager)game.Mode;
            var playerFame = careerMode.PlayerFame;

            // The cast truncates toward zero: 101 × 0.5 = 50.5 becomes 50.
            int factoredFame = (int)(this.Fame * careerMode.EconDifficulty.FameRewardFactor);
            return Mathx.Min(factoredFame + implicitFame, Mathx.Max(this.MaxFame - playerFame, 0));
        }

        protected override int GetTypeIntegrityHash()
        {
            return 368415;
        }

        /// <summary>
        /// Data template for fame rewards, registered under the same serial name as the reward.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        [SerialDerivedType(TypeName = "Fame")]
        [TrackMultipleReferences]
        [ReflectivePortableHashing(Explicit = true)]
        public class Spawner : RewardSpawner
        {
            [Serialize(Optional = true), PortableHash] public Range<int> Fame;
            /// <summary>
            /// Defaults to Int32.MaxValue, which leaves created rewards uncapped.
            /// </summary>
            [Serialize(Optional = true), PortableHash] public Range<int> MaxFame = Int32.MaxValue;

            /// <summary>
            /// Bonus ranges keyed by the low end of the mission's tier range; FamePerHighTier is
            /// keyed by the high end, and both bonuses can apply together.
            /// </summary>
            [Serialize(Optional = true), PortableHash, KeyValuePairNames(Key = "Tier", Value = "Fame")]
            public Dictionary<int, Range<int>> FamePerLowTier;
            [Serialize(Optional = true), PortableHash, KeyValuePairNames(Key = "Tier", Value = "Fame")]
            public Dictionary<int, Range<int>> FamePerHighTier;
            /// <summary>
            /// Cap ranges keyed the same way; when both tables match, the smaller value wins.
            /// </summary>
            [Serialize(Optional = true), PortableHash, KeyValuePairNames(Key = "Tier", Value = "MaxFame")]
            public Dictionary<int, Range<int>> MaxFamePerLowTier;
            [Serialize(Optional = true), PortableHash, KeyValuePairNames(Key = "Tier", Value = "MaxFame")]
            public Dictionary<int, Range<int>> MaxFamePerHighTier;
            /// <summary>
            /// Scales only the tier bonus, not the base Fame.
            /// </summary>
            [Serialize(Optional = true), PortableHash] public Range<float> FamePerTierMultiplier = 1f;
            [Serialize(Optional = true), PortableHash] public int RoundToMultiple = 1;

            /// <summary>
            /// Random draws happen in a fixed order (base, cap, low bonus, high bonus, multiplier,
            /// low cap, high cap), so reordering them changes what a given seed produces.
            /// </summary>
            public override Reward CreateReward(Mission mission, Rand rand, SpawnedObjectCollection objects, Vector2 loc, Range<int>? tierRange, ID<FactionRules>? faction)
            {
                var fame = rand.Int32(this.Fame);
                var maxFame = rand.Int32(this.MaxFame);
                if (tierRange.HasValue)
                {
                    var tier = tierRange.Value;
                    int tieredFame = 0;
                    if (this.FamePerLowTier != null && this.FamePerLowTier.TryGetValue(tier.Min, out var f))
                    {
                        tieredFame += rand.Int32(f);
                    }
                    if (this.FamePerHighTier != null && this.FamePerHighTier.TryGetValue(tier.Max, out f))
                    {
                        tieredFame += rand.Int32(f);
                    }
                    // With no tier bonus the multiplier is not drawn at all. Example: a low-tier
                    // bonus of 40 plus a high-tier bonus of 60 gives 100, and a multiplier of 1.2
                    // makes it 120.
                    if (tieredFame != 0)
                    {
                        tieredFame = (int)Mathx.Round(tieredFame * rand.Single(this.FamePerTierMultiplier));
                    }
                    fame += tieredFame;
                    if(this.MaxFamePerLowTier != null && this.MaxFamePerLowTier.TryGetValue(tier.Min, out var mf))
                    {
                        maxFame = Mathx.Min(rand.Int32(mf), maxFame);
                    }
                    if (this.MaxFamePerHighTier != null && this.MaxFamePerHighTier.TryGetValue(tier.Max, out mf))
                    {
                        maxFame = Mathx.Min(rand.Int32(mf), maxFame);
                    }
                }
                // Rounds base plus bonus to the nearest multiple: 123 with RoundToMultiple 10
                // gives 12.3, which rounds to 12 and becomes 120.
                fame = (int)(Mathx.Round((float)fame / this.RoundToMultiple) * this.RoundToMultiple);
                return new FameReward(fame, maxFame);
            }
        }
    }
}
