/*
 * Marks a buff region as every cell whose offset from the part's location lies within a circular
 * radius, compared on squared lengths. The bounding box only limits the exact-area scan. Rectangle
 * tests instead check each receiver cell against the circle and stop at the first hit.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Buffs {

  /// <summary>
  /// Part buff region defined by circle  with a specific radius.
  /// </summary>
  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  [SerialDerivedType(TypeName = "Radius")]
  class BuffRadius : IBuffRegion {

    [Serialize]
    [PortableHash]
    public float Radius;


    public IntRect GetApproximateArea(PartInfo provider) {
      var location = provider.Location;
      // The box side is twice the whole part of the radius plus the centre cell, so a radius of 1.5 gives a 3×3 box.
      var area = new IntVector2((int)Radius * 2 + 1);
      return IntRect.CenteredOn(ref location, ref area);
    }

    public void GetExactArea(PartInfo provider, System.Collections.Generic.ICollection<IntVector2> cells) {
      var searchArea = GetApproximateArea(provider);
      for (int y = searchArea.Top; y < searchArea.Bottom; y++) {
        for (int x = searchArea.Left; x < searchArea.Right; x++) {
          var cell = new IntVector2(x, y);
          // With Radius 1.5 the limit is 2.25, so the diagonal offset (1,1), with squared length
          // 2, is kept and all nine cells of the 3×3 box pass.
          if (IsWithinRadius(cell - provider.Location, Radius * Radius)) {
            cells.Add(cell);
          }
        }
      }
    }

    /// <summary>
    /// Cost grows with the receiver's cell count, and an empty rectangle returns false.
    /// </summary>
    public bool IsInRegion(PartInfo provider, IntRect receiverRect) {
      for (int y = receiverRect.Top; y < receiverRect.Bottom; y++) {
        for (int x = receiverRect.Left; x < receiverRect.Right; x++) {
          var cell = new IntVector2(x, y);
          if (IsInRegion(provider, cell)) {
            return true;
          }
        }
      }
      return false;
    }

    public bool IsInRegion(PartInfo provider, IntVector2 cell) {
      return IsWithinRadius(cell - provider.Location, Radius * Radius);
    }

    /// <summary>
    /// The sign of the offset doesn't matter, since both axes are squared.
    /// </summary>
    static bool IsWithinRadius(IntVector2 displacement, float sqrRadius) {
      float sqrMagnitude = Mathx.Pow(displacement.X, 2) + Mathx.Pow(displacement.Y, 2);
      return sqrMagnitude <= sqrRadius;
    }
  }
}
