/*
 * Identifies one placed part by its rules, grid location and rotation, as a copyable value.
 * Equality and hashing cover all three fields, but sorting orders by location alone. Mirroring
 * moves the location so the part's rectangle lands on the opposite side of the ship bounds. It
 * also remaps rotation through the rules' flip tables and can switch to the part named for flipped
 * use. Writing adds a rotation-dependent offset to the location, and reading subtracts it, so a
 * round trip restores the in-memory location.
 */
#region Using Directives

using System;
using Halfling;
using Halfling.Geometry;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Blueprints;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

#endregion

namespace Garvetix.Ships
{
    [ReflectiveSerialization(Explicit = true)]
    struct PartInfo : IEquatable<PartInfo>, IComparable<PartInfo>, IGenericSerializable, IGenericContentDeserializable
    {
        [Serialize] public PartRules Rules;
        [Serialize] public IntVector2D Location;
        [Serialize] public int Rotation;

        /// <summary>
        /// Recomputed from rules, location and rotation on every read, so it always reflects the
        /// current fields.
        /// </summary>
        public IntRect Rect => Rules.GetRect (Location, Rotation);




        public PartInfo (PartRules rules, IntVector2D loc, int rot)
        {
            if (rules == null) throw new ArgumentNullException (nameof (rules));
            Rules = rules;
            Location = loc;
            Rotation = rot;
        }

        public PartInfo (CommonBasePart part)
        {
            if (part == null) throw new ArgumentNullException (nameof (part));
            Rules = part.Rules;
            Location = part.Location;
            Rotation = part.Rotation;
        }

        public bool Equals (PartInfo other)
        {
            return
                Equals (Rules, other.Rules) &&
                Location.Equals (other.Location) &&
                Rotation == other.Rotation;
        }

        public override bool Equals (object obj)
        {
            return obj is PartInfo && Equals ((PartInfo)obj);
        }

        public override int GetHashCode ()
        {
            unchecked
            {
                var hashCode = Rules?.GetHashCode () ?? 0;
                hashCode = (hashCode * 397) ^ Location.GetHashCode ();
                hashCode = (hashCode * 397) ^ Rotation;
                return hashCode;
            }
        }

        /// <summary>
        /// Sorts by X, then by Y. Rules and Rotation are ignored, so two parts that Equals calls
        /// different still compare as 0 when they share a location.
        /// </summary>
        public int CompareTo (PartInfo other)
        {
            int c = Location.X.CompareTo (other.Location.X);
            if (c == 0) return Location.Y.CompareTo (other.Location.Y);
            else return c;
        }

        public override string ToString ()
        {
            return $"{Rules.IDString} {Location} {Rotation}";
        }





        public Part GetPart (Ship ship) => ship.Parts.GetExactPart (Rules, Location, Rotation, PartRectType.Normal);
        public BlueprintPart GetBlueprintPart (Ship ship) => ship.BlueprintParts.GetExactPart (Rules, Location, Rotation, PartRectType.Normal);

        public PartInfo MirrorX (Range<int> shipBounds)
        {
            var pi = this;
            // Example: Min 0, Max 10, X 2, width 3 gives 0 + (10 - 2) - 3 = 5, so the part moves
            // from columns 2..4 to 5..7. Width is taken before rotation or rules change.
            pi.Location.X = shipBounds.Min + (shipBounds.Max - pi.Location.X) - pi.Rect.Width;
            // Only rotatable parts look up their new rotation, indexed by the current one, in the
            // horizontal flip table.
            if (pi.Rules.IsRotateable) pi.Rotation = pi.Rules.FlipHRotate [pi.Rotation];
            // The rules swap comes last, so the new location above was computed with the original
            // part's dimensions.
            if (!string.IsNullOrEmpty (pi.Rules.UsePartWhenFlipped)) pi.Rules = pi.Rules.ShipRules.PartsByID [pi.Rules.UsePartWhenFlipped];
            return pi;
        }

        public PartInfo MirrorY (Range<int> shipBounds)
        {
            var pi = this;
            // Same reflection as MirrorX but vertical, using the part's height and the vertical
            // flip table.
            pi.Location.Y = shipBounds.Min + (shipBounds.Max - pi.Location.Y) - pi.Rect.Height;
            if (pi.Rules.IsRotateable) pi.Rotation = pi.Rules.FlipVRotate [pi.Rotation];
            if (!string.IsNullOrEmpty (pi.Rules.UsePartWhenFlipped)) pi.Rules = pi.Rules.ShipRules.PartsByID [pi.Rules.UsePartWhenFlipped];
            return pi;
        }






        void IGenericSerializable.WriteTo (GenericSerialWriter writer, ProgressTracker pt)
        {
            writer.WriteToPath ("ShipRulesID", Rules.ShipRules.IDString);
            writer.WriteToPath ("RulesID", Rules.IDString);
            // Example: Location (4,6) with an offset of (1,0) for this rotation is saved as (5,6).
            // Reading subtracts the same offset, giving (4,6) again.
            writer.WriteToPath ("Location", Location + Rules.GetSaveLocationOffset (Rotation));
            writer.WriteToPath ("Rotation", Rotation);
        }

        void IGenericContentDeserializable.ReadContentFrom (GenericSerialReader reader, ProgressTracker progressTracker)
        {
            var shipRules = GameApp.Rules.GetShipRules (reader.ReadFromPath<string> ("ShipRulesID"));
            Rules = shipRules.PartsByID [reader.ReadFromPath<string> ("RulesID")];
            Location = reader.ReadFromPath<IntVector2D> ("Location");
            Rotation = reader.ReadFromPath<int> ("Rotation");
            // This subtraction must come after Rules and Rotation are read, because the offset
            // depends on both of them.
            Location = Location - Rules.GetSaveLocationOffset (Rotation);
        }





        /// <summary>
        /// Lets any part be passed where a PartInfo is expected, copying its rules, location and
        /// rotation.
        /// </summary>
        [MethodImpl (MethodImplOptions.AggressiveInlining)]
        public static implicit operator PartInfo (CommonBasePart part) => new PartInfo (part.Rules, part.Location, part.Rotation);

        public static bool operator == (PartInfo pi1, PartInfo pi2) => pi1.Equals (pi2);
        public static bool operator != (PartInfo pi1, PartInfo pi2) => !pi1.Equals (pi2);
    }
}
