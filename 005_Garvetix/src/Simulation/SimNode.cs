/*
 * Scene node exposing its root as a SimRoot and that sim's game, both null otherwise.
 */
using Garvetix.Game;
using Halfling.Scene2D;

namespace Garvetix.Simulation;

class SimNode : SceneNode
{
    public SimRoot? Sim => Root as SimRoot;

    public GameRoot? Game => Sim?.Game;

    public SimNode(string name = "unnamed node") : base(name)
    {
    }
}
