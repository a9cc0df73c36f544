/*
 * Empty abstract base for per-spawn doodad settings, which subclasses supply through
 * DoodadRules.ReadParameters and the spawn methods. Only explicitly marked members are serialized
 * or hashed.
 */
using Garvetix.Game;
using Garvetix.Generators.Simulation;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.Doodads;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
[SerialBaseType(Explicit = true, ValueFieldName = "")]
abstract class DoodadParameters
{ 
    protected DoodadParameters() { }
}
