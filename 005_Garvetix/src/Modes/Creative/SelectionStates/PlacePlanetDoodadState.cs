/*
 * Places planet doodads in creative mode. Releasing the use tool sends an MPPlacePlanetDoodadInput
 * built from the rules' default scale and distance, a random seed and a location. Execute adds the
 * PlanetDoodad to the simulation. For the player who placed it without appending, it also switches
 * to the object selection state with the new planet selected.
 */
using System;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.SelectionStates;
using Garvetix.Generators.Simulation;
using Garvetix.Input;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Network;
using Halfling.Random;

namespace Garvetix.Modes.Creative.SelectionStates;

internal class PlacePlanetDoodadState : BaseSelectionState {
	static readonly CircleRenderer s_circleRenderer = new CircleRenderer();
	public PlanetDoodadRules Rules {
		get;
		
	}
	public PlacePlanetDoodadState(GameRoot game, PlanetDoodadRules rules)
		: base(game) {
		if(rules == null)
			throw new ArgumentNullException("rules");
		this.Rules = rules;
	}
	public override void Input() {
		// Placement happens on release of the tool, not on press. Holding ZeroPlanetCoordinates
		// puts the origin at zero; otherwise the origin is derived from the cursor through the
		// camera at the rules' default distance.
		if(Inputs.Game.UseTool.WasReleased) {
			var loc = Inputs.CreativeMode.ZeroPlanetCoordinates ? Vector2.Zero : PlanetDoodad.GetOriginLocationFromVisual(Sim.Camera.Camera, this.Sim.WorldMouseLoc, this.Rules.DefaultDistance);
			this.Game.NetManager.EnqueueInput(new MPPlacePlanetDoodadInput(Rules.ID, App.Rand.UInt32(), loc, Rules.DefaultScale, Rules.DefaultDistance, !Inputs.Game.AppendSelection));
			// Without AppendSelection, the selection is cleared locally right away, and the input
			// asks for the new planet to be selected.
			if(!Inputs.Game.AppendSelection) this.Game.Gui.StateSelectionManager.ClearSelected();
		}
	}
	[ReflectiveSerialization(Explicit = true), SerialDerivedType("PlacePlanetDoodad")]
	public class MPPlacePlanetDoodadInput : MPInput {
		/// <summary>
		/// This field has no Serialize attribute, so it is not part of the serialized data, and
		/// Execute also requires the issuing player to be the local one before selecting.
		/// </summary>
		readonly bool _localSelect;
		[Serialize]
		public ID<DoodadRules> DoodadID {
			get;
			private set;
		}
		[Serialize]
		public uint Seed {
			get;
			private set;
		}
		[Serialize]
		public Vector2 Location {
			get;
			private set;
		}
		[Serialize]
		public float Scale {
			get;
			private set;
		}
		[Serialize]
		public float Distance {
			get;
			private set;
		}
		public MPPlacePlanetDoodadInput(ID<DoodadRules> doodadID, uint seed, Vector2 loc, float scale, float distance, bool localSelect) {
			this.DoodadID = doodadID;
			this.Seed = seed;
			this.Location = loc;
			this.Scale = scale;
			this.Distance = distance;
			_localSelect = localSelect;
		}
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false) {
			var rules = (PlanetDoodadRules)GameApp.Rules.GetDoodadRules(DoodadID);
			var doodad = new PlanetDoodad(rules, Seed, Location, Scale, Distance, false, false, 1f, default(ObjectID), null);
			game.Sim.Doodads.Add(doodad);
			if(_localSelect && playerID == game.NetManager.LocalPlayerID) {
				// The cast assumes creative mode and throws InvalidCastException otherwise. The
				// selection state is activated before the new doodad is selected in it.
				var mode = (CreativeGameModeManager)game.Mode;
				game.Gui.ActivateSelectionState(mode.SelectObjectsState);
				mode.SelectObjectsState.SelectObject(doodad);
			}
		}
	}
}
