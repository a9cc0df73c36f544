/*
 * Builds the ship's destroyed doors from rules and a location, and saves or loads them as an array
 * under the "DestroyedDoors" path. Loading adds the saved doors to any doors already held, without
 * clearing first. A saved door with no ID gets the ship's default door rules.
 */
#nullable enable
using System;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Repairs;

internal class DestroyedDoorsManager : CommonBaseDoorsManager<DestroyedDoor, DestroyedPart>
{
	public DestroyedDoorsManager(Ship ship)
		: base(ship.DestroyedParts)
	{
	}

	public void WriteTo(GenericSerialWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException("writer");
		}
		writer.WriteToPath("DestroyedDoors", GetSaveData(), WriteFlags.None);
	}

	public void ReadFrom(GenericSerialReader reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException("reader");
		}
		DoorSaveData[] savedDoors = reader.ReadFromPath<DoorSaveData[]>("DestroyedDoors");
		foreach (DoorSaveData doorSaveData in savedDoors)
		{
			DoorRules rules = (doorSaveData.ID.HasValue ? base.Ship.Rules.DoorsByID[doorSaveData.ID.Value] : base.Ship.Rules.DefaultDoor);
			CreateDestroyedDoor(rules, doorSaveData.Location);
		}
	}

	public DestroyedDoor CreateDestroyedDoor(DoorRules rules, DoorLocation loc)
	{
		DestroyedDoor destroyedDoor = new DestroyedDoor(rules, loc);
		AddDestroyedDoor(destroyedDoor);
		return destroyedDoor;
	}

	public void AddDestroyedDoor(DestroyedDoor door)
	{
		if (door == null)
		{
			throw new ArgumentNullException("door");
		}
		AddDoor(door);
	}

	public void RemoveDestroyedDoor(DestroyedDoor door)
	{
		RemoveDoor(door);
	}

	public void Clear()
	{
		// GetAnyDoor is called again on each pass because every removal changes the collection, so
		// the loop stops once the count reaches zero. An empty manager makes no calls.
		while (base.Count > 0)
		{
			RemoveDestroyedDoor(GetAnyDoor());
		}
	}
}
