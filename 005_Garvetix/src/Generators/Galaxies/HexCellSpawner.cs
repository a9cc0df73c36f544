/*
 * Fills every empty hex within HexRadius of the hex containing the spawn origin. Each new cell
 * gets a style picked by rand from Styles and a seed drawn from rand.
 */
using Garvetix.Data;
using Garvetix.GalaxyMap;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Galaxies;

[SerialDerivedType(TypeName = "HexCells")]
[TrackMultipleReferences]
internal class HexCellSpawner : GalaxySpawner
{
    [Serialize, Editable]
    public int HexRadius;
    [Serialize, Editable]
    public ID<MapCellStyleRules>[] Styles;

    [GenericConstructor]
    protected HexCellSpawner(GenericSerialReader reader)
        : base(reader)
    { }

    protected override void DoSpawn(MapRoot map, Rand rand, SpawnInfo spawnInfo, System.Collections.Generic.Queue<System.Collections.Generic.KeyValuePair<GalaxySpawner, SpawnInfo>> spawnerQueue)
    {
        var hex = HHex.FromPoint(ref spawnInfo.Origin);
        foreach (var newHex in hex.GetInRange(HexRadius))
        {
            // Skipping occupied hexes keeps the cells that earlier spawners placed. Overlapping
            // spawners only add cells around the existing ones and do not change them.
            if (map.HexGrid.HasCellAt(newHex)) { continue; }
            var styleId = rand.SelectElement(Styles);
            map.HexGrid.AddCell(new MapHexCell(map, newHex, styleId, rand.UInt64()));
        }
    }
}
