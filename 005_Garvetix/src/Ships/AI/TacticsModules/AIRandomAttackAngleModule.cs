/*
 * Chooses a world-relative follow angle for an attack command. The base is the direction from the
 * fleet leader, or from this ship, to the target; it is flipped when following reversed, reduced
 * by the alt angle, and offset by a random delta from the rules. A new angle is drawn only when
 * none is set or logical time reaches the randomly chosen change time, which is serialized and
 * hashed.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Commands;

namespace Garvetix.Ships.AI.TacticsModules
{
    [ReflectiveSerialization(Explicit = true)]
    internal class AIRandomAttackAngleModule : AITacticsModule
    {
        [Serialize(Optional = true)]
        private Time _nextChangeTime;

        public AIRandomAttackAngleModule(AIRandomAttackAngleModuleRules rules) : base()
        {
            if (rules == null) 
                throw new ArgumentNullException(nameof(rules));

            this.Rules = rules;
        }
        public AIRandomAttackAngleModuleRules Rules { get; }

        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            base.GetIntegrityHash(iHash);

            this._nextChangeTime.GetIntegrityHash(iHash);
        }

        public override bool UpdateAttackAngle(AttackCommand ac, ShipAI ai)
        {
            // A null FollowAngle forces an immediate pick; otherwise the previous angle is kept
            // until the change time is reached.
            if (ac.FollowAngle == null || ac.Sim.LogicalTime >= _nextChangeTime)
            {
                // Find the combatant's total preferred angle including our radius and base rotation.
                Direction _GetCombatantPreferredAngle()
                {
                    Direction localPreferredAngle = Direction.Zero;
                    // Direction from the fleet leader's ship to the target centre. With no leader
                    // in the sim, the direction is taken from this ship.
                    var leader = ai.Parameters?.FleetLeader is ObjectID leaderID ? ac.Sim.Ships.GetShipByID(leaderID) : null;
                    // With the target due east of the leader the direction is 0; FollowReversed
                    // makes it π, and an alt angle of 0.3 then gives π - 0.3.
                    localPreferredAngle += (float)(leader ?? ac.Ship).DetWorldCenter.DirectionTo(ac.Target.DetWorldCenter);
                    if (ac.FollowReversed)
                        localPreferredAngle += MathF.PI;
                    localPreferredAngle -= ac.FollowAltAngle;
                    return localPreferredAngle;
                }

                // The angle is built from world-space centers, so it is marked world-relative.
                ac.UseWorldRelativeFollowAngle = true;
                ac.FollowAngle = _GetCombatantPreferredAngle()
                                 + (float)ac.Ship.Rand.Angle(Rules.AttackAngleChangeDelta);
                // Both random draws use the ship's own random source, and the next change is
                // scheduled from the simulation's logical time.
                _nextChangeTime = ac.Sim.LogicalTime + ac.Ship.Rand.Time(Rules.AttackAngleChangeInterval);
            }

            return true;
        }

        public override bool UpdateAttackRadiusAndRotation(AttackCommand ac, ShipAI ai)
        {
            return false;
        }

        /// <summary>
        /// Only the rules are copied; the copy starts with a default change time rather than this
        /// module's.
        /// </summary>
        public override AITacticsModule Clone(AIParameters parameters)
			=> new AIRandomAttackAngleModule(Rules);
    }
}
