using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Quick;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;


namespace Garvetix.Ships.Parts
{
	/// <summary>
	/// Common ancester of everything associated with a part definition.
	/// For example, engines, cannons, cockpits. They _all_ derive from this.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal abstract class PartComponent : Part.IPartComponentMethods, IComparable<PartComponent>
	{
		public Part Part { get; private set; }
		public Ship Ship => Part?.Ship;
		public SimRoot Sim => Part?.Sim;
		public GameRoot Game => Part?.Game;
		/// <summary>
		/// Ship is dereferenced without a null check, so this throws while the component is not
		/// attached to a part on a ship.
		/// </summary>
		public Rand Rand => Ship.Rand;
		/// <summary>Defines rules about this component.</summary>
		public PartComponentRules Rules { get; }
		/// <summary>
		/// Location of this component, in its parent part.
		/// </summary>
		public virtual Vector2 Location => ((Rect)Part.Rect).Center;
		/// <summary>
		/// Location of this component in its part's rules space.
		/// </summary>
		public virtual Vector2 RulesLocation => Part.TransformPointToRules(Location);
		/// <summary>
		/// Rotation of this component in its part's rules space.
		/// </summary>
		public virtual Direction RulesRotation => Part.TransformRotationToRules(Rotation);
		/// <summary>
		/// Location of this component, in world space (including ship and parent part locations).
		/// </summary>
		public Vector2 WorldLocation => Ship.TransformPointToWorld(Location);
		/// <summary>
		/// Uses the physics body's transform rather than the ship's own, so it can differ from
		/// WorldLocation when the two transforms differ.
		/// </summary>
		public Vector2 WorldPhysicsLocation
			=> Ship.Physics.TransformPointToWorld(Location);

		/// <summary>
		/// Rotation of this component, in its parent part.
		/// </summary>
		public virtual Direction Rotation => Part.Direction;
		/// <summary>
		/// Rotation of this component, in world space (including ship rotation).
		/// </summary>
		public Direction WorldRotation => Ship.TransformRotationToWorld(Rotation);
		public Direction WorldPhysicsRotation
			=> Ship.Physics.TransformRotationToWorld(Rotation);

		/// <summary>
		/// Defaults to false; subclasses that carry state across saves override this to true.
		/// </summary>
		public virtual bool HasSaveState => false;

		protected PartComponent(PartComponentRules rules)
		{
			// Every component must be bound to rules, since ToString, CompareTo and serialization
			// all read Rules.ID.
			if (rules == null) { throw new ArgumentNullException(nameof(rules)); }
			Rules = rules;
		}

		public virtual void GetIntegrityHash(IntegrityHash iHash) { /*Nothing by default*/ }

		public virtual void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
			writer.ReflectiveWrite(this);
		}

