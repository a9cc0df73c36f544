using System;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Random;

namespace Garvetix.Generators.Planets;

/// <summary>
/// Base for one drawable planet layer; its own spin comes from the seed mixed with LayerParamsSeed.
/// </summary>
internal abstract class PlanetLayer: IDisposable
	{
		private readonly float _layerSpin;
		
		public PlanetLayerRules Rules { get; }

		protected PlanetLayer(PlanetLayerRules rules, uint seed)
		{
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));
			
			Rules = rules;

			// XOR with LayerParamsSeed lets this layer's parameters be rerolled without changing
			// other layers.
			var rand = new FastRand(seed ^ rules.LayerParamsSeed);
			
			_layerSpin = rand.Single(rules.LayerSpin);
		}

		public virtual void Dispose()
		{
		}

		public virtual void DrawBack(RotRect rect, float planetSpin, Color colorScale)
		{
		}

		/// <summary>
		/// Layer spin is added to planet spin; InvertDarkness sends the darkness value to the
		/// shader negated.
		/// </summary>
		protected virtual void SetMaterial(float planetSpin)
		{
			App.Graphics.SetFloat(ShaderConstantIDs.Spin, planetSpin + _layerSpin);
			App.Graphics.SetFloat(ShaderConstantIDs.DiffuseDarkness, Rules.InvertDarkness ? -Rules.DiffuseDarkness : Rules.DiffuseDarkness);
			App.Graphics.SetFloat(ShaderConstantIDs.DiffuseDarknessExponent, Rules.DarknessExponent);
			App.Graphics.SetFloat(ShaderConstantIDs.SpecularStrength, Rules.SpecularStrength);
			App.Graphics.SetFloat(ShaderConstantIDs.SpecularShine, Rules.SpecularShine);
		}
	}
