/*
 * Base for scene components bound at construction to one non-null SimRoot. Its game and random
 * generator are reached through that sim.
 */
using Garvetix.Game;
using Halfling;
using Halfling.Random;
using Halfling.Scene2D;

namespace Garvetix.Simulation;

abstract class SimComponent : SceneComponent
{
    public SimRoot Sim { get; }
    public GameRoot Game => Sim.Game;
    public FastRand Rand => Sim.Rand;

    protected SimComponent(SimRoot sim)
    {
        if (sim is null)
            throw new ArgumentNullException(nameof(sim));
        Sim = sim;
    }
}
