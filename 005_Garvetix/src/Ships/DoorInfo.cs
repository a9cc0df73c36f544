/*
 * Identifies one door by its rules and its location, as a copyable value. It can be built from an
 * existing door, found again on a ship's live doors or blueprint doors, and mirrored across the
 * ship's bounds. Equality and hashing cover both fields. Serialization stores the ship-rules ID
 * and the door-rules ID instead of the rules object. Reading resolves those IDs back through the
 * global game rules, so they must exist in the rules loaded at read time.
 */
#region Using Directives

using System;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Parts.Doors;
using Garvetix.Ships.Blueprints;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

#endregion

namespace Garvetix.Ships
{
    struct DoorInfo : IEquatable<DoorInfo>, IGenericSerializable, IGenericContentDeserializable
    {
        public DoorRules Rules;
        public DoorLocation Location;

        public DoorInfo (DoorRules rules, DoorLocation loc)
        {
            if (rules == null) throw new ArgumentNullException (nameof (rules));
            Rules = rules;
            Location = loc;
        }

        public DoorInfo (CommonBaseDoor door)
        {
            if (door == null) throw new ArgumentNullException (nameof (door));
            Rules = door.Rules;
            Location = door.Location;
        }

        /// <summary>
        /// A default DoorInfo has null Rules, which is why this uses the static Equals and
        /// GetHashCode uses a null-conditional.
        /// </summary>
        public bool Equals (DoorInfo other)
        {
            return
                Equals (Rules, other.Rules) &&
                Location.Equals (other.Location);
        }

        public override bool Equals (object obj)
        {
            return obj is DoorInfo && Equals ((DoorInfo)obj);
        }

        public override int GetHashCode ()
        {
            unchecked
            {
                var hashCode = Rules?.GetHashCode () ?? 0;
                hashCode = (hashCode * 397) ^ Location.GetHashCode ();
                return hashCode;
            }
        }

        public override string ToString ()
        {
            return $"{Rules.IDString} {Location}";
        }





        /// <summary>
        /// Both lookups need an exact match on rules and location, in the ship's live doors or in
        /// its blueprint doors respectively.
        /// </summary>
        public Door GetDoor (Ship ship) => ship.Doors.GetExactDoor (Rules, Location);
        public BlueprintDoor GetBlueprintDoor (Ship ship) => ship.BlueprintDoors.GetExactDoor (Rules, Location);

        public DoorInfo MirrorX (Range<int> shipBounds)
        {
            // Copying this struct into di leaves the original untouched. Only Location is flipped;
            // Rules carry over unchanged.
            var di = this;
            di.Location = di.Location.FlipX (shipBounds);
            return di;
        }

        public DoorInfo MirrorY (Range<int> shipBounds)
        {
            var di = this;
            di.Location = di.Location.FlipY (shipBounds);
            return di;
        }





        void IGenericSerializable.WriteTo (GenericSerialWriter writer, ProgressTracker progressTracker)
        {
            writer.WriteToPath ("ShipRulesID", Rules.ShipRules.IDString);
            writer.WriteToPath ("RulesID", Rules.IDString);
            writer.WriteToPath ("Location", Location);
        }

        void IGenericContentDeserializable.ReadContentFrom (GenericSerialReader reader, ProgressTracker progressTracker)
        {
            // Ship rules are resolved first because the door rules are looked up by ID inside that
            // ship's DoorsByID table.
            var shipRules = GameApp.Rules.GetShipRules (reader.ReadFromPath<string> ("ShipRulesID"));
            Rules = shipRules.DoorsByID [reader.ReadFromPath<string> ("RulesID")];
            Location = reader.ReadFromPath<DoorLocation> ("Location");
        }





        /// <summary>
        /// Lets any door be passed where a DoorInfo is expected, copying its current rules and
        /// location.
        /// </summary>
        [MethodImpl (MethodImplOptions.AggressiveInlining)]
        public static implicit operator DoorInfo (CommonBaseDoor door) => new DoorInfo (door.Rules, door.Location);

        public static bool operator == (DoorInfo di1, DoorInfo di2) => di1.Equals (di2);
        public static bool operator != (DoorInfo di1, DoorInfo di2) => !di1.Equals (di2);
    }
}
