/*
 * A door placed on a live ship, adding rendering, open and close animation, flags and a link to a
 * matching blueprint door to the shared door state. It draws through two quads, the door sprite
 * and a stencil sprite, which exist only between OnComponentAttached and OnComponentDetaching.
 * Opening is counted, so several users can hold the door open, and only the first Open and the
 * last Close swap the animation. DoorsManager reaches the match state through the explicit
 * IDoorMembers methods.
 */
using Garvetix.Data;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Reflection;
using Garvetix.Game.Multiplayer;

namespace Garvetix.Ships.Doors
{
	class Door
		: CommonBaseDoor, DoorsManager.IDoorMembers, IGenericSerializable
	{
		ManagedShipQuad _quad;
		ManagedShipQuad _stencilQuad;
		/// <summary>
		/// Number of Open calls not yet balanced by a Close.
		/// </summary>
		int _openCount;

		public BlueprintDoor MatchingBlueprintDoor { get; private set; }

		public DoorFlags Flags { get; set; }
		public bool IsUnderConstruction => (Flags & DoorFlags.UnderConstruction) != 0;
		public Vector2 DetWorldCenter => Ship.Physics.TransformPointToWorld(LocalCenter);

		public event EventHandler<EventArgs> Matched;
		public event EventHandler<EventArgs> Unmatched;
		
		public Door(DoorRules rules, DoorLocation loc, DoorFlags flags = DoorFlags.None) : base(rules, loc) { Flags = flags; }

		[GenericConstructor]
		protected Door(GenericSerialReader reader)
			: this(GameApp.Rules.GetShipRules(reader.ReadFromPath<ID<ShipRules>>("ShipRulesID")).DoorsByID[reader.ReadFromPath<ID<DoorRules>>("RulesID")],
			       reader.ReadFromPath<DoorLocation>("Location"))
		{
			// Flags is optional in saved data and defaults to None when absent.
			Flags = reader.ReadOptionalFromPath<DoorFlags>("Flags", DoorFlags.None);
		}

		public void GetIntegrityHash(IntegrityHash iHash)
		{
			// Only the location goes into the hash; rules and flags do not.
			Location.Cell.GetIntegrityHash(iHash);
			((int)Location.Orientation).GetIntegrityHash(iHash);
		}

		public void Open()
		{
			_openCount++;

			// Only the first opener restarts the animation, and only while attached, since _quad
			// is created on attach.
			if (_openCount == 1 && Ship != null)
			{
				var atlasSprite = Rules.GetAtlasSprite(Location.Orientation, true);

				_quad.Sprite = atlasSprite;

				var closedSprite = Rules.GetAtlasSprite(Location.Orientation, false);

				var now = Ship.Sim.Clock.Time;
				// Continues from the current pose: if the closing animation had run a fraction f,
				// the opening one starts as if it had run 1 - f. Example: with closing half done
				// and an open animation of 0.4, the start moves 0.2 back, so the door opens from
				// halfway.
				float fractionOpened = Mathx.InverseLerp(_quad.AnimationStartTime, _quad.AnimationStartTime + closedSprite.AnimationDuration, now);

				_quad.AnimationStartTime = now - ((1.0f - fractionOpened) * atlasSprite.AnimationDuration);
			}
		}

		public void Close()
		{
			_openCount--;
			// More Close calls than Open calls throw.
			if (_openCount < 0)
				throw new InvalidOperationException("Door.Close() called too many times.");

			if (_openCount == 0 && Ship != null)
			{
				var closedSprite = Rules.GetAtlasSprite(Location.Orientation, false);

				_quad.Sprite = closedSprite;

				var openSprite = Rules.GetAtlasSprite(Location.Orientation, true);
				var now = Ship.Sim.Clock.Time;
				float fractionOpened = Mathx.InverseLerp(_quad.AnimationStartTime, _quad.AnimationStartTime + openSprite.AnimationDuration, now);

				// Mirror of Open: the closing animation resumes at the point matching how far the
				// opening one had come.
				_quad.AnimationStartTime = now - ((1.0f - fractionOpened) * closedSprite.AnimationDuration);
			}
		}

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, MemberInfo member)
		{
			writer.WriteToPath("ShipRulesID", Rules.ShipRules.ID);
			writer.WriteToPath("RulesID", Rules.ID);
			writer.WriteToPath("Location", Location);
			writer.WriteToPath("Flags", Flags);
		}

		/// <summary>
		/// Plays <paramref name="mediaEffects"/> once at the door, after the simulation step, with the
		/// ship's roof opacity of the moment of the call. Null plays nothing.
		/// </summary>
		public void PlayOneShotMediaEffects(MultiMediaEffectRules mediaEffects)
		{
			if (mediaEffects == null || Sim == null)
				return;

			// Position, rotation and roof opacity are read now and captured, so the deferred
			// action does not read the ship later.
			var sim = Sim;
			var loc = Ship.TransformPointToWorld(LocalCenter);
			var rot = Ship.TransformRotationToWorld(Location.Direction);
			var roofOpacity = Ship.Renderer.RoofOpacity;
			sim.EnqueueNonDeterministic(() =>
			{
				var node = MultiMediaEffectNode.Alloc(mediaEffects, sim, loc, rot);
				node.Parameters.RoofOpacity = roofOpacity;
				node.PlayOneShot();
			});
		}

		void DoorsManager.IDoorMembers.OnMatched(BlueprintDoor matchingDoor)
		{
			// Set before Matched is raised so that handlers see the new match.
			MatchingBlueprintDoor = matchingDoor;
			Matched?.Invoke(this, EventArgs.Empty);
		}

		void DoorsManager.IDoorMembers.OnUnmatched()
		{
			MatchingBlueprintDoor = null;
			Unmatched?.Invoke(this, EventArgs.Empty);
		}

		protected override void OnComponentAttached(Halfling.Scene2D.SceneNode node)
		{
			// The door quad starts on the closed sprite; Open and Close later swap its sprite and
			// start time.
			_quad = new ManagedShipQuad(Ship.Renderer.GetLayerQuads(Rules.Layer),
			                            Rules.GetAtlasSprite(Location.Orientation, false),
			                            false, Location.Center, Vector2.Zero, Direction.Zero, Halfling.Graphics.Color.White,
			                            Ship.Rules.RenderLayers[Rules.Layer].Inflate, 1.0f,
			                            Ship.Root?.Clock);

			_stencilQuad = new ManagedShipQuad(Ship.Renderer.GetLayerQuads(Rules.StencilLayer),
			                                   Rules.GetStencilAtlasSprite(Location.Orientation),
			                                   false, Location.Center, Vector2.Zero, Direction.Zero, Halfling.Graphics.Color.White,
			                                   Ship.Rules.RenderLayers[Rules.Layer].Inflate, 1.0f,
			                                   Ship.Root?.Clock);
		}

		protected override void OnComponentDetaching(Halfling.Scene2D.SceneNode node)
		{
			// Both sprites are cleared before the references are dropped, and a new pair is built
			// on the next attach.
			_quad.Sprite = null;
			_quad = null;
			_stencilQuad.Sprite = null;
			_stencilQuad = null;
		}
	}
}
