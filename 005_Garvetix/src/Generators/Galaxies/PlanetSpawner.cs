/*
 * Creates a planet at the given location and adds it to the map's objects. It gets a style from
 * Styles, a size drawn from Size, an optional name and its own seed. The light source and orbit
 * position are passed through unchanged.
 */
using Garvetix.Data;
using Garvetix.Generators.Names;
using Garvetix.Generators.Planets;
using Garvetix.GalaxyMap;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Galaxies;

[SerialDerivedType(TypeName = "Planet")]
[TrackMultipleReferences]
internal class PlanetSpawner : MapObjectSpawner
{
    [Serialize, Editable]
    public ID<PlanetStyleRules>[] Styles;
    [Serialize(Optional = true), Editable]
    public NameGenerator NameGenerator;
    [Serialize(Optional = true), Editable]
    public Range<float> Size = 1.0f;
    [Serialize(Optional = true), Editable]
    public float BackgroundScaleFactor = 1.0f;

    [GenericConstructor]
    protected PlanetSpawner(GenericSerialReader reader)
        : base(reader)
    { }

    protected override void SpawnObject(MapRoot map, Rand rand, Vector2 loc, Vector3 lightSource, Vector2? orbitsAround)
    {
        // The draws happen in a fixed order: style, size, name, then seed. Reordering them changes
        // every planet produced from the same seed.
        var styleId = rand.SelectElement(Styles);

        var size = rand.Single(Size);

        // Without a NameGenerator the planet is given a null name.
        var name = NameGenerator?.GenerateName(rand);

        var planet = new MapPlanetObject(loc, size, BackgroundScaleFactor, styleId, rand.UInt32(), lightSource, orbitsAround, name);
        map.Objects.AddObject(planet);
    }
}
