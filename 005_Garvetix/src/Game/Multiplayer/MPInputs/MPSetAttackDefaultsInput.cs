/*
 * A serialized input that sets a ship's default attack follow radius, rotation and follow angle.
 * ExecuteLocalImmediate changes only the displayed part of each value, so the issuer sees the
 * change at once. Execute, for a sender who can command the ship (or when forced), replaces all
 * three with fresh single-value MPValues. The serialized type name mentions only the radius, but
 * it carries all three settings, and peers match on that name.
 */
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Paint;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Serialization;
using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetDefaultAttackRadius")]
    class MPSetAttackDefaultsInput : MPInput
    {
        [Serialize]
        public Ship Ship { get; private set; }
        [Serialize]
        public AttackCommandDefaultInfo DefaultAttackInfo { get; private set; }

        public MPSetAttackDefaultsInput(Ship ship, AttackCommandDefaultInfo attackCommandDefaultInfo)
        {
            if (ship is null) throw new ArgumentNullException(nameof(ship));
            Ship = ship;
            DefaultAttackInfo = attackCommandDefaultInfo;
        }
        public override void ExecuteLocalImmediate(GameRoot game)
        {
            // A ship that is no longer in the sim is left untouched locally.
            if (Ship.ExistsInSim(game.Sim))
            {
                // Each value is read, its Displayed part is changed, and it is written back
                // through the setter, so the other part is kept.
                var radius = Ship.Metadata.DefaultAttackRadius;
                radius.Displayed = DefaultAttackInfo.EdgeToEdgeFollowRadius;
                Ship.Metadata.DefaultAttackRadius = radius;

                var rotation = Ship.Metadata.DefaultAttackRotation;
                rotation.Displayed = DefaultAttackInfo.Rotation;
                Ship.Metadata.DefaultAttackRotation = rotation;

                var followAngle = Ship.Metadata.DefaultAttackFollowAngle;
                followAngle.Displayed = DefaultAttackInfo.FollowAngle;
                Ship.Metadata.DefaultAttackFollowAngle = followAngle;
            }
        }
        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            if (Ship is null) return;
            // force skips both the command check and the existence check.
            if (force || (Ship.Commands.IsCommandableBy(playerIndex) && Ship.ExistsInSim(game.Sim)))
            {
                Ship.Metadata.DefaultAttackRadius = new MPValue<float?>(DefaultAttackInfo.EdgeToEdgeFollowRadius);
                Ship.Metadata.DefaultAttackRotation = new MPValue<Direction?>(DefaultAttackInfo.Rotation);
                Ship.Metadata.DefaultAttackFollowAngle = new MPValue<Direction?>(DefaultAttackInfo.FollowAngle);
            }
        }
    }
}
