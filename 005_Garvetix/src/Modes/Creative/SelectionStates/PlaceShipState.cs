namespace Garvetix.Modes.Creative.SelectionStates
{
	using Garvetix.Game;
	using Garvetix.Game.SelectionStates;
	using Garvetix.Ships;
	using Garvetix.Simulation;
	using Garvetix.Game.Multiplayer;
    using Garvetix.Localization;
	
	using Halfling;
	using Halfling.Geometry;
	using Halfling.Graphics;
	using Halfling.Serialization;
	using Halfling.Serialization.Generic;
	using Halfling.Gui.Dialogs;
	using Halfling.Pooling;
	using Halfling.Input;
	using Halfling.Network;
    using System;
    using System.Collections.Generic;
    using Garvetix.Input;
	
	
	/// <summary>
	/// Shows a ship prototype under the mouse; press picks the spot, dragging aims the ship,
	/// release spawns it if nothing overlaps.
	/// </summary>
	class PlaceShipState : BaseSelectionState
	{
		/// <summary>
		/// The mouse location, in world coordinates.
		/// </summary>
		private Vector2 _worldMouseLoc;
		
		/// <summary>
		/// True once the mouse button has been pressed down while this state is active.
		/// </summary>
		private bool _pressedWhileValid;
		
		public event EventHandler<EventArgs> Executed;
		
		public Direction Rotation { get; set; }
		
		public Ship ShipPrototype { get; private set; }
		
		public Vector2 PotentialShipLoc { get; private set; }

		/// <summary>
		/// The allegiance placed ships get; null for the placing player's.
		/// </summary>
		public int? Allegiance { get; set; }
		
		public PlaceShipState(GameRoot game, Ship shipPrototype) : 
				base(game)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));
			this.SetShipPrototype(shipPrototype, false);
		}
		
		/// <summary>
		/// When the prototype changes, the rotation is reset so the ship's flight direction points
		/// up the screen (minus a quarter turn).
		/// </summary>
		public void SetShipPrototype(Ship ship, bool disposeOld)
		{
			if ((this.ShipPrototype != ship))
			{
				if (disposeOld)
				{
                    this.ShipPrototype?.Dispose();
				}
				this.ShipPrototype = ship;
				this.ShipPrototype?.UpdateBlueprintValidity();
				if ((ship != null))
				{
					this.Rotation = new Direction(((-1.5707964f) - ((float)(ship.FlightDirection))));
				}
				else
				{
					this.Rotation = Direction.Zero;
				}
			}
		}
		
		public override void Input()
		{
            _worldMouseLoc = Sim.Viewport.TransformScreenPointToWorld((Vector2)App.Mouse.Location);
			if ((this.ShipPrototype == null))
			{
				return;
			}
			
			// Placement only acts on presses made while this state is active, so a click that
			// opened the state does not spawn a ship.
			if (Inputs.Game.UseTool.WasPressed)
			{
				this._pressedWhileValid = true;
			}
			
			// A state that sets the rotation itself (such as toward an FTL gate's destination)
			// overrides the dragged one.
			if (GetShipRotation() is { } shipRotation)
			{
				this.Rotation = shipRotation;
			}
			else if ((Inputs.Game.UseTool && this._pressedWhileValid))
			{
				Vector2 potentialLoc = PotentialShipLoc;
				// Drags under one world unit (squared distance above 1) leave the rotation alone,
				// avoiding jitter near the pivot.
				if ((this._worldMouseLoc.DistanceSquaredTo(ref potentialLoc) > 1f))
				{
					this.Rotation = new Direction(((float)(potentialLoc.DirectionTo(ref _worldMouseLoc)) - (float)ShipPrototype.FlightDirection));
				}
			}
			
			else if ((Inputs.Game.UseTool.WasReleased && this._pressedWhileValid))
			{
				if (IsShipLocValid(GetShipCircle(PotentialShipLoc)))
				{
					SpawnShip();
				}
			}
			
			else
			{
				// The spot follows the mouse only while the button is up; it freezes during a drag
				// so rotation has a fixed pivot.
				this.PotentialShipLoc = _worldMouseLoc;
			}
		}
		
		public override void OnDeselected()
		{
			this._pressedWhileValid = false;
		}
		
		async void SpawnShip()
		{
			if (!ShipPrototype.AreBlueprintsValid)
			{
				// Illegal designs need confirmation unless the suppress input is held.
				if (!Inputs.General.SuppressConfirmation && (await TwoButtonDialog.Show(Strings.GetText("CreativeMode/IllegalShipWarning")) != TwoButtonDialog.DialogResponse.Button1))
                    return;
			}

			// The ship is spawned through the net input queue so every peer places it the same
			// way.
			MPPlaceShipInput input = new MPPlaceShipInput(ShipPrototype, PotentialShipLoc, Rotation, GetShipPlayerIndex(), 
				!(bool)Inputs.CreativeMode.SpawnNotReady, (bool)Inputs.Game.AppendSelection);
			CreateSpecialComponents(input.SpecialComponents);
			this.Game.NetManager.EnqueueInput(input);
			OnShipPlaced();
			if ((this.Executed != null))
			{
				this.Executed(this, EventArgs.Empty);
			}
		}
		
		protected virtual int GetShipPlayerIndex()
		{
			if (Allegiance is { } allegiance)
				return allegiance;
			// A negative local index, such as with no local player, falls back to player 0.
			int result = this.Game.LocalPlayerIndex;
			if ((result < 0))
			{
				return 0;
			}
			return result;
		}
		
		/// <summary>
		/// The rotation the ship is placed with, or null to let the player drag it.
		/// </summary>
		protected virtual Direction? GetShipRotation() => null;

		/// <summary>
		/// Adds the special components (gate, landmark ...) the placed ship gets; none by default.
		/// </summary>
		protected virtual void CreateSpecialComponents(List<Garvetix.Ships.Special.SpecialShipComponent> specialComponents)
		{
		}

		/// <summary>
		/// The prototype's bounding circle at <paramref name="loc"/>.
		/// </summary>
		protected Circle GetShipCircle(Vector2 loc) => GetShipCircle(ShipPrototype, loc);

		/// <summary>
		/// Whether the ship may be placed covering <paramref name="c"/>; by default where it
		/// touches no other ship.
		/// </summary>
		protected virtual bool IsShipLocValid(Circle c) => IsShipLocValid(Sim, c);

		/// <summary>
		/// Called on the placing player's machine once the placed ship is in the simulation.
		/// </summary>
		protected virtual void OnShipPlaced(Ship ship)
		{
		}

		protected static Circle GetShipCircle(Ship shipPrototype, Vector2 loc)
		{
			Circle c = new Circle(ref loc, shipPrototype.BlueprintParts.BoundingRadius);
			return c;
		}
		
		/// <summary>
		/// A spot is valid only if the ship's bounding circle touches no existing ship.
		/// </summary>
		protected static bool IsShipLocValid(SimRoot sim, Circle c)
		{
			using (TempList<Ship> ships = TempList<Ship>.Alloc())
			{
				sim.Ships.FindIntersectingWith(c, true, ships, false, null);
				return (ships.Count == 0);
			}
		}
		
		protected virtual void OnShipPlaced()
		{
			if (!Inputs.Game.AppendSelection) this.Game.Gui.StateSelectionManager.ClearSelected();
		}
		
		/// <summary>
		/// Network input carrying a whole ship plus its placement; the append flag travels with it
		/// for the placing player.
		/// </summary>
		[ReflectiveSerialization(Explicit=true)]
		[SerialDerivedTypeAttribute(TypeName="PlaceShip")]
		public class MPPlaceShipInput : MPInput
		{
			[Serialize(OverrideSerializer=typeof(WholeShipSerializer), OverrideDeserializer=typeof(WholeShipSerializer))]
			public Ship ShipPrototype { get; private set; }
			
			[Serialize]
			public Vector2 Center { get; private set; }
			
			[Serialize]
			public Direction Rotation { get; private set; }
			
			[Serialize]
			public int ShipPlayerIndex { get; private set; }

			[Serialize]
			public bool InitToMax { get; private set; }

			[Serialize]
			private readonly bool _localAppend;

			/// <summary>
			/// The special components the placed ship gets.
			/// </summary>
			[Serialize(Optional = true)]
			public List<Garvetix.Ships.Special.SpecialShipComponent> SpecialComponents { get; private set; } = new List<Garvetix.Ships.Special.SpecialShipComponent>();

			private MPPlaceShipInput() { }

			public MPPlaceShipInput(Ship shipPrototype, Vector2 center, Direction rotation, int shipPlayerIndex, bool initToMax, bool localAppend)
			{
				this.ShipPrototype = shipPrototype;
				this.Center = center;
				this.Rotation = rotation;
				this.ShipPlayerIndex = shipPlayerIndex;
				this.InitToMax = initToMax;
				_localAppend = localAppend;
			}

			/// <summary>
			/// Every peer builds the ship from the prototype's blueprints at the chosen spot, for the
			/// chosen player, ready for action unless told otherwise. On the placing player's machine
			/// the new ship is selected (added to the selection with append) and the placing state is
			/// told.
			/// </summary>
			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				Ship ship = Ship.CloneFromBlueprints(ShipPrototype, ShipPlayerIndex, true, false, InitToMax);
				ship.Rotation = Rotation;
				ship.WorldCenter = Center;
				foreach (var component in SpecialComponents)
					ship.AddSpecialComponent(component);
				game.Sim.Ships.Add(ship, true);

				if (playerID == game.NetManager.LocalPlayerID)
				{
					if (!_localAppend)
						game.Sim.PlayerInput.ClearSelectedShips();
					game.Sim.PlayerInput.SelectShips(new[] { ship }, forceDeselect: false);
					if (game.Gui.GetSelectionState() is PlaceShipState state)
						state.OnShipPlaced(ship);
				}
			}
		}
	}
}
