/*
 * Turns the ship toward the route from the current map node to the destination node before an FTL
 * jump. The order is valid only while the game has a destination node, and it must be the ship's
 * only command. Its destination is the ship's own center, headed toward the confirmed destination,
 * and the displayed marker uses the displayed destination.
 */
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Commands
{
  [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "FtlJump")]
  internal class FtlJumpCommand : Command
  {
    public FtlJumpCommandRules Rules
    {
      get { return GameApp.Rules.Commands.FtlJump; }
    }


    public override bool MustBeOnlyCommand
    {
      get { return true; }
    }


    public FtlJumpCommand(Ship ship, CommandID id)
      : base(ship, id, false)
    { }


    [GenericConstructor]
    public FtlJumpCommand(GenericSerialReader reader)
      : base(reader)
    { }


    public override bool IsValid()
    {
      // Validity depends only on a destination being set, not on anything about the ship.
      return Game.DestinationMapNode != null;
    }


    public override Vector2 GetNextCommandOrigin(Vector2 prevCommandOrigin)
    {
      return Ship.Location;
    }


    public override (Vector2, Direction?) GetDestination()
    {
      Vector2 pos = Ship.Physics.WorldCenter;
      // There is no heading while no destination has been confirmed.
      Direction? rot = Game.DestinationMapNode.Confirmed == null
                     ? null
                     : Game.CurrentMapNode.Location
                       .DirectionTo(Game.DestinationMapNode.Confirmed.Location);
      return (pos, rot);
    }


    public override void
      GetWorldDestinations(List<(Vector2, Direction, Time, Color)> dests, Vector2 origin)
    {
      // The marker reads the displayed destination, so it can show a choice that is not yet
      // confirmed.
      dests.Add((Ship.Location,
                 Game.CurrentMapNode.Location
                     .DirectionTo(Game.DestinationMapNode.Displayed!.Location),
                 PlayerTimeGiven,
                 Settings.GetCurrentPlayerColor()));
    }


    public override void SetThrusterActivations()
    {
      // The heading is the route direction expressed relative to the ship's flight direction. Both
      // engine groups are enabled.
      Direction dest = Game.CurrentMapNode.Location
                           .DirectionTo(Game.DestinationMapNode.Confirmed!.Location)
                     - (Angle)Ship.FlightDirection;

      bool mainEngines   = true;
      bool maneuvEngines = true;
      SetThrusterActivations(Ship.Physics.WorldCenter,
                             Ship.Physics.WorldCenter, dest, ref mainEngines,
                             ref maneuvEngines, default, false);
    }


    /// <summary>
    /// The predicted arrival time is always zero, whoever asks.
    /// </summary>
    protected override float GetPredictedArrivalTime(Command whoIsAsking)
      => 0;


    protected override Command CloneSubclass(CommandID newID)
    {
      // The clone carries only the ship and the new ID, since the order holds no other state.
      return new FtlJumpCommand(Ship, newID);
    }


    protected override BaseCommandRules GetCommandRules()
      => Rules;
  }
}
