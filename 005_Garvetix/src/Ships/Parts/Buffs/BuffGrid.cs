/*
 * Marks a buff region as every cell or rectangle within a set number of grid steps of the part's
 * physical rectangle. The gap between two rectangles is counted per axis, then summed for
 * orthogonal steps or maxed when diagonal steps are allowed. The exact-area scan and both region
 * tests share that one measure, and the inflated rectangle only bounds the scan.
 */
using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Buffs {
  /// <summary>
  /// Part buff region defined by a maximum number of grid squares apart.
  /// </summary>
  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  [SerialDerivedType(TypeName = "Grid")]
  class BuffGrid : IBuffRegion {

    [Serialize]
    [PortableHash]
    public int GridDistance;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool AllowDiagonals;


    public IntRect GetApproximateArea(PartInfo provider) {
      return provider.PhysicalRect.Inflate(GridDistance);
    }
    public void GetExactArea(PartInfo provider, ICollection<IntVector2> cells) {
      var searchArea = GetApproximateArea(provider);
      var providerRect = provider.PhysicalRect;
      for (int y = searchArea.Top; y < searchArea.Bottom; y++) {
        for (int x = searchArea.Left; x < searchArea.Right; x++) {
          var cellRect = new IntRect(x, y, 1, 1);
          if (GetDistance(providerRect, cellRect) <= GridDistance) {
            cells.Add(new IntVector2(x, y));
          }
        }
      }
    }

    public bool IsInRegion(PartInfo provider, IntRect receiverRect) {
      return GetDistance(provider.PhysicalRect, receiverRect) <= GridDistance;
    }

    public bool IsInRegion(PartInfo provider, IntVector2 cell) {
      var cellRect = new IntRect(cell, IntVector2.One);
      return GetDistance(provider.PhysicalRect, cellRect) <= GridDistance;
    }

    /// <summary>
    /// Adjacent rectangles are one step apart and overlapping ones are zero apart. A receiver
    /// spanning x 2..3 (Right 3) beside a provider with Left 3 gives dx = 3 - 3 + 1 = 1. A diagonal
    /// neighbour with dx = 1 and dy = 1 scores 2 without diagonals and 1 with them.
    /// </summary>
    private int GetDistance(IntRect providerRect, IntRect receiverRect) {
      int dx;
      if (providerRect.Left >= receiverRect.Right) {
        dx = providerRect.Left - receiverRect.Right + 1;
      }
      else if (receiverRect.Left >= providerRect.Right) {
        dx = receiverRect.Left - providerRect.Right + 1;
      }
      else {
        dx = 0;
      }

      int dy;
      if (providerRect.Top >= receiverRect.Bottom) {
        dy = providerRect.Top - receiverRect.Bottom + 1;
      }
      else if (receiverRect.Top >= providerRect.Bottom) {
        dy = receiverRect.Top - providerRect.Bottom + 1;
      }
      else {
        dy = 0;
      }

      if (!AllowDiagonals) {
        return dx + dy;
      }
      return Mathx.Max(dx, dy);
    }
  }
}
