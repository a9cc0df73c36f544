using Garvetix.Data;
using Halfling.Serialization;

namespace Garvetix.Ships.Doors
{
	/// <summary>
	/// A door as ships and blueprints save it: its type and where it sits. A missing ID loads as
	/// the ship rules' default door.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	struct DoorSaveData
	{
		[Serialize(Optional = true)]
		public ID<DoorRules>? ID;
		[Serialize]
		public DoorLocation Location;

		public DoorSaveData(ID<DoorRules>? id, DoorLocation location)
		{
			ID = id;
			Location = location;
		}

		public DoorSaveData(CommonBaseDoor door)
			: this(door.Rules.ID, door.Location)
		{
		}
	}
}
