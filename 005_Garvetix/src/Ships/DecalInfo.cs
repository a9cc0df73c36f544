/*
 * Pairs a decal layer with a decal as one value that compares and hashes by both fields, so equal
 * pairs match as dictionary keys or set members.
 */
#region Using Directives

using System;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Decals;

#endregion

namespace Garvetix.Ships
{
    struct DecalInfo : IEquatable<DecalInfo>
    {
        public DecalLayer Layer;
        public Decal Decal;

        public DecalInfo (DecalLayer layer, Decal decal)
        {
            Layer = layer;
            Decal = decal;
        }

        public bool Equals (DecalInfo other)
        {
            return Layer == other.Layer && Decal.Equals (other.Decal);
        }

        public override bool Equals (object obj)
        {
            return obj is DecalInfo && Equals ((DecalInfo)obj);
        }

        public override int GetHashCode ()
        {
            unchecked
            {
                // The layer's int value is multiplied by 397 before the xor, so the layer and
                // decal hashes mix instead of cancelling; unchecked lets the multiply wrap
                // silently.
                return ((int)Layer * 397) ^ Decal.GetHashCode ();
            }
        }

        public static bool operator == (DecalInfo di1, DecalInfo di2) => di1.Equals (di2);
        public static bool operator != (DecalInfo di1, DecalInfo di2) => !di1.Equals (di2);
    }
}
