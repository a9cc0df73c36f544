using Garvetix.Crew;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Roles;
using Garvetix.Ships.Resources;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Game.Multiplayer.MPInputs
{

	/// <summary>
	/// Moves a set of crew onto a home ship; if that ship is junk, ownership passes to the crew's
	/// player and the crew's roles come with them.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetCrewHomeShip")]
	class MPSetCrewHomeShipInput : MPInput
	{

		[Serialize]
		public Ship HomeShip { get; private set; }

		[Serialize(ReadContentOnly = true)]
		public List<CrewSoul> Crews { get; } = new List<CrewSoul>();

		/// <summary>
		/// An input with no crew or no target ship does nothing, so it can be dropped.
		/// </summary>
		public override bool IsEmpty => Crews.Count == 0 || HomeShip == null;

		MPSetCrewHomeShipInput() { }

		public MPSetCrewHomeShipInput(IEnumerable<CrewSoul> crew, Ship homeShip)
		{
			if (crew == null) { throw new ArgumentNullException(nameof(crew)); }
			if (homeShip == null) { throw new ArgumentNullException(nameof(homeShip)); }
			Crews.AddRange(crew);
			HomeShip = homeShip;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{

			// Check that the receiving ship exists and can be modified by the player.
			var homeShip = HomeShip;
			if (homeShip == null || !homeShip.ExistsInSim(game.Sim)) { return; }
			// A junk ship can still be boarded when every crew member already assigned to it
			// belongs to this player; an empty junk ship passes this check too.
			if (!homeShip.Commands.CanExecuteCrewCommandsFrom(playerIndex) && !homeShip.IsAlliesWith(playerIndex)) 
			{
				if (!(homeShip.IsJunk && homeShip.Crew.Assigned.All(c => c.PlayerIndex == playerIndex)))
				{
					return;
				}
			}

			// Counts crew coming from ships of a different player than the target, checked against
			// the mode's limit for the target's player before anyone moves. With a limit of 2,
			// three such crew reject the whole input, not just the third.
			int enemyCount = Crews.Count(c => (c?.HomeShip != null) && c.HomeShip.Metadata.PlayerIndex != HomeShip.Metadata.PlayerIndex);
			int maxEnemyCrew = game.Sim.Mode.GetMaxAdditionalPlayerCrew(HomeShip.Metadata.PlayerIndex);
			if (enemyCount > maxEnemyCrew) { return; } // exceeding game rules

			foreach (var crew in Crews)
			{

				// Check that the crew exists and can be modified by the player.
				if (crew?.HomeShip == null) { continue; }
				if (!crew.HomeShip.ExistsInSim(game.Sim)) { continue; }
				if (!crew.HomeShip.Commands.CanExecuteCrewCommandsFrom(playerIndex)) { continue; }

				// Check that the crew is not too far away to board the ship.
				if (crew.HomeShip.DetWorldBoundingCircle.DistanceTo(HomeShip.DetWorldBoundingCircle) > crew.Rules.LoseHomeShipWarningDistance) { continue; }

				// If the home ship to move the crew to is a junk ship, then change
				// its ownership and inherit the crew's roles and resources.
				if (HomeShip.IsJunk)
				{

					// Set per crew member, so when crew of several players board junk together,
					// the last one processed wins ownership.
					HomeShip.Metadata.PlayerIndex = crew.PlayerIndex;

					// Set up all the roles from the crew's previous home ship onto the junk ship.
					using (var rui = RoleUpdateInfo.Alloc(HomeShip))
					{

						if (crew.HomeShip != null)
						{
							// Copies roles from the ship the crew is leaving, which must still be
							// their home ship here; unassigning first would lose it.
							rui.AddRoles(crew.HomeShip.Roles, game.Sim.Rand, true);
						}

						// Drops the junk ship's stored crew source/target links so they do not
						// carry over from the previous owner.
						foreach (var kvp in HomeShip.Metadata.CrewSourceTargets)
						{
							var (sourcePSD, targetPSD) = kvp;
							var source = new PartInfo(sourcePSD, HomeShip.Rules);
							var target = new PartInfo(targetPSD, HomeShip.Rules);
							rui.SourceTargetRemoves.Add(new SourceTargetChange(source, target));
						}

						rui.Apply();
					}

					// Set up all the resource tiles from the crew's previous home ship onto the junk ship.
					using (var rui = ResourcesUpdateInfo.Alloc(HomeShip))
					{

						// Clear the assigned resource type of all resource grid tiles on the junk ship
						// so that next time the junk ship's grids update, their types are determined by the adjacent
						// resource suppliers, and not cached from some previous owner.
						foreach (var grid in FlexResourceGrid.GetAllOnShip(HomeShip))
						{
							// Only tiles that already have a displayed preferred type are reset;
							// the others are left untouched.
							foreach (var tile in grid)
							{
								if (tile.PreferredResourceType.Displayed != null)
								{
									rui.SetTileType(tile, null);
								}
							}
						}

						// Metadata stores these pairs as target then source, the reverse of the
						// crew source/target pairs above.
						foreach (var kvp in HomeShip.Metadata.ResourceSupplierTargets)
						{
							var (targetPSD, sourcePSD) = kvp;
							var target = new PartInfo(targetPSD, HomeShip.Rules);
							var source = new PartInfo(sourcePSD, HomeShip.Rules);
							rui.SupplierTargetRemoves.Add(new SupplierTargetChange(target, source));
						}

						rui.Apply();

					}

				}

				// Move the crew from their home ship to this ship.
				crew.HomeShip?.Crew.UnassignCrew(crew, false, true);
				// Unassigning from the old home ship comes first, so the crew is never listed on
				// two ships at once.
				HomeShip.Crew.AssignCrew(crew);

			}

		}

	}

}
