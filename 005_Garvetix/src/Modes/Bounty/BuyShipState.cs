/*
 * Bounty-mode ship placement in which the player pays for the ship. A spot is valid only if the
 * base checks pass, the blueprint is affordable, the circle lies within the player's sight and no
 * significant enemy ship is near. Once a ship is placed, its cost is deducted and it joins the
 * first free control group.
 */
using System;
using Garvetix.Game;
using Garvetix.Modes.Creative.SelectionStates;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Modes.Bounty {
  class BuyShipState : PlaceShipState {
    readonly BountyModeRules _bmRules;

    public BuyShipState(GameRoot game, BountyModeRules bmRules) : base(game, null) {
      _bmRules = bmRules;
    }

    /// <summary>
    /// Shows the first failing reason under the cursor, checking sight before enemy proximity;
    /// otherwise it shows the blueprint cost.
    /// </summary>
    public override void DrawOverlay() {
      base.DrawOverlay();
      Circle c = GetShipCircle(PotentialShipLoc);
      if(!IsInSightRange(c)) {
        DrawTextUnderCursor(Localization.Strings.GetText("BountyMode/NotInSight"));
        return;
      }
      if(IsTooCloseToEnemy(c)) {
        DrawTextUnderCursor(Localization.Strings.GetText("BountyMode/EnemyTooClose"));
        return;
      }
      Int32 cost = ShipPrototype.TotalBlueprintCost;
      DrawCostTextUnderCursor(cost, true);
    }

    protected override Boolean IsShipLocValid(Circle c) {
      return 
        base.IsShipLocValid(c) &&
        ShipPrototype.TotalBlueprintCost <= Game.LocalPlayerState.Money &&
        IsInSightRange(c) &&
        !IsTooCloseToEnemy(c);
    }

    Boolean IsTooCloseToEnemy(Circle c) {
      // The ship circle is widened by the no-build radius; e.g. a radius of 50 and a no-build
      // radius of 200 search a circle of 250 around the same center, counting only significant
      // ships hostile to the local player.
      c = new Circle(c.Center, c.Radius + ((BountyGameModeManager)Game.Mode).DifficultyRules.EnemyCombatNoBuildRadius);
      using(var ships = TempList<Ship>.Alloc()) {
        Sim.Ships.FindIntersectingWith(c, usePhysicsLocation: false, ships, approximate: true, condition: s => s.IsEnemiesWithLocalPlayer && s.IsSignificant);
        return ships.Count > 0;
      }
    }

    Boolean IsInSightRange(Circle c) {
      return Sim.Ships.SightCirclesContains(GetShipPlayerIndex(), c);
    }

    protected override void OnShipPlaced(Ship ship) {
      base.OnShipPlaced(ship);
      Game.LocalPlayerState.Money -= ship.TotalBlueprintCost;
      // Groups 0 through 9 are tried in order, and if all ten are in use the ship gets none.
      for(Int32 i = 0; i < 10; i++) {
        if(!Sim.Ships.HasControlGroup(i, null)) {
          ship.Metadata.ControlGroups.Add(i);
          break;
        }
      }
    }
  }
}
