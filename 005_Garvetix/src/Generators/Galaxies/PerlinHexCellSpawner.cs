/*
 * Works like a plain hex fill, but keeps each empty hex in range only if a Perlin noise value
 * falls inside NoiseRange. That noise value has a radial falloff term added to it. The result is
 * irregular patches instead of a solid disc.
 */
using Garvetix.Data;
using Garvetix.GalaxyMap;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Generation;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Galaxies;

[SerialDerivedType(TypeName = "PerlinHexCells")]
[TrackMultipleReferences]
internal class PerlinHexCellSpawner : GalaxySpawner
{
    [Serialize, Editable]
    public int HexRadius;
    [Serialize, Editable]
    public ID<MapCellStyleRules>[] Styles;
    [Serialize, Editable]
    public Range<float> NoiseRange;
    [Serialize, Editable]
    public PerlinNoise2D PerlinNoise;
    [Serialize(Optional = true), Editable]
    public float NoiseFalloff;
    [Serialize(Optional = true), Editable]
    public Range<float> NoiseFalloffRange;

    [GenericConstructor]
    protected PerlinHexCellSpawner(GenericSerialReader reader)
        : base(reader)
    { }

    protected override void DoSpawn(MapRoot map, Rand rand, SpawnInfo spawnInfo, System.Collections.Generic.Queue<System.Collections.Generic.KeyValuePair<GalaxySpawner, SpawnInfo>> spawnerQueue)
    {
        // One seed per call means every hex in this spawn samples the same noise field. Separate
        // calls draw different fields.
        var seed = rand.UInt32();
        var hex = HHex.FromPoint(ref spawnInfo.Origin);
        foreach (var newHex in hex.GetInRange(HexRadius))
        {
            if (map.HexGrid.HasCellAt(newHex)) { continue; }

            var newPos = newHex.ToPoint();
            // The falloff uses the hex's distance from the map origin, not from the spawn origin.
            // For example, with NoiseFalloffRange 10..20, a hex at distance 15 gets falloffT 0.5.
            // With NoiseFalloff -0.4 its noise then drops by 0.2.
            var falloffT = Mathx.InverseLerp(NoiseFalloffRange.Min, NoiseFalloffRange.Max, newPos.Length);
            var noise = PerlinNoise.GetValue(newPos, seed) + (falloffT * NoiseFalloff);
            // Both bounds are inclusive, so a value exactly at Min or Max is kept.
            if (noise < NoiseRange.Min || noise > NoiseRange.Max) { continue; }

            var styleId = rand.SelectElement(Styles);
            map.HexGrid.AddCell(new MapHexCell(map, newHex, styleId, rand.UInt64()));
        }
    }
}
