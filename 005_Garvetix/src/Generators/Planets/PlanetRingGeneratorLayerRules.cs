/*
 * Settings for ring layers: thickness, texture resolution, tilt and angle ranges, and the shadow
 * cast on the ring, using the default ring material.
 */
using System.Threading;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Generators.Planets;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "RingGenerator")]
[ReflectiveEditing(Explicit = true)]
internal class PlanetRingGeneratorLayerRules: PlanetTextureGeneratorLayerRules
	{
		[Serialize(Optional = true)]
		[Editable]
		public float RingThickness { get; set; } = 0.2f;

		[Serialize(Optional = true)]
		[Editable]
		public IntVector2 Resolution { get; set; } = new IntVector2(1, 128);
		
		[Serialize(Optional = true)]
		[Editable]
		public Range<Angle> Tilt { get; set; } = Halfling.Geometry.Angle.FromDegrees(45);
		
		[Serialize(Optional = true)]
		[Editable]
		public Range<Angle> Angle { get; set; } = new Range<Angle>((Halfling.Geometry.Angle)0f, Halfling.Geometry.Angle.ThreeSixty);
		
		[Serialize(Optional = true)]
		[Editable]
		public float ShadowSphereRadius { get; set; } = 0.9f;

		[Serialize(Optional = true)]
		[Editable]
		public float Penumbra { get; set; } = 0.3f;
		
		public PlanetRingGeneratorLayerRules()
		{
			// Replaces the planet material set by the base property initializer. It stays null if
			// planet rules aren't loaded.
			Material = GameApp.Rules.Planets != null
				? new Material(GameApp.Rules.Planets.DefaultRingMaterial)
				: null;
		}

		protected override PlanetLayer CreatePlanetLayerImpl
		(
			IntVector2 planetPixelSize,
			uint seed,
			CancellationToken cancellationToken,
			bool multithreaded,
			TextureSampleMode? overrideSampleMode
		)
		{
			// The planet's pixel size is ignored here; Resolution alone sets the texture size.
			return new PlanetRingGeneratorLayer(this, Resolution, seed, cancellationToken, multithreaded, overrideSampleMode);
		}
	}
