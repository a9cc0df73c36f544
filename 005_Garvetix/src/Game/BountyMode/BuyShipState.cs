/*
 * Bounty-mode ship placement that costs money. A spot is refused when the blueprint costs more
 * than the player has, or when a significant enemy lies within the no-build radius. A placed
 * ship's cost is deducted and the ship joins the first free control group.
 */
using Garvetix.Game.CreativeMode.SelectionStates;
using Garvetix.Localization;
using Garvetix.Input;
using Garvetix.Ships;
using Halfling.Gui;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Dialogs;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Game.BountyMode {
	class BuyShipState : PlaceShipState {
		readonly BountyModeRules _bmRules;
		public BuyShipState(GameRoot game, BountyModeRules bmRules) : base(game, null) {
			_bmRules = bmRules;
		}

		public override void DrawOverlay() {
			base.DrawOverlay();
			if(!IsTooCloseToEnemy(PotentialShipLoc)) {
				var cost = ShipPrototype.TotalBlueprintCost;
				DrawCostTextUnderCursor(cost, true);
			} else {
				DrawTextUnderCursor(Strings.GetText("BountyMode/EnemyTooClose"));
			}
		}

		protected override bool IsShipLocValid(Vector2D loc) {
			return base.IsShipLocValid(loc)
				&& ShipPrototype.TotalBlueprintCost <= Game.PlayerState.Money
				&& !IsTooCloseToEnemy(loc);
		}

		/// <summary>
		/// True when any significant enemy ship intersects a circle of the no-build radius around
		/// loc.
		/// </summary>
		bool IsTooCloseToEnemy(Vector2D loc) {
			Circle circle = new Circle(loc, _bmRules.EnemyCloseNoBuildRadius);
			using (var intersecting = TempList<Ship>.Alloc()) {
				Sim.Ships.FindIntersectingWith(circle, intersecting, true, s => s.IsEnemiesWithLocalPlayer && s.IsSignificant);
				return intersecting.Count > 0;
			}
		}

		protected override void OnShipPlaced(Ship ship) {
			base.OnShipPlaced(ship);
			Game.PlayerState.Money -= ship.TotalBlueprintCost;
			// Scans groups 0 to 9. If groups 0 and 1 are in use, the ship gets group 2; if all ten
			// are taken, it gets none.
			for (int i = 0; i < 10; i++) {
				if (!Sim.Ships.HasControlGroup(i)) {
					ship.Metadata.ControlGroups.Add(i);
					break;
				}
			}
		}
	}
}
