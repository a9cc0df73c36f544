using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Random;
using Halfling.Timing;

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
		/// Draws the layer over the planet's rect, shrunk or grown about its centre by the layer's
		/// Scale, with the layer's material set for the planet's spin.
		/// </summary>
		public virtual void Draw(RotRect rect, float planetSpin, Color colorScale, Time time = default)
		{
			SetMaterial(time, planetSpin);

			var drawRect = RotRect.CenteredOn(rect.Center, rect.Size * Rules.Scale, rect.Rotation);
			App.Graphics.Draw(new Quad(
				new Vert(new Vector3(drawRect.Corner1, 0), colorScale, new Vector2(0, 0)),
				new Vert(new Vector3(drawRect.Corner2, 0), colorScale, new Vector2(1, 0)),
				new Vert(new Vector3(drawRect.Corner4, 0), colorScale, new Vector2(0, 1)),
				new Vert(new Vector3(drawRect.Corner3, 0), colorScale, new Vector2(1, 1))));
			UnsetMaterial();
		}

		/// <summary>
		/// For layers that animate with the planet's time (waves); by default the time is not
		/// needed.
		/// </summary>
		protected virtual void SetMaterial(Time time, float planetSpin)
		{
			SetMaterial(planetSpin);
		}

		/// <summary>
		/// Undoes what the layer's material set beyond the material itself (extra textures); by
		/// default nothing.
		/// </summary>
		protected virtual void UnsetMaterial()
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
