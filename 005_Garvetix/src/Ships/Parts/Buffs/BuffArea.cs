/*
 * Marks a buff region as one fixed rectangle stored in part-local terms. Each query first maps
 * that rectangle onto the ship using the part's rules, location, rotation and flip, so the
 * approximate and exact areas are the same box.
 */
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts.Buffs {
  /// <summary>
  /// Part buff region defined by a literal rectangle area.
  /// </summary>
  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  [SerialDerivedType(TypeName = "Area")]
  class BuffArea : IBuffRegion {

    [Serialize]
    [PortableHash]
    public IntRect Area;


    public IntRect GetApproximateArea(PartInfo provider) {
      return provider.Rules.GetShipRelativeRect(Area, provider.Location, provider.Rotation, provider.FlipX);
    }
    public void GetExactArea(PartInfo provider, ICollection<IntVector2> cells) {
      cells.AddRange(GetApproximateArea(provider));
    }

    public bool IsInRegion(PartInfo provider, IntRect receiverRect) {
      var area = GetApproximateArea(provider);
      // Every query recomputes the ship-relative box and nothing is cached, so moving or rotating
      // the part takes effect at once.
      return receiverRect.IntersectsWith(ref area);
    }
    public bool IsInRegion(PartInfo provider, IntVector2 cell) {
      return GetApproximateArea(provider).Contains(ref cell);
    }
  }
}
