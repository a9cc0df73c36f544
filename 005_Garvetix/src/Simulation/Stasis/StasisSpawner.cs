using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career;
using Garvetix.Modes.Career.Missions;
using Garvetix.Nebulas;
using Garvetix.Ships;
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
