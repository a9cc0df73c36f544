/*
 * Base settings shared by every kind of planet layer, for serialization and the editor: name,
 * enable flag, chance, seeds, scale, spin range and lighting. CreatePlanetLayer mixes the layer's
 * Seed into the planet seed, rolls Chance, and either calls the derived type's creation override
 * or returns null. ToString shows Name, or the type name when Name is blank.
 */
using System.Collections.Generic;
using System.Threading;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Generators.Planets;

[ReflectiveSerialization(Explicit = true)]
[SerialBaseType(Explicit = true, ValueFieldName = "")]
[ReflectiveEditing(Explicit = true)]
[EditorInstantiateSubclasses]
internal abstract class PlanetLayerRules
	{
		[Serialize(Optional = true)]
		[Editable(MultiLine = false)]
		public string Name { get; set; } = "";
		
		[Serialize(Optional = true)]
		[Editable]
		public bool Enabled { get; set; } = true;

		[Serialize(Optional = true)]
		[Editable]
		public float Chance { get; set; } = 1;

		/// <summary>
		/// XORed into the planet seed, so layers that share a generator still get different output;
		/// 0 keeps the planet seed.
		/// </summary>
		[Serialize(Optional = true)]
		[Editable]
		public uint Seed { get; set; }

		/// <summary>
		/// Seeds the layer's own parameters, such as its spin, separately from its content.
		/// </summary>
		[Serialize(Optional = true)]
		[Editable]
		public uint LayerParamsSeed { get; set; }
		
		/// <summary>
		/// Drawn size relative to the planet's rect. Draw scales the rect about its center by this
		/// value.
		/// </summary>
		[Serialize(Optional = true)]
		[Editable]
		public float Scale { get; set; } = 0.9f;

		[Serialize(Optional = true)]
		[Editable]
		public Range<float> LayerSpin { get; set; }
		
		/// <summary>
		/// When set, the layer draws with DiffuseDarkness negated.
		/// </summary>
		[Serialize(Optional = true)]
		[Editable]
		public bool InvertDarkness { get; set; }

		[Serialize(Optional = true)]
		[Editable]
		[Ranged(0, 1, HasSlider = true)]
		public float DiffuseDarkness { get; set; } = 0.96f;
		
		[Serialize(Optional = true)]
		[Editable]
		public float DarknessExponent { get; set; } = 1;

		[Serialize(Optional = true)]
		[Editable]
		[Ranged(0, 1, HasSlider = true)]
		public float SpecularStrength { get; set; } = 0;
		
		[Serialize(Optional = true)]
		[Editable]
		public float SpecularShine { get; set; } = 5;

		public PlanetLayer CreatePlanetLayer
		(
			IntVector2 planetPixelSize,
			uint seed,
			CancellationToken cancellationToken,
			bool multithreaded,
			TextureSampleMode? overrideSampleMode,
			IDictionary<string, Fast2DArray<float>> heightmaps = null
		)
		{
			seed ^= Seed;
			
			// Chance of 0 or below never makes a layer, and 1 or above always does. Between those,
			// one draw from a generator seeded with the mixed seed decides, so the same seed
			// always gives the same outcome. Planet skips a null result.
			if (Chance > 0 && (Chance >= 1 || new FastRand(seed).Single() <= Chance))
				return CreatePlanetLayerImpl(planetPixelSize, seed, heightmaps, cancellationToken, multithreaded, overrideSampleMode);
			
			return null;
		}

		/// <summary>
		/// A layer overrides this one or the one with the planet's height maps, which calls this
		/// one by default.
		/// </summary>
		protected virtual PlanetLayer CreatePlanetLayerImpl
		(
			IntVector2 planetPixelSize,
			uint seed,
			CancellationToken cancellationToken,
			bool multithreaded,
			TextureSampleMode? overrideSampleMode
		)
		{
			// Reached only when a derived type overrides neither overload.
			throw new System.NotSupportedException($"{GetType().Name} overrides neither CreatePlanetLayerImpl.");
		}

		/// <summary>
		/// Like the one above, with the height maps the planet was given by name (null when it has
		/// none); layers built on a height map override this one.
		/// </summary>
		protected virtual PlanetLayer CreatePlanetLayerImpl
		(
			IntVector2 planetPixelSize,
			uint seed,
			IDictionary<string, Fast2DArray<float>> heightmaps,
			CancellationToken cancellationToken,
			bool multithreaded,
			TextureSampleMode? overrideSampleMode
		)
		{
			// This default path drops the height maps. Planet calls CreatePlanetLayer without
			// them, so they are null here.
			return CreatePlanetLayerImpl(planetPixelSize, seed, cancellationToken, multithreaded, overrideSampleMode);
		}

		public override string ToString()
		{
			return string.IsNullOrWhiteSpace(Name) ? GetType().Name : Name;
		}
	}
