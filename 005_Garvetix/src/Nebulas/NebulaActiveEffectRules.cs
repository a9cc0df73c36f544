#nullable enable
using System.Numerics;
using Garvetix.Data;
using Garvetix.ObjectModel;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.ContactEffects;
using Garvetix.Simulation.Encounters;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Collisions;
using Halfling.Collisions.Broadphases;
using Halfling.Geometry;
using Halfling.Physics;
using Halfling.Physics.Colliders.Shapes;
using Halfling.Physics.ContactEffects;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Serialization.Impl;

namespace Garvetix.Nebulas;
/// <summary>
/// Base for a nebula type's active hazards; the serialized type name picks the derived class, such
/// as DamageCrew or DamageShips.
/// </summary>
[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true), SerialBaseType(Explicit = true, ValueFieldName = "")]
internal abstract class NebulaActiveEffectRules
{
	/// <summary>
	/// Called for one nebula type at a time; effectsState is passed by reference so an effect can
	/// keep its own state between calls.
	/// </summary>
	public abstract void DoEffects(SimRoot sim, SimNebulasManager nebulas, NebulaTypeRules nebulaType, ref object effectsState);
}
