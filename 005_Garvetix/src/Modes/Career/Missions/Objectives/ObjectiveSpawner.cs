/*
 * Turns serialized spawner data into a live objective. A subclass builds the bare objective. Each
 * configured reward spawner is then asked for a reward scaled by the objective's tier range and
 * the mission's faction. Finally the spawner's DisplayLineDisabled setting is copied onto the
 * objective.
 */
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Career.Missions.Rewards;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Missions.Objectives;

[ReflectiveSerialization(Explicit = true), SerialBaseType(Explicit = true, ValueFieldName = ""), ReflectivePortableHashing(Explicit = true)]
[TrackMultipleReferences]
internal abstract class ObjectiveSpawner
{
    [Serialize(Optional = true), PortableHash]
    public RewardSpawner[] Rewards;

    [Serialize(Optional = true), PortableHash]
    public bool DisplayLineDisabled;

    /// <summary>
    /// Subclasses must always assign invalid and may return null when nothing can be spawned.
    /// </summary>
    protected abstract Objective CreateObjectiveImpl(SimRoot sim, Mission mission, Rand rand, SpawnedObjectCollection objects, Vector2 loc, out bool invalid);

    public Objective CreateObjective(SimRoot sim, Mission mission, Rand rand, SpawnedObjectCollection objects, Vector2 loc, out bool invalid)
    {
        Objective objective = CreateObjectiveImpl(sim, mission, rand, objects, loc, out invalid);
        // A null objective skips rewards and the flag and is returned as null, with invalid
        // exactly as the subclass set it.
        if (objective != null)
        {
            if (Rewards != null)
            {
                RewardSpawner[] rewards = Rewards;
                foreach (RewardSpawner rewardSpawner in rewards)
                {
                    Reward reward = rewardSpawner.CreateReward(mission, rand, objects, loc, objective.GetTierRange(sim), mission.Faction);
                    // A reward spawner may return null, and that reward is simply skipped.
                    if (reward != null)
                    {
                        objective.AddReward(reward);
                    }
                }
            }
            objective.DisplayLineDisabled = DisplayLineDisabled;
        }
        return objective;
    }
}
