/*
 * Builds a planet's drawable layers from a style and a seed, then draws them. The constructor
 * creates one layer per enabled layer rule, either in parallel or in a loop. On cancellation it
 * disposes whatever it built and keeps none. The same seed gives the planet its spin and base
 * rotation. Draw rotates the light into the planet's frame, draws the layer backs in reverse order
 * and then the fronts in order; the planet owns its layers and disposes them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Random;
using Halfling.Timing;

namespace Garvetix.Generators.Planets;
using System.Threading;
    
	internal class Planet: IDisposable
	{
		public Planet(PlanetStyleRules style, IntVector2 planetPixelSize, uint seed, CancellationToken cancellationToken = default, bool multithreaded = true, Direction extraRot = default, TextureSampleMode? overrideSampleMode = null)
		{
			if (style == null)
				throw new ArgumentNullException(nameof(style));
			
			// With no worker threads, the parallel path is not taken.
			if(FastParallel.ThreadCount <= 0)
				multithreaded = false;
			
			var layers = new PlanetLayer[style.Layers.Count];
			if (multithreaded)
			{
				var options = new ParallelOptions();
				options.CancellationToken = cancellationToken;
				
				try
				{
					// Each index writes only its own slot, so the array needs no lock. Null slots,
					// from disabled rules or rules skipped by Chance, are dropped below.
					Parallel.For(0, layers.Length, options, (i) =>
					{
						var l = style.Layers[i];

						if (l == null || !l.Enabled)
							return;
						layers[i] = l.CreatePlanetLayer(planetPixelSize, seed, cancellationToken, multithreaded, overrideSampleMode);
					});
				}
				catch (OperationCanceledException)
				{
					// The layers built so far are disposed by the cancellation check below.
				}
			}
			else
			{
				// offset packs the results of enabled rules at the front of the array. Either path
				// keeps the order of style.Layers.
				for (int i = 0, offset = 0; i < layers.Length; i++)
				{
					var l = style.Layers[i];

					if (l != null && l.Enabled)
					{
						layers[offset] = l.CreatePlanetLayer(planetPixelSize, seed, cancellationToken, false, overrideSampleMode);
						offset++;
					}

					if (cancellationToken.IsCancellationRequested)
					{
						Array.ForEach(layers, layer => layer?.Dispose());
						return;
					}
				}
			}

			// On cancellation _layers stays empty, and spin and rotation keep their defaults.
			if (cancellationToken.IsCancellationRequested)
			{
				Array.ForEach(layers, layer => layer?.Dispose());
				return;
			}

			foreach (var layer in layers)
				if (layer != null)
					_layers.Add(layer);

			var rand = new FastRand(seed);
			// Spin and then rotation are drawn in that order from one generator, so reordering
			// these calls changes both for a given seed.
			_spin = rand.Single(style.Spin);
			_rot = rand.Direction() + (float)extraRot;
		}

		public void Dispose()
		{
			foreach (var layer in _layers)
				layer.Dispose();
			_layers.Clear();
		}

		private readonly float _spin;
		private readonly Direction _rot;
		
		public void Draw(Rect rect, Vector3 lightNormal, Time time, Color? colorScale = null)
		{
			// The rect is rotated by _rot below, so the light's XY is rotated by -_rot to keep it
			// matched to the rotated rect.
			var normalXY = lightNormal.XY.RotateAroundOrigin(-_rot);
			lightNormal = new Vector3(ref normalXY, lightNormal.Z);
			
			App.Graphics.SetVector3(ShaderConstantIDs.LightNormal, lightNormal);
			App.Graphics.SetFloat(ShaderConstantIDs.PlanetTime, (float)time);

			var rrect = rect.RotateAroundCenter((float)_rot);
			
			// Backs go last to first, so the first layer's back is drawn last. Fronts then go
			// first to last, with later layers on top.
			for (var i = _layers.Count - 1; i >= 0; i--)
				_layers[i].DrawBack(rrect, _spin, colorScale ?? Color.White);
			
			for (var i = 0; i < _layers.Count; i++)
				_layers[i].Draw(rrect, _spin, colorScale ?? Color.White, time);
		}

		private readonly List<PlanetLayer> _layers = new List<PlanetLayer>();
	}
