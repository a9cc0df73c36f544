using Garvetix.Data;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using Vector2 = Halfling.Geometry.Vector2;

namespace Garvetix.Ships.Parts.Graphics
{
	/// <summary>
	/// Rules for <see cref="PartSprite"/>.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Sprite")]
	[ReflectivePortableHashing(Explicit = true)]
	class PartSpriteRules : OperationalChainablePartComponentRules
	{
		/// <summary>
		/// The <see cref="AtlasSprite"/> to use to show the part graphics.
		/// </summary>
		[Serialize]
		public AtlasSprite AtlasSprite;

		/// <summary>
		/// The <see cref="ShipRenderLayerRules"/> to use to show the part graphics.
		/// </summary>
		[Serialize]
		public ID<ShipRenderLayerRules> Layer;

		/// <summary>
		/// Whether to apply a random UV rotation to this image for each part instance. False by default.
		/// </summary>
		[Serialize(Optional = true)]
		public bool RandomUVRotation;

		/// <summary>
		/// An optional ID of a <see cref="IPartComponentTrigger"/> to use to reset any animations
		/// for the sprite.
		/// </summary>
		[Serialize(Optional = true)]
		public ID<PartComponentRules>? ResetAnimationTrigger;

		/// <summary>
		/// Optional ID of a part component whose color changes trigger a rebuild of the quad.
		/// </summary>
		[Serialize(Optional = true)]
		public ID<PartComponentRules>? GetColorFrom;

		public override PartComponent CreateComponent()
			=> new PartSprite(this);

		public override System.Collections.Generic.IEnumerable<AtlasSprite> GetAtlasSprites(
			ID<ShipRenderLayerRules> layerID)
		{
			// Only the single sprite is reported, and only for its own layer.
			if (layerID == Layer)
				yield return AtlasSprite;
		}
	}

	/// <summary>
	/// Displays a part sprite if the part has sufficient power.
	/// </summary>
	partial class PartSprite : OperationalChainablePartComponent
	{
		private ManagedAtlasQuad _mp;
		private readonly int _randomUVRotation;
		private IPartComponentTrigger _resetAnimationTrigger;
		private IPartComponentColor _getColorFrom;
		private float _animStartTime;

		public PartSpriteRules Rules { get; }

		public PartSprite(PartSpriteRules rules)
			: base(rules)
		{
			Rules = rules;
			if (rules.RandomUVRotation)
			{
				// Picks one random UV rotation per part instance, fixed for the component's
				// lifetime.
				_randomUVRotation = App.Rand.Int32(0, 3);
			}
		}

		protected sealed override void OnAddedToPart3(Part part)
		{
			if (Rules.ResetAnimationTrigger.HasValue)
			{
				_resetAnimationTrigger = this.Part.GetComponent<IPartComponentTrigger>(Rules.ResetAnimationTrigger.Value);
				_resetAnimationTrigger.Triggered += OnResetAnimation;
			}
			if (Rules.GetColorFrom.HasValue)
			{
				_getColorFrom = this.Part.GetComponent<IPartComponentColor>(Rules.GetColorFrom.Value);
				_getColorFrom.ColorChanged += OnColorChanged;
			}
			// The animation start is taken from the part's root clock when added, and reset later
			// by the trigger.
			_animStartTime = (float)Rules.AtlasSprite.GetAnimationStartTime(part.RootNode?.Clock);
		}

		protected sealed override void OnRemovedFromPart3(Part part)
		{
			if (_resetAnimationTrigger != null)
			{
				_resetAnimationTrigger.Triggered -= OnResetAnimation;
				_resetAnimationTrigger = null;
			}
			if (_getColorFrom != null)
			{
				_getColorFrom.ColorChanged -= OnColorChanged;
				_getColorFrom = null;
			}
		}

		protected sealed override void OnOperational()
		{
			// The quad exists only while operational; OnNonOperational disposes it, so handlers
			// below check for null.
			_mp = this.Ship.Renderer.GetLayerQuads(Rules.Layer)
				.CreateQuad(MakeQuad(), Rules.AtlasSprite.SubLayerIndex);
		}

		protected sealed override void OnNonOperational()
		{
			if (_mp != null)
			{
				_mp.Dispose();
				_mp = null;
			}
		}

		protected override void OnLocationChanged()
		{
			if (_mp != null)
				_mp.Data = MakeQuad();
		}

		protected override void OnRotationChanged()
		{
			if (_mp != null)
				_mp.Data = MakeQuad();
		}

		private void OnColorChanged(object sender, EventArgs e)
		{
			if (_mp != null)
				_mp.Data = MakeQuad();
		}

		/// <summary>
		/// The sprite at the component's place and turn (its own offset turned with it), with the
		/// part's random texture turn, tinted by the color component when there is one.
		/// </summary>
		private AtlasQuad MakeQuad()
		{
			AtlasSprite sprite = Rules.AtlasSprite;
			float radians = Rotation.ToRadians();
			Vector2 center = Location + sprite.Offset.RotateAroundOrigin(radians);
			var rect = Halfling.Geometry.Rect.CenteredOn(center, sprite.Size);
			var quad = new AtlasQuad(rect, radians, 1f, _animStartTime, sprite, _randomUVRotation);
			if (_getColorFrom != null)
				quad.MultiplyColor(_getColorFrom.Color);
			return quad;
		}

		private void OnResetAnimation(object sender, EventArgs e)
		{
			if (Part?.RootNode == null)
				return;
			// Restarts the animation from the current clock time; the quad is rebuilt only if
			// currently shown.
			_animStartTime = (float)this.Part.RootNode.Clock.Time;
			if (_mp != null)
				_mp.Data = MakeQuad();
		}
	}
}
