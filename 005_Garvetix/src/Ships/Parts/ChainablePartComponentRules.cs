/*
 * Holds a chained component's placement data, which is serialized and fed into its portable hash,
 * and resolves that data to part space. A component with ChainedTo is placed relative to the
 * component that ID names, and that component's totals are found the same way, up the chain.
 */
using Garvetix.Data;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts {
  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  abstract class ChainablePartComponentRules : PartComponentRules {
    [Serialize(Optional = true)]
    [PortableHash]
    public Vector2 Location;

    [Serialize(Optional = true)]
    [PortableHash]
    public Direction Rotation;

    [Serialize(Optional = true)]
    [PortableHash]
    public ID<PartComponentRules>? ChainedTo;

    public override Direction GetTotalRotation(PartRules part) {
      if (part == null) {
        throw new ArgumentNullException(nameof(part));
      }
      // Rotations add down the chain: a child's total is its parent's total plus its own Rotation.
      if (ChainedTo.HasValue) {
        var chainedTo = part.ComponentsByID[ChainedTo.Value];
        return chainedTo.GetTotalRotation(part) + (float) (Angle) Rotation;
      }
      return Rotation;
    }

    /// <summary>
    /// Walks up the ChainedTo links like <see cref="GetTotalRotation"/>: a chained component sits
    /// at its location turned with its parent, from its parent's place.
    /// </summary>
    public override Vector2 GetTotalLocation(PartRules part) {
      if (part == null) {
        throw new ArgumentNullException(nameof(part));
      }
      if (ChainedTo.HasValue) {
        var chainedTo = part.ComponentsByID[ChainedTo.Value];
        // The child's offset is turned by the parent's total rotation before it is added to the
        // parent's total location.
        return chainedTo.GetTotalLocation(part) + Location.RotateAroundOrigin((float) chainedTo.GetTotalRotation(part));
      }
      return Location;
    }
  }
}
