/*
 * Keeps a process-wide table of barriers addressed by ushort IDs, each one a location paired with
 * a normal. AllocBarrier hands out IDs in sequence and SetBarrier overwrites an entry, while each
 * updater instance names the per-particle channels for barrier ID and location.
 */
using System.Runtime.CompilerServices;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	[SerialDerivedType(TypeName = "Barrier")]
	internal class ParticleBarrier : BaseParticleDataUpdater
	{
		/// <summary>
		/// The post-increment in AllocBarrier wraps from 65535 back to 0, after which earlier slots
		/// are handed out again.
		/// </summary>
		private static ushort s_nextBarrierID;

		/// <summary>
		/// One entry for every ushort value, so any ID indexes in range.
		/// </summary>
		private static readonly (Vector2, Vector2)[] s_barriers = new (Vector2, Vector2)[65536];

		[Serialize(Optional = true)]
		[Editable(Name = "Barrier ID (In, Int)")]
		public ParticleDataID BarrierIDIn { get; set; } = ParticleDataID.Allocate("barrier");

		[Serialize(Optional = true)]
		[Editable(Name = "Location (In, Vector2)")]
		public ParticleDataID LocationIn { get; set; } = ParticleDataID.Allocate("location");

		public static ushort AllocBarrier(Vector2 loc = default(Vector2), Vector2 nrml = default(Vector2))
		{
			ushort id = s_nextBarrierID++;
			s_barriers[id] = (loc, nrml);
			return id;
		}

		public static void SetBarrier(ushort id, Vector2 loc, Vector2 nrml)
		{
			s_barriers[id] = (loc, nrml);
		}
	}
}
