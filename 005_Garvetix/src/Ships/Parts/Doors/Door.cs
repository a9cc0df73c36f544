/*
 * Models a ship door that counts open requests and switches its animated sprite only when that
 * count moves between zero and one. Open and Close must be called in pairs, and Close throws once
 * the count would drop below zero. The visual changes need both a Ship and the quads that
 * OnComponentAttached creates; OnComponentDetaching clears those quads again. Sounds and effects
 * are queued as non-deterministic work. WriteTo stores the two rules IDs and the location, and the
 * generic constructor reads them back.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;

namespace Garvetix.Ships.Parts.Doors
{
	class Door : CommonBaseDoor, IGenericSerializable
	{
		/// <summary>
		/// Raised by OnMatched and OnUnmatched after MatchingBlueprintDoor has been updated.
		/// </summary>
		public event EventHandler<EventArgs> Matched, Unmatched;

		ManagedShipQuad _quad, _stencilQuad;
		/// <summary>
		/// Number of Open calls not yet balanced by Close; the door shows the open sprite while
		/// this is positive.
		/// </summary>
		int _openCount = 0;
		/// <summary>
		/// The most recent open or close sound, so that the next one can continue from its position
		/// and then stop it.
		/// </summary>
		AudioEffect	_curAudioEffect;

		public BlueprintDoor MatchingBlueprintDoor { get; private set; }

		public Door(DoorRules rules, DoorLocation loc)
			: base(rules, loc)
		{
		}

		/// <summary>
		/// Rebuilds the door by looking up the ship rules and the door rules from the IDs that
		/// WriteTo stored, then reading the location.
		/// </summary>
		[GenericConstructor]
		protected Door(GenericSerialReader reader)
			: this(GameApp.Rules.GetShipRules(reader.ReadFromPath<string>("ShipRulesID"))
									.DoorsByID[reader.ReadFromPath<string>("RulesID")],
						reader.ReadFromPath<DoorLocation>("Location"))
		{
		}

		/// <summary>
		/// Only the cell and the orientation feed the hash, so two doors with different rules at
		/// the same place hash alike.
		/// </summary>
		public void GetIntegrityHash(IntegrityHash iHash)
		{
			Location.Cell.GetIntegrityHash(iHash);
			((int) Location.Orientation).GetIntegrityHash(iHash);
		}

		public void Open()
		{
			_openCount++;
			// Nested opens after the first only raise the count and leave the visuals alone.
			if (_openCount == 1 && Ship != null)
			{
				var closedSprite = Rules.GetAtlasSprite(Location.Orientation, false);
				_quad.Sprite = Rules.GetAtlasSprite(Location.Orientation, true);

				var openSprite = Rules.GetAtlasSprite(Location.Orientation, true);

				Time curTime = Ship.Sim.Clock.Time;
				// Mirrors the progress of the closing animation into the opening one. With a
				// closing duration of 0.4 started at 10.0 and a current time of 10.1, the fraction
				// is 0.25; with an opening duration of 0.4 the new start is 10.1 − 0.75·0.4 = 9.8.
				var normalizedTime = Mathx.InverseLerp(_quad.AnimationStartTime, _quad.AnimationStartTime + closedSprite.AnimationDuration, curTime);
				_quad.AnimationStartTime = curTime - (1 - normalizedTime) * openSprite.AnimationDuration;


				PlayOpenCloseMediaEffects(Rules.OpenMediaEffects);
			}
		}

		public void Close()
		{
			_openCount--;

			if (_openCount < 0)
				throw new InvalidOperationException("Door.Close() called too many times.");

      // Only the close that brings the count back to zero swaps the sprite, using the same
      // start-time mirroring as Open.
      if (_openCount == 0 && Ship != null)
			{
				var openSprite = Rules.GetAtlasSprite(Location.Orientation, true);
				_quad.Sprite = Rules.GetAtlasSprite(Location.Orientation, false);

				var closedSprite = Rules.GetAtlasSprite(Location.Orientation, false);

				Time curTime = Ship.Sim.Clock.Time;
				var normalizedTime = Mathx.InverseLerp(_quad.AnimationStartTime, _quad.AnimationStartTime + openSprite.AnimationDuration, curTime);
				_quad.AnimationStartTime = curTime - (1f - normalizedTime) * closedSprite.AnimationDuration;

				PlayOpenCloseMediaEffects(Rules.CloseMediaEffects);
			}
		}

		public void OnMatched(BlueprintDoor matchingDoor)
		{
			MatchingBlueprintDoor = matchingDoor;
			Matched?.Invoke(this, EventArgs.Empty);
		}

		public void OnUnmatched()
		{
			MatchingBlueprintDoor = null;
			Unmatched?.Invoke(this, EventArgs.Empty);
		}

		void IGenericSerializable.WriteTo(GenericSerialWriter writer,
			ProgressTracker progressTracker)
		{
			writer.WriteToPath("ShipRulesID", Rules.ShipRules.IDString);
			writer.WriteToPath("RulesID", Rules.IDString);
			writer.WriteToPath("Location", Location);
		}

		void PlayOpenCloseMediaEffects(MultiMediaEffectRules mediaEffects)
		{
			// A null rules object means this transition has no effect, so nothing is queued.
			if (mediaEffects == null)
				return;

			// World position and roof opacity are read now, so the queued callback uses the values
			// from the moment of the call.
			var loc = Ship.TransformPointToWorld(Location.Center);
			var roofOpacity = Ship.Renderer.RoofOpacity;
			Sim.EnqueueNonDeterministic(() =>
			{
				var mediaEffectParams = new MediaEffectParams(Sim);
				mediaEffectParams.Set(MediaEffectParam.RoofOpacity, roofOpacity);

				var node = mediaEffects.PlayOneShot(Sim, loc, Location.Direction, mediaEffectParams);

				if (node.Components.TryGet(out AudioEffect audioEffect))
				{
					if (_curAudioEffect != null)
					{
						// The new sound starts at the complementary point: if the previous one was
						// 30% through, this one starts at 70%.
						audioEffect.NormalizedTime = 1 - _curAudioEffect.NormalizedTime;
						_curAudioEffect.Stop();
					}
					_curAudioEffect = audioEffect;
				}
			});
		}

		protected override void OnComponentAttached(SceneNode node)
		{
			// The door quad starts with the closed sprite; the stencil quad sits on its own layer
			// but takes its inflate value from the door's layer.
			_quad = new ManagedShipQuad(Ship.Renderer.GetLayerQuads(Rules.Layer),
				Rules.GetAtlasSprite(Location.Orientation, false),
				false, Location.Center, Vector2D.Zero, Direction.Zero,
				Ship.Rules.RenderLayers[Rules.Layer].Inflate, 1f, Ship.Root?.Clock);

			_stencilQuad = new ManagedShipQuad(
				Ship.Renderer.GetLayerQuads(Rules.StencilLayer),
				Rules.GetStencilAtlasSprite(Location.Orientation),
				false, Location.Center, Vector2D.Zero, Direction.Zero,
				Ship.Rules.RenderLayers[Rules.Layer].Inflate, 1f, Ship.Root?.Clock);
		}

		protected override void OnComponentDetaching(SceneNode node)
		{
			// The sprite is cleared before the reference is dropped.
			_quad.Sprite = null;
			_quad = null;

			_stencilQuad.Sprite = null;
			_stencilQuad = null;
		}
	}
}
