/*
 * Places crew creatures in creative mode. A press of the use tool sends an MPPlaceCrewDoodadInput
 * with the doodad rules ID, any ship under the cursor, a location and an allegiance. Execute then
 * creates a CrewSoul with either a ShipCrew on that ship or a SpaceCrew in the simulation, and it
 * draws its randomness from the sim's generator.
 */
using System;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.SelectionStates;
using Garvetix.Generators.Simulation;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Special;
using Garvetix.Simulation.Doodads;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Network;
using Halfling.Pooling;

namespace Garvetix.Modes.Creative.SelectionStates;

internal class PlaceCrewDoodadState : BaseSelectionState {
	public CrewDoodadRules Rules {
		get;
	}
	public PlaceCrewDoodadState(GameRoot game, CrewDoodadRules rules)
		: base(game) {
		if(rules == null)
			throw new ArgumentNullException("rules");
		this.Rules = rules;
	}
	public override void Input() {
		if(Inputs.Game.UseTool.WasPressed) {
			var shipUnderPoint = this.Sim.Ships.FindUnderPoint(this.Sim.WorldMouseLoc, usePhysicsLocation: false);
			// The ship is found by its visual rather than physics location. When one is found, the
			// location is converted to ship-local coordinates; otherwise world coordinates are
			// sent.
			this.Game.NetManager.EnqueueInput(new MPPlaceCrewDoodadInput(this.Rules.ID, shipUnderPoint, shipUnderPoint?.TransformPointFromWorld(this.Sim.WorldMouseLoc) ?? this.Sim.WorldMouseLoc, GetPlayerIndex()));
		}
	}
	/// <summary>
	/// Rules.Allegiance overrides the player. Otherwise the local player index is used, with a
	/// negative index mapped to 0.
	/// </summary>
	int GetPlayerIndex() {
		if(Rules.Allegiance.HasValue) {
			return Rules.Allegiance.Value;
		}
		var index = this.Game.LocalPlayerIndex;
		return index >= 0 ? index : 0;
	}
	[ReflectiveSerialization(Explicit = true), SerialDerivedType("PlaceCrewDoodad")]
	public class MPPlaceCrewDoodadInput : MPInput {
		[Serialize]
		public ID<DoodadRules> DoodadID {
			get;
			private set;
		}
		[Serialize]
		public bool SpawnOnShip;
		[Serialize]
		public Ship Ship;
		[Serialize]
		public Vector2 Location {
			get;
			private set;
		}
		[Serialize]
		public int Allegiance {
			get;
			private set;
		}
		public MPPlaceCrewDoodadInput(ID<DoodadRules> doodadID, Ship spawnOnShip, Vector2 loc, int allegiance) {
			this.DoodadID = doodadID;
			// SpawnOnShip records that a ship was targeted, so Execute can tell a ship that is now
			// null apart from a placement in space.
			SpawnOnShip = spawnOnShip != null;
			Ship = spawnOnShip;
			this.Location = loc;
			Allegiance = allegiance;
		}
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false) {
			// Nothing spawns when the targeted ship is gone, since Location is in that ship's
			// coordinates and would be wrong in space.
			if(SpawnOnShip && Ship == null) {
				return;
			}
			// The cast throws InvalidCastException if the ID names rules that are not
			// CrewDoodadRules.
			var rules = (CrewDoodadRules)GameApp.Rules.GetDoodadRules(DoodadID);
			if(SpawnOnShip) {
				if(Ship == null) return;
				var cell = Ship.GetCellFromShipLoc(this.Location);
				// Crew are placed only on a passable cell; otherwise the input does nothing.
				if(!Ship.Paths.IsPassable(cell))
					return;
				var soul = CreateSoul();
				this.Ship.Crew.AssignCrew(soul);
				var form = new ShipCrew(soul, this.Location, game.Sim.Rand.Direction());
				soul.Form = form;
				this.Ship.Crew.AddCrew(form);
			} else {
				var soul = CreateSoul();
				var form = new SpaceCrew(soul, this.Location, game.Sim.Rand.Direction(), default(ObjectID));
				soul.Form = form;
				game.Sim.Crew.AddSpaceCrew(form);
			}
			CrewSoul CreateSoul() {
				// All three values are drawn every time, so the sim's random sequence advances the
				// same way whatever the rules fix. For example, BodyTypeIndex 2 with the other two
				// indices null gives a seed from 2, uid2 and uid3.
				var uid1 = game.Sim.Rand.UInt32();
				var uid2 = game.Sim.Rand.UInt32();
				var uid3 = game.Sim.Rand.UInt32();
				var uid = CrewSoul.CreateAppearanceSeed((uint?)rules.BodyTypeIndex ?? uid1, (uint?)rules.SkinColorIndex ?? uid2, (uint?)rules.HairColorIndex ?? uid3);
				// Role 0, as the crew doodads give their creatures.
				return new CrewSoul(rules.Name, uid, 0, Allegiance);
			}
		}
	}
}
