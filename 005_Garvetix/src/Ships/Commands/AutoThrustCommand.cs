/*
 * A ship command that runs a chosen set of thruster parts at full activation and every other
 * thruster at zero, while reporting the ship's current position and rotation as its destination.
 * Before activations are applied and before the set is saved, it drops parts that no longer belong
 * to the ship. While its effects are active, it listens for the ship splitting and gives the new
 * ship a copy of itself, so thrusters that moved with the split keep firing there.
 */
using System.Collections.Generic;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Commands;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "AutoThrust")]
class AutoThrustCommand : Command
{
	readonly HashSet<Part> _thrusters;
	public IReadOnlyCollection<Part> Thrusters => _thrusters;

	public override bool MustBeOnlyCommand => true;

	public AutoThrustCommand(Ship ship, CommandID id, IEnumerable<Part> thrusters, bool isTentative) : base(ship, id, isTentative)
	{
		_thrusters = new(thrusters);
	}

	[GenericConstructor]
	protected AutoThrustCommand(GenericSerialReader reader) : base(reader)
	{
		_thrusters = new();
		var thrusters = reader.ReadFromPath<List<Part>>("Thrusters");
		// Entries that are null or belong to another ship are skipped when loading.
		foreach (var thruster in thrusters)
			if (thruster is not null && thruster.Ship == Ship)
				_thrusters.Add(thruster);
	}

	public override Vector2 GetNextCommandOrigin(Vector2 prevCommandOrigin) => Ship.WorldCenter;

	public override (Vector2, Direction?) GetDestination()
		=> (Ship.Physics.WorldCenter, null);

	public override Direction? GetCurrentIntendedRotation()
		=> Ship.Physics.Rotation;

	public override void GetWorldDestinations(List<(Vector2, Direction, Time, Color)> dests, Vector2 origin)
		=> dests.Add((Ship.WorldCenter, Ship.Rotation, PlayerTimeGiven, Settings.GetCurrentPlayerColor()));

	public override void SetThrusterActivations()
	{
		CullInvalidThrusters();
		// Thrusters in the set get their part's maximum activation and all others get zero, then
		// every level is committed in one call.
		foreach (var thr in Ship.Thrusters)
		{
			if (_thrusters.Contains(thr.Part))
				thr.UncomittedActivationLevel = thr.Rules.MaxActivation.GetValue(thr.Part);
			else
				thr.UncomittedActivationLevel = 0;
		}
		Ship.Thrusters.CommitActivationLevels();
	}

	protected override void WriteTo(GenericSerialWriter writer)
	{
		base.WriteTo(writer);
		// Culling first keeps parts now on another ship out of the saved list.
		CullInvalidThrusters();
		writer.WriteToPath("Thrusters", _thrusters);
	}

	protected override void EffectsActivated()
	{
		Ship.StructureContiguity.ShipSplit += OnShipSplit;
	}

	protected override void EffectsDeactivated()
	{
		Ship.StructureContiguity.ShipSplit -= OnShipSplit;
	}

	void CullInvalidThrusters()
	{
		_thrusters.RemoveWhere(t => t.Ship != Ship);
	}

	protected override float GetPredictedArrivalTime(Command whoIsAsking) => 0;

	protected override Command CloneSubclass(CommandID newID) => new AutoThrustCommand(Ship, newID, _thrusters, false);

	protected override BaseCommandRules? GetCommandRules() => null;

	void OnShipSplit(Ship oldShip, Ship newShip)
	{
		// The new command copies the whole set and keeps only parts on newShip, then this command
		// keeps only parts still on its own ship.
		var newCmd = new AutoThrustCommand(newShip, Game.AllocGlobalCommandID(true), Thrusters, false);
		newCmd.CullInvalidThrusters();
		newShip.Commands.EnqueueCommand(newCmd, false, true);
		CullInvalidThrusters();
	}
}