		public virtual void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null) { throw new ArgumentNullException(nameof(reader)); }
			reader.ReflectiveRead(this);
		}

		/// <summary>
		/// Orders components first by their part's location and then by rules ID, giving a stable
		/// order. Both components must already be added to a part, because Part is dereferenced.
		/// </summary>
		public int CompareTo(PartComponent pc)
		{
			if (pc == null) { throw new ArgumentNullException(nameof(pc)); }
			int result =
				Part.Location.CompareTo(pc.Part.Location);
			if (result == 0)
			{
				result = Rules.ID.CompareTo(pc.Rules.ID);
			}
			return result;
		}

		public virtual IEnumerable<Job> GetJobs() { return Enumerable.Empty<Job>(); }

		/// <summary>
		/// Plays <paramref name="mediaEffects"/> once at this component (its location and
		/// rotation moved by <paramref name="locOffset"/> and <paramref name="rotOffset"/>) after
		/// the sim step, at <paramref name="intensity"/> and the ship's roof opacity of the moment
		/// of the call. With <paramref name="anchor"/> the effects follow the component as the
		/// ship moves. Null effects, or a component outside a sim, play nothing.
		/// </summary>
		public void PlayOneShotMediaEffects(MultiMediaEffectRules mediaEffects, float intensity = 1f, bool anchor = false,
			Vector2 locOffset = default, Angle rotOffset = default)
		{
			if (mediaEffects == null || Sim == null)
				return;

			var sim = Sim;
			var loc = Ship.TransformPointToWorld(Location + locOffset.RotateAroundOrigin(Rotation));
			var rot = Ship.TransformRotationToWorld(Rotation + rotOffset);
			var roofOpacity = Ship.Renderer.RoofOpacity;
			var buffs = Part.Buffs;
			sim.EnqueueNonDeterministic(() =>
			{
				var node = MultiMediaEffectNode.Alloc(mediaEffects, sim, loc, rot, intensity);
				node.Parameters.AddBuffs(buffs);
				node.Parameters.RoofOpacity = roofOpacity;
				if (anchor && Part != null)
					node.SetAnchor(this, locOffset, rotOffset);
				node.PlayOneShot();
			});
		}

		/// <summary>
		/// Does <paramref name="hitEffects"/> at once (they change the sim) at this component, as
		/// its physics body places it, scaled by <paramref name="factor"/>: the part and its ship
		/// are their source, moving with the ship. Null effects, or a component outside a sim, do
		/// nothing.
		/// </summary>
		protected void DoHitEffects(MultiHitEffectRules? hitEffects, float factor)
		{
			if (hitEffects == null || Sim == null)
				return;

			var location = WorldPhysicsLocation;
			var velocity = (Ship.Physics.Body?.GetLinearVelocityFromWorldPoint(location)).GetValueOrDefault();
			using (var effectParams = HitEffectParams.Alloc(Sim, location, Part.Buffs))
			{
				effectParams.WorldVelocity = velocity;
				effectParams.FrameOfReference = velocity;
				effectParams.WorldDirection = WorldPhysicsRotation;
				effectParams.SourceShip = Ship;
				effectParams.SourcePart = Part;
				effectParams.SourceShipRelativePoint = Location;
				effectParams.CurrentActionSourcePlayer = Sim.CurrentActionSourcePlayer;
				effectParams.EffectScale = factor;
				hitEffects.DoEffect(effectParams);
			}
		}

		public override string ToString() {
			return $"{{{GetType()}, \"{Rules.ID}\"}}";
		}

		public virtual string GetDebuggerInlineInfo()
		{

			using (TempStringBuilder.Alloc(out var sb))
			{
				// Inserts a separator only between entries, so the first tag has no leading comma.
				void _AppendComma() { if (sb.Length > 0) sb.Append(", "); }

				if (this is IPartComponentTrigger trig)
				{
					_AppendComma();
					Time lastTrigTime = PartDebugger.GetLastTriggerTime(trig);
					// Fades from orange to gray over one second after the last trigger. For
					// example, 0.5 seconds after a trigger, colorT is 0.5.
					var colorT = Mathx.InverseLerp((float)lastTrigTime, (float)(lastTrigTime + (Time)1f), (float)App.Clock.Time);
					var color = Color.Lerp(Color.Orange, Color.Gray, colorT);
					sb.Append(color.FormatWithXml("TRG"));
				}

				if (this is IAmmoStorage ammo)
				{
					_AppendComma();
					sb.Append($"<white>{ammo.Ammo}/{ammo.MaxAmmo}</white>");
				}

				if (this is IPartComponentMode mode)
				{
					_AppendComma();
					sb.Append($"<yellow>[{mode.Mode}]</yellow>");
				}

				if (this is IPartComponentToggle toggle)
				{
					_AppendComma();
					if (toggle.IsToggleOn)
					{
						sb.Append("<good>ON</good>");
					}
					else
					{
						sb.Append("<bad>OFF</bad>");
					}
				}

				if (this is IPartComponentValue value)
				{
					_AppendComma();
					sb.Append($"<cyan>{value.Value:0.0#}</cyan>");
				}

				return sb.ToString();
			}
		}

		public virtual void DoExpandedDebugGui(Halfling.Gui.Quick.QuickGui gui) {
			gui.Label("No additional info.");
		}

		#region IPartComponentMethods
		/// <summary>
		/// Part is assigned before the virtual hook runs, so overrides can already read Part, Ship
		/// and Sim.
		/// </summary>
		void Part.IPartComponentMethods.OnAddedToPart(Part part)
		{
			Part = part;
			OnAddedToPart(part);
		}

		/// <summary>
		/// The hook runs before Part is cleared, so overrides can still reach the part and ship
		/// during removal.
		/// </summary>
		void Part.IPartComponentMethods.OnRemovedFromPart(Part part)
		{
			OnRemovedFromPart(part);
			Part = null;
		}

		void Part.IPartComponentMethods.OnPartAttaching(Ship ship)
		{
			OnPartAttaching(ship);
		}

		void Part.IPartComponentMethods.OnPartAttached()
		{
			OnPartAttached();
		}

		void Part.IPartComponentMethods.OnPartDetaching()
		{
			OnPartDetaching();
		}

		void Part.IPartComponentMethods.OnPartDetached(Ship ship)
		{
			OnPartDetached(ship);
		}
		#endregion

		protected virtual void OnAddedToPart(Part part) { }
		protected virtual void OnRemovedFromPart(Part part) { }
		protected virtual void OnPartAttaching(Ship ship) { }
		protected virtual void OnPartAttached() { }
		protected virtual void OnPartDetaching() { }
		protected virtual void OnPartDetached(Ship ship) { }

		/// <summary>
		/// True whenever any serialization operation is in progress, which lets hooks tell
		/// deserialization apart from live creation.
		/// </summary>
		protected static bool IsLoading()
		{
			return SerialState.CurrentOperation != null;
		}
	}
}
