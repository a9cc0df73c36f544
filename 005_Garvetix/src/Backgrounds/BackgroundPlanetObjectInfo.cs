using Garvetix.Data;
using Garvetix.Generators.Planets;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Backgrounds;

/// <summary>
/// A planet seen far off in a background: its style and generation seed, where its light comes
/// from, and where it lies, turned and how large, in the background's frame (see
/// <see cref="BackgroundRenderer"/>).
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class BackgroundPlanetObjectInfo
{
	[Serialize]
	public ID<PlanetStyleRules> StyleID;

	/// <summary>
	/// Seed of the planet's generation; the same style and seed make the same planet.
	/// </summary>
	[Serialize(Optional = true)]
	public uint GenerationID;

	[Serialize(Optional = true)]
	public Vector3 LightNormal;

	[Serialize(Optional = true)]
	public Vector2 Location;

	[Serialize(Optional = true)]
	public Direction Rotation;

	/// <summary>
	/// The planet's diameter.
	/// </summary>
	[Serialize(Optional = true)]
	public float Scale = 1f;

	public PlanetStyleRules Style => GameApp.Rules.Planets.Styles[StyleID];

	public BackgroundPlanetObjectInfo(ID<PlanetStyleRules> styleID, uint generationID, Vector3 lightNormal,
		Vector2 location, Direction rotation, float scale)
	{
		StyleID = styleID;
		GenerationID = generationID;
		LightNormal = lightNormal;
		Location = location;
		Rotation = rotation;
		Scale = scale;
	}

	[GenericConstructor]
	private BackgroundPlanetObjectInfo(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);
	}
}
