using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Ships.Crew;

internal partial class ShipCrewManager
{
    /// <summary>The crew standing in <paramref name="cell"/>; an empty list for a cell nobody has entered.</summary>
    public IReadOnlyList<ShipCrew> GetCrewAt(IntVector2 cell)
    {
        if (!TryGetCellIndex(cell, out IntVector2 index)) {
            return s_emptyCrewList;
        }
        return (IReadOnlyList<ShipCrew>?)_cellsToCrews[index] ?? s_emptyCrewList;
    }

    /// <summary>The map grows to take the cell in; a cell's list is made when its first crew enters.</summary>
    private void AddCrewToCell(ShipCrew crew, IntVector2 cell)
    {
        EnlargeToFit(new IntRect(cell, IntVector2.One));
        ref TempList<ShipCrew> list = ref _cellsToCrews[cell + _cellsToCrewsOffset];
        list ??= TempList<ShipCrew>.Alloc();
        list.Add(crew);
    }

    /// <summary>False when the crew was not listed in the cell; a cell left empty gives back its list.</summary>
    private bool RemoveCrewFromCell(ShipCrew crew, IntVector2 cell)
    {
        if (!TryGetCellIndex(cell, out IntVector2 index)) {
            return false;
        }
        ref TempList<ShipCrew> list = ref _cellsToCrews[index];
        if (list == null || !list.Remove(crew)) {
            return false;
        }
        if (list.Count == 0) {
            list.Dispose();
            list = null!;
        }
        return true;
    }

    private bool TryGetCellIndex(IntVector2 cell, out IntVector2 index)
    {
        index = cell + _cellsToCrewsOffset;
        return _cellsToCrews != null
            && index.X >= 0 && index.Y >= 0
            && index.X < _cellsToCrews.Width && index.Y < _cellsToCrews.Height;
    }
}
