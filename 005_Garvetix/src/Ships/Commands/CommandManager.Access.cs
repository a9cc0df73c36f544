using Halfling.Geometry;

namespace Garvetix.Ships.Commands
{
	partial class CommandManager
	{
		/// <summary>
		/// Whether the local player may give this ship orders, whether or not its command parts
		/// can carry them out right now.
		/// </summary>
		public bool CanReceiveCommandsFromLocalPlayer
		{
			get { return Game != null && CanReceiveCommandsFrom(Game.LocalPlayerIndex); }
		}
		
		/// <summary>
		/// Whether the local player may order this ship's crew about (transfers, salvage, trades).
		/// </summary>
		public bool CanExecuteCrewCommandsFromLocalPlayer
		{
			get { return Game != null && CanExecuteCrewCommandsFrom(Game.LocalPlayerIndex); }
		}
		
		/// <summary>
		/// A command ID every peer allocates in the same order, for orders the simulation gives
		/// itself (the AI's).
		/// </summary>
		public CommandID AllocGlobalCommandID(bool assertOnSceneThread = true)
		{
			return Sim.AllocGlobalCommandID();
		}
		
		/// <summary>
		/// A command ID of the local player, for orders that go out as that player's input.
		/// </summary>
		public CommandID AllocLocalCommandID()
		{
			return Sim.AllocLocalCommandID();
		}
		
		/// <summary>
		/// A ship with command parts takes orders from the players that may command it, even while
		/// none of those parts is operational; the orders wait until one is.
		/// </summary>
		public bool CanReceiveCommandsFrom(int playerIndex)
		{
			return HasCommandParts && IsCommandableBy(playerIndex);
		}
		
		/// <summary>
		/// Crew orders need crew: a ship whose crew are all gone can't carry them out, whoever
		/// commands it.
		/// </summary>
		public bool CanExecuteCrewCommandsFrom(int playerIndex)
		{
			return IsCommandableBy(playerIndex) && Ship.Crew.Assigned.Count > 0;
		}
		
		/// <summary>
		/// When parts were added or removed since the last tick, the ship's centre has moved; each
		/// queued command is told by how much (in world space) so it can keep its destinations.
		/// </summary>
		private void HandleShipCenterChanges()
		{
			if (_prevShipLocalCenter == null)
				return;
			
			var localAdjust = Ship.Parts.LocalCenter - _prevShipLocalCenter.Value;
			_prevShipLocalCenter = null;
			if (localAdjust == Vector2.Zero)
				return;
			
			var centerAdjust = Ship.TransformOffsetToWorld(localAdjust);
			foreach (var command in _commands)
				command.OnShipPartsChanged(centerAdjust);
		}
	}
}
