using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career;
using Garvetix.Modes.Career.Missions;
using Garvetix.Nebulas;
using Garvetix.Ships;
using Garvetix.Generators.Simulation;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Garvetix.Simulation.Stasis;

[SerialBaseType]
[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences]
internal abstract class StasisSpawner : IGenericSerializable
{
	public struct DestAvoidanceState
	{
		public Time NextUpdate;

		public List<Circle>? AvoidCircles;

		public float AvoidExtentNear;

		public float AvoidExtentFar;

		public TriCoord? CachedAtTri;

		public bool Success;

		public Vector2? NextDestination;
	}

	[Serialize]
	public Vector2 Location
	{
		get => p_location;
		set
		{
			// Equal values return early, so setting the same location never moves the node or
			// raises LocationChanged.
			if (value.Equals(ref p_location))
				return;
			Vector2 oldLoc = p_location;
			p_location = value;
			if (Node != null)
				Node.Location = value;
			// Handlers receive the spawner, then the old location, then the new one.
			LocationChanged?.Invoke(this, oldLoc, value);
		}
	}

	[Serialize(Optional = true)]
	public Direction Direction
	{
		get => p_direction;
		set
		{
			// Unlike Location, every set reaches the node, even when the heading is unchanged.
			p_direction = value;
			if (Node != null)
				Node.Rotation = value;
		}
	}

	[Serialize]
	public ObjectID ReservedObjectID { get; set; }

	public virtual int SpawnSortOrder => 0;

	public virtual string? ObjectName => null;

	public virtual int? ObjectTier => null;

	public virtual int ObjectFame => 0;

	public virtual int ObjectMaxFame => 0;

	public virtual int ObjectAllegiance
	{
		get => -1;
		set => throw new NotSupportedException();
	}

	public abstract bool UsePreciseSpawnRange { get; }

	public virtual bool SupportsPreloading => false;

	public virtual bool IsPreloaded => throw new NotSupportedException();

	public virtual bool EnableStasisUpdating => false;

	public virtual SceneNode? Node => null;

	private Vector2 p_location;

	private Direction p_direction;

	public event Action<StasisSpawner, Vector2, Vector2>? LocationChanged;

	protected StasisSpawner(Vector2 loc)
	{
		// Assigning through the property sets the node and raises LocationChanged, though a
		// subclass node is not built yet.
		Location = loc;
	}

	protected StasisSpawner(GenericSerialReader reader)
	{
		// Only members marked Serialize are read, since serialization is explicit; Direction may
		// be absent.
		reader.ReflectiveRead(this);
	}

	public virtual void GetIntegrityHash(IntegrityHash iHash)
	{
		Location.GetIntegrityHash(iHash);
		Direction.GetIntegrityHash(iHash);
		// IsPreloaded throws unless overridden, so it is hashed only when the spawner reports
		// preloading support.
		if (SupportsPreloading)
			IsPreloaded.GetIntegrityHash(iHash);
	}

	public virtual void Preload(SimRoot sim)
	{
		throw new NotSupportedException();
	}

	public virtual void CancelPreload()
	{
		throw new NotSupportedException();
	}

	public abstract void Spawn(SimRoot sim);

	public virtual void StasisUpdate(SimRoot sim, Time interval) { }

	/// <summary>
	/// Moves the spawner toward <paramref name="dest"/> at <paramref name="speed"/> for
	/// <paramref name="interval"/>, going around the avoidable doodads with one of
	/// <paramref name="avoidTags"/> (their circles grown by <paramref name="avoidBuffer"/>): while the
	/// straight way runs into one, it heads for the edge of that circle on the near side of the
	/// way. With <paramref name="isDest"/> it stops at <paramref name="dest"/>, and returns true
	/// once there; otherwise <paramref name="dest"/> only gives the heading.
	/// </summary>
	public bool MoveTowards(Vector2 dest, float speed, SimRoot sim, Time interval, HashSet<ID<SimObjectSpawner>> avoidTags,
		bool isDest, ref DestAvoidanceState avoidState, float avoidBuffer)
	{
		Vector2 loc = Location;
		float step = speed * (float)interval.Seconds;
		float distance = loc.DistanceTo(dest);
		if (isDest && distance <= step)
		{
			Location = dest;
			avoidState.NextDestination = null;
			avoidState.Success = true;
			return true;
		}

		// The avoided circle that the way to dest enters first, when neither end lies in it.
		avoidState.AvoidCircles ??= new List<Circle>();
		avoidState.AvoidCircles.Clear();
		Vector2 dir = (dest - loc).Normalize();
		float nearest = float.PositiveInfinity;
		Circle? blocking = null;
		foreach (var doodad in sim.Doodads.AvoidableDoodads)
		{
			if (!doodad.MatchesTags(avoidTags))
				continue;
			Circle c = doodad.WorldCircle.Inflate(avoidBuffer);
			avoidState.AvoidCircles.Add(c);
			float along = (c.Center - loc).Dot(dir);
			if (along <= 0 || along >= distance || c.Contains(loc) || c.Contains(dest))
				continue;
			if (Math.Abs((c.Center - loc).Cross(dir)) < c.Radius && along < nearest)
			{
				nearest = along;
				blocking = c;
			}
		}

		Vector2 target = dest;
		if (blocking is Circle b)
		{
			// The point of the circle's edge straight out from its centre, on the side of the way
			// the centre is not.
			Vector2 side = new Vector2(-dir.Y, dir.X);
			if ((b.Center - loc).Dot(side) > 0)
				side = -side;
			target = b.Center + side * b.Radius;
		}
		avoidState.NextDestination = blocking.HasValue ? target : null;
		avoidState.Success = false;

		Location = loc + (target - loc).Normalize() * step;
		return false;
	}

	public MissionAssociation GetMissionAssociation(GameRoot? game, out Mission? mission)
	{
		CareerGameModeManager? career = game?.Mode as CareerGameModeManager;
		if (career != null)
			return career.Missions.GetMissionAssociation((MetaShip)this, out mission);

		// Outside career mode, or with no game, there is never a mission link.
		mission = null;
		return MissionAssociation.None;
	}

	void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
	{
		WriteTo(writer);
	}

	public virtual void WriteTo(GenericSerialWriter writer)
	{
		writer.ReflectiveWrite(this);
	}
}
