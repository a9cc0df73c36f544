/*
 * A mission reward that pays scaled money, split evenly among the human players. GetScaledMoney
 * multiplies Money by the economy difficulty factor, by the rules' factor when salvaging is
 * disabled, and by the reputation title factor of the mission's faction when there is one. Text,
 * sort values and string arguments show the full scaled total, while GiveReward and the animation
 * hooks use the per-player share. The owning Mission is not a serialized member: the
 * deserialization constructor takes it from the current serial operation, so a Mission must be
 * supplied there while rewards are read.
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
using Halfling.Serialization.Generic;
using Halfling;
using Halfling.Geometry;
using Garvetix.Generators.Simulation;
using Halfling.Random;
using Garvetix.Data;
using Garvetix.Factions;

namespace Garvetix.Modes.Career.Missions.Rewards
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Money")]
    [TrackMultipleReferences]
    [ReflectivePortableHashing(Explicit = true)]
    class MoneyReward : Reward
    {
        /// <summary>
        /// Kept only to read the mission's faction when scaling.
        /// </summary>
        private readonly Mission _mission;
        [Serialize]
        public int Money { get; set; }

        /// <summary>
        /// A mission is required because GetScaledMoney dereferences it.
        /// </summary>
        public MoneyReward(Mission mission, int money) 
        {
            if (mission == null)
            {
                throw new ArgumentNullException(nameof(mission));
            }
            this._mission = mission;
            this.Money = money;
        }
        /// <summary>
        /// Deserialization path: the mission comes from the current operation before ReflectiveRead
        /// fills Money.
        /// </summary>
        [GenericConstructor]
        protected MoneyReward(GenericSerialReader reader)
        {
            this._mission = SerialState.CurrentOperation.GetCustomObject<Mission>();
            reader.ReflectiveRead(this);
        }

        /// <summary>
        /// Only the type constant and Money are hashed; the mission is not.
        /// </summary>
        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            base.GetIntegrityHash(iHash);
            Money.GetIntegrityHash(iHash);
        }

        public override void GiveReward(GameRoot game)
        {
            // A pooled temporary list, returned by the using declaration.
            using var players = Halfling.Pooling.TempList<PlayerState>.Alloc();
            game.GetHumanPlayerStates(players);
            // Integer division drops the remainder: 1000 split among 3 players pays 333 each.
            var amountPerPlayer = this.GetAmountPerPlayer(game);
            foreach (var pl in players)
            {
                pl.AddMoney(amountPerPlayer);
            }
        }

        public override string GetRewardText(float lerpT, GameRoot game, Dictionary<int, int> implicitFame = null)
        {
            var money = this.GetScaledMoney(game);
            // Zero or negative money yields null, so GetDisplayLines adds no line.
            if (money > 0)
            {
                money = Mathx.Lerp(0, money, (double)lerpT);
                return WidgetRules.Instance.MoneyTextColor.FormatWithXml($"<img name='money' colored='true'/> +{money:n0}");
            }
            return null;
        }
        public override void GetDisplayLines(List<(ITextProvider, ITextProvider)> lines, GameRoot game, Dictionary<int, int> implicitFame = null)
        {
            var text = GetRewardText(1f, game, implicitFame);
            if (text != null)
                lines.Add((new SimpleTextProvider(text), Strings.KeyString("Hud/MoneyTip")));
        }
        public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
        {
            base.GetStringArgs(args, game);
            // The argument holds the full scaled total, not the per-player share.
            args["money"] = this.GetScaledMoney(game).ToXmlCostString();
        }
        public override int GetRewardSortValue(SortValueType valueType, GameRoot game, int implicitFame = 0)
        {
            if (valueType == SortValueType.Money)
                return this.GetScaledMoney(game);
            return 0;
        }

        public override void OnRewardPreAnimation(GameRoot game, out object animInfo)
        {
            // Uses the per-player share, the same amount GiveReward adds to each player.
            var amount = GetAmountPerPlayer(game);
            animInfo = amount;
            game.Gui.PlayerMoneyLabel.DisplayDelta -= amount;
        }
        public override void OnRewardAnimation(GameRoot game, object animInfo)
        {
            var amount = (int)animInfo;
            game.Gui.PlayerMoneyLabel.DisplayDelta += amount;
        }

        /// <summary>
        /// Example: Money 500, difficulty factor 1.2, salvaging factor 1.5 gives 1.8, and a title
        /// factor 0.5 gives 0.9, so the result is 450 after truncation.
        /// </summary>
        int GetScaledMoney(GameRoot game)
        {
            var careerMode = (CareerGameModeManager)game.Mode;
            var factor = careerMode.EconDifficulty.MoneyRewardFactor;
            if (careerMode.IsSalvagingDisabled)
            {
                factor *= careerMode.Rules.SalvagingDisabledMoneyRewardFactor;
            }
            if(this._mission.Faction is ID<FactionRules> faction)
            {
                factor *= careerMode.GetCurrentReputationTitle(faction).MissionMoneyRewardFactor;
            }
            return (int)(this.Money * factor);
        }
        int GetAmountPerPlayer(GameRoot game)
        {
            // LogicalHumanPlayerCount must be nonzero or integer division throws.
            return this.GetScaledMoney(game) / game.LogicalHumanPlayerCount;
        }

        protected override int GetTypeIntegrityHash()
        {
            return 2340957;
        }

        [ReflectiveSerialization(Explicit = true)]
        [SerialDerivedType(TypeName = "Money")]
        [TrackMultipleReferences]
        [ReflectivePortableHashing(Explicit = true)]
        public class Spawner : RewardSpawner
        {
            [Serialize(Optional = true), PortableHash] public Range<int> Money;

            [Serialize(Optional = true), PortableHash, KeyValuePairNames(Key = "Tier", Value = "Money")]
            public Dictionary<int, Range<int>> MoneyPerLowTier;
            [Serialize(Optional = true), PortableHash, KeyValuePairNames(Key = "Tier", Value = "Money")]
            public Dictionary<int, Range<int>> MoneyPerHighTier;
            [Serialize(Optional = true), PortableHash] public Range<float> MoneyPerTierMultiplier = 1f;
            [Serialize(Optional = true), PortableHash] public int RoundToMultiple = 1;

            /// <summary>
            /// Same steps as the fame spawner but without a cap; the multiplier is drawn only when
            /// the tier bonus is nonzero, and the total is then rounded to RoundToMultiple.
            /// </summary>
            public override Reward CreateReward(Mission mission, Rand rand, SpawnedObjectCollection objects, Vector2 loc, Range<int>? tierRange, ID<FactionRules>? faction)
            {
                var money = rand.Int32(this.Money);
                if (tierRange.HasValue)
                {
                    var tier = tierRange.Value;
                    int tieredMoney = 0;
                    if (this.MoneyPerLowTier != null && this.MoneyPerLowTier.TryGetValue(tier.Min, out var m))
                    {
                        tieredMoney += rand.Int32(m);
                    }
                    if (this.MoneyPerHighTier != null && this.MoneyPerHighTier.TryGetValue(tier.Max, out m))
                    {
                        tieredMoney += rand.Int32(m);
                    }
                    if (tieredMoney != 0)
                    {
                        tieredMoney = (int)Mathx.Round(tieredMoney * rand.Single(this.MoneyPerTierMultiplier));
                    }
                    money += tieredMoney;
                }
                // Example: 487 with RoundToMultiple 25 gives 19.48, which rounds to 19 and becomes
                // 475.
                money = (int)(Mathx.Round((float)money / this.RoundToMultiple) * this.RoundToMultiple);
                return new MoneyReward(mission, money);
            }
        }
    }
}
