using System.Collections.Generic;
using Garvetix.Backgrounds;
using Garvetix.Data;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Generators.Planets;

/// <summary>
/// Global planet data: named styles and the materials new layer rules copy as defaults.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class PlanetRules
	{
		[Serialize]
		public readonly Dictionary<ID<PlanetStyleRules>, PlanetStyleRules> Styles;

		[Serialize]
		public readonly Material DefaultPlanetMaterial;
		
		[Serialize]
		public readonly Material DefaultHaloMaterial;
		
		[Serialize]
		public readonly Material DefaultRingMaterial;

		/// <summary>
		/// Only styles with wave layers need it, so data may leave it out.
		/// </summary>
		[Serialize(Optional = true)]
		public readonly Material DefaultWavesMaterial;
	}
