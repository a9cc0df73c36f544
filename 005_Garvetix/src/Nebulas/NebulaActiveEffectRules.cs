/*
 * Abstract base for the effects a nebula type applies. Each serialized subtype, picked by its
 * SerialDerivedType name, overrides DoEffects and gets the simulation, the nebula manager, the
 * nebula type and a state object passed by reference.
 */
#nullable enable
using System.Numerics;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Nebulas;
[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true), SerialBaseType(Explicit = true, ValueFieldName = "")]
internal abstract class NebulaActiveEffectRules
{
	public abstract void DoEffects(SimRoot sim, SimNebulasManager nebulas, NebulaTypeRules nebulaType, ref object effectsState);
}
