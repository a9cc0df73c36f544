/*
 * Defines a mission reward that grants nothing and only adds a localized text line to the reward
 * display, together with the serialized spawner that creates it from a text key. The reward
 * contributes no summary text and reports int.MinValue as its sort value for every sort type.
 */
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Generators.Simulation;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Text;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using static Garvetix.GameApp;

namespace Garvetix.Modes.Career.Missions.Rewards;

[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
[SerialDerivedType(TypeName = "CustomText")]
[TrackMultipleReferences]
class CustomTextReward : Reward
{
    /// <summary>
    /// The key is looked up in the localized strings only when display lines are built.
    /// </summary>
    [property: Serialize]
    public string TextKey { get; private set; }

    public CustomTextReward(string textKey)
        => TextKey = textKey;

    public override void GiveReward(GameRoot game)
    {
        //does not grant anything
    }

    [ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
    [SerialDerivedType(TypeName = "CustomText")]
    [TrackMultipleReferences]
    public class Spawner : RewardSpawner
    {
        [Serialize]
        public string TextKey;

        /// <summary>
        /// The mission, random source, objects, location, tier range and faction are all ignored;
        /// each call makes a new reward carrying the spawner's key.
        /// </summary>
        public override Reward CreateReward(Mission mission, Rand rand, SpawnedObjectCollection objects,
            Vector2 loc, Range<int>? tierRange, ID<FactionRules>? faction)
        {
            return new CustomTextReward(TextKey);
        }
    }

    public override string? GetRewardText(float lerpT, GameRoot game, Dictionary<int, int>? implicitFame = null) => null;
    public override int GetRewardSortValue(SortValueType valueType, GameRoot game, int implicitFame = 0) => int.MinValue;

    /// <summary>
    /// Adds a single line whose second column is empty.
    /// </summary>
    public override void GetDisplayLines(List<(ITextProvider, ITextProvider?)> lines, GameRoot game, Dictionary<int, int>? implicitFame = null)
    {
        lines.Add((Strings.KeyString(TextKey), null));
    }

    protected override int GetTypeIntegrityHash() => 98741654;
}
