/*
 * Wraps exactly one of a live FtlGate or a StasisFtlGate, so callers can read a gate's ship, ID,
 * position and destination without checking which form it is in. Each constructor sets one field
 * and clears the other. The accessors read the live gate when there is one and otherwise fall
 * through to the stasis gate. GetGate builds an instance from a MetaShip, and equality compares
 * both fields.
 */
#nullable enable
using Garvetix.Game;
using Garvetix.GalaxyMap;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using System;
using System.Collections.Generic;


namespace Garvetix.Ships.Special
{
    readonly struct MetaFtlGate : IEquatable<MetaFtlGate>
    {
        readonly FtlGate? gate;
        readonly StasisFtlGate? stasisGate;


        public FtlGate? Gate => gate;

        public StasisFtlGate? StasisGate => stasisGate;

        public Ship? PhysicalShip => Gate?.Ship;

        public StasisSpawner? Spawner => StasisGate?.StasisSpawner;

        /// <summary>
        /// A default instance has both fields null, so this accessor and the ones below that
        /// dereference StasisGate with ! would throw on it.
        /// </summary>
        public MetaShip MetaShip =>
            Gate != null ? new MetaShip(Gate.Ship) :
            new MetaShip(StasisGate!.StasisSpawner);

        /// <summary>
        /// A live gate is identified by its ship's UniqueID, and a stasis gate by the ID its
        /// spawner has reserved.
        /// </summary>
        public ObjectID GateID =>
            Gate?.Ship.UniqueID ??
            StasisGate!.StasisSpawner.ReservedObjectID;

        public Vector2 DetWorldCenter =>
            Gate?.Ship.DetWorldCenter ??
            StasisGate!.StasisSpawner.Location;

        public ObjectID DestinationID =>
            Gate?.DestinationID ??
            StasisGate!.DestinationID;

        public MapNode DestinationNode =>
            Gate?.DestinationNode ??
            StasisGate!.DestinationNode;


        public MetaFtlGate(FtlGate gate)
        {
            this.gate = gate ?? throw new ArgumentNullException(nameof(gate));

            stasisGate = null;
        }

        public MetaFtlGate(StasisFtlGate stasisGate)
        {
            this.stasisGate = stasisGate ?? throw new ArgumentNullException(nameof(stasisGate));

            gate = null;
        }


        /// <summary>
        /// Returns null when the ship carries no gate. A MetaShip with a live Ship is looked up
        /// only through FtlGate, with no stasis fallback. Otherwise Spawner is assumed non-null.
        /// </summary>
        public static MetaFtlGate? GetGate(MetaShip ship)
        {
            if (ship.Ship is Ship realShip)
            {
                return FtlGate.GetGate(realShip) is FtlGate realGate
                    ? new MetaFtlGate(realGate)
                    : (MetaFtlGate?)null;
            }

            return StasisFtlGate.GetGate(ship.Spawner!) is StasisFtlGate realStasisGate
                ? new MetaFtlGate(realStasisGate)
                : (MetaFtlGate?)null;
        }


        public static implicit operator MetaFtlGate(FtlGate gate) =>
            new MetaFtlGate(gate);

        public static implicit operator MetaFtlGate(StasisFtlGate stasisGate) =>
            new MetaFtlGate(stasisGate);


        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();

            builder.Append("MetaFtlGate");
            builder.Append(" { ");

            // PrintMembers always returns true, so the output always reads like "MetaFtlGate {
            // Gate = …, DestinationNode = … }" with a space before the brace.
            if (PrintMembers(builder))
                builder.Append(' ');

            builder.Append('}');

            return builder.ToString();
        }

        bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append("Gate = ");
            builder.Append(Gate);

            builder.Append(", StasisGate = ");
            builder.Append(StasisGate);

            builder.Append(", PhysicalShip = ");
            builder.Append(PhysicalShip);

            builder.Append(", Spawner = ");
            builder.Append(Spawner);

            builder.Append(", MetaShip = ");
            // Reading MetaShip, GateID, DetWorldCenter and the destination throws on a default
            // instance, as noted above.
            builder.Append(MetaShip.ToString());

            builder.Append(", GateID = ");
            builder.Append(GateID.ToString());

            builder.Append(", DetWorldCenter = ");
            builder.Append(DetWorldCenter.ToString());

            builder.Append(", DestinationID = ");
            builder.Append(DestinationID.ToString());

            builder.Append(", DestinationNode = ");
            builder.Append(DestinationNode);

            return true;
        }


        public static bool operator !=(MetaFtlGate left, MetaFtlGate right) =>
            !(left == right);

        public static bool operator ==(MetaFtlGate left, MetaFtlGate right) =>
            left.Equals(right);

        /// <summary>
        /// EqualityComparer's default comparer hashes a null field to 0, so only the set field
        /// contributes. unchecked lets the multiply wrap around instead of throwing.
        /// </summary>
        public override int GetHashCode() =>
            unchecked(
                EqualityComparer<FtlGate?>.Default.GetHashCode(gate!) * -1521134295 +
                EqualityComparer<StasisFtlGate?>.Default.GetHashCode(stasisGate!));

        public override bool Equals(object? obj) =>
            obj is MetaFtlGate gate &&
            Equals(gate);

        /// <summary>
        /// Two instances are equal only when both their live gates and their stasis gates compare
        /// equal.
        /// </summary>
        public bool Equals(MetaFtlGate other) =>
            EqualityComparer<FtlGate?>.Default.Equals(gate, other.gate) &&
            EqualityComparer<StasisFtlGate?>.Default.Equals(stasisGate, other.stasisGate);
    }
}
