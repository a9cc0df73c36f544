using Garvetix.Data;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Ships.Parts.Graphics
{
	/// <summary>
	/// An operational part component that displays images based on whether the part is
	/// currently operational or not, current toggle states, and current damage level.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Graphics")]
	[ReflectivePortableHashing(Explicit = true)]
	class PartGraphicsRules : OperationalChainablePartComponentRules
	{
		/// <summary>
		/// Image set for one visual slot, picked per damage fraction, with its own layer, offset
		/// and optional UV rotation.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		public class DamageLevelSprites
		{
			/// <summary>
			/// An array of images to choose from depending on the part's damage level. The array must be
			/// monotonically increasing in quality. The lowest-quality image corresponds to a damage level
			/// of <see cref="MinDamageFraction"/> or below. Linear interpolation within the damage
			/// range maps to an index into this array. If an empty array is specified then the image is simply
			/// not shown.
			/// </summary>
			[Serialize]
			public AtlasSprite[] DamageLevels;

			/// <summary>
			/// Which render layer this image should be rendered on.
			/// </summary>
			[Serialize]
			public ID<ShipRenderLayerRules> Layer;

			/// <summary>
			/// Per-image offset, in local space.
			/// </summary>
			[Serialize(Optional = true)]
			public Vector2 Offset;

			/// <summary>
			/// Whether to apply a random UV rotation to this image for each part instance. False by default.
			/// </summary>
			[Serialize(Optional = true)]
			public bool RandomUVRotation;

			/// <summary>
			/// Damage level fraction at (and below) which to use the lowest-quality image in <see cref="DamageLevels"/>.
			/// Defaults to 0.
			/// </summary>
			[Serialize(Optional = true, DefaultValue = 0.0f)]
			public float MinDamageFraction;

			/// <summary>
			/// Damage level fraction at which to use the highest-quality image in
			/// <see cref="DamageLevels"/>; above it no image is shown. Defaults to 1.
			/// </summary>
			[Serialize(Optional = true, DefaultValue = 1.0f)]
			public float MaxDamageFraction;

			/// <summary>
			/// Returns an <see cref="AtlasSprite"/> for the specified <paramref name="damageFraction"/>, or
			/// null if <see cref="DamageLevels"/> has length 0 (or <paramref name="damageFraction"/> is above
			/// <see cref="MaxDamageFraction"/>).
			/// </summary>
			public AtlasSprite? GetAtlasSpriteForDamage(float damageFraction)
			{
				// An empty array short-circuits here before any indexing; fractions above the
				// maximum hide the image entirely rather than clamping to the best image.
				if (DamageLevels.Length == 0 || damageFraction > MaxDamageFraction)
					return null;
				// Maps the damage fraction onto 0..1 across the configured range; with Min 0.2 and
				// Max 1, a fraction of 0.6 becomes 0.5.
				damageFraction = Mathx.InverseLerp(MinDamageFraction, MaxDamageFraction, damageFraction);
				// Each image covers an equal slice of the range; with 4 images, 0.5 gives index 2.
				int index = (int)(damageFraction * DamageLevels.Length);
				// A fraction exactly at the maximum would give index Length, so it is clamped to
				// the last image.
				index = Mathx.Min(DamageLevels.Length - 1, index);
				return DamageLevels[index];
			}
		}

		/// <summary>
		/// An ID of a part component that must be operational (produce power) for the graphics in
		/// <see cref="OperationalDoodad"/> and <see cref="OperationalLighting"/> to be displayed,
		/// rather than <see cref="NonOperationalDoodad"/> and nothing, respectively.
		/// Must be set if either of those is non-null.
		/// </summary>
		[Serialize(Optional = true)]
		public ID<PartComponentRules>? DoodadToggle;

		/// <summary>
		/// An ID of a part component that must be toggled on for the graphics in <see cref="ToggleOnDoodad"/>
		/// to be displayed. This must be null if <see cref="ToggleOnDoodad"/> is null, and vice versa.
		/// </summary>
		[Serialize(Optional = true)]
		public ID<PartComponentRules>? AnimationToggle;

		/// <summary>
		/// An ID of a part component that this part will use to speed up any animations in this part.
		/// </summary>
		[Serialize(Optional = true)]
		public ID<PartComponentRules>? AnimationSpeedFactor;

		/// <summary>
		/// An ID of a part component that is expected to be an <see cref="IPartComponentTrigger"/> which re-triggers its animations.
		/// </summary>
		[Serialize(Optional = true)]
		public ID<PartComponentRules>? ResetAnimationTrigger;

		/// <summary>
		/// Optional ID of a part component from which to take the color of these graphics.
		/// </summary>
		[Serialize(Optional = true)]
		public ID<PartComponentRules>? GetColorFrom;

		/// <summary>
		/// Whether to show the <see cref="OperationalDoodad"/> and <see cref="ToggleOnDoodad"/> images when
		/// the part is non-operational (i.e. currently not producing power). Does not control whether
		/// the <see cref="NonOperationalDoodad"/> and <see cref="ToggleOffDoodad"/> images are shown;
		/// they are always shown when the part is non-operational.
		/// </summary>
		[Serialize(Optional = true)]
		public bool ShowToggledDoodadsWhenNotOperational;

		[Serialize(Optional = true)]
		public DamageLevelSprites Floor;

		[Serialize(Optional = true)]
		public DamageLevelSprites OperationalDoodad;

		[Serialize(Optional = true)]
		public DamageLevelSprites NonOperationalDoodad;

		[Serialize(Optional = true)]
		public DamageLevelSprites ToggleOnDoodad;

		[Serialize(Optional = true)]
		public DamageLevelSprites ToggleOffDoodad;

		[Serialize(Optional = true)]
		public DamageLevelSprites OperationalLighting;

		[Serialize(Optional = true)]
		public DamageLevelSprites Walls;

		[Serialize(Optional = true)]
		public DamageLevelSprites Roof;

		[Serialize(Optional = true)]
		public DamageLevelSprites OperationalRoofDoodad;

		[Serialize(Optional = true)]
		public DamageLevelSprites NonOperationalRoofDoodad;

		[Serialize(Optional = true)]
		public DamageLevelSprites OperationalRoofWindows;

		[Serialize(Optional = true)]
		public DamageLevelSprites NonOperationalRoofWindows;

		/// <summary>
		/// Each part instance gets its own runtime component built from these shared rules.
		/// </summary>
		public override PartComponent CreateComponent()
			=> new PartGraphics(this);

		/// <summary>
		/// Yields every image of each slot assigned to the requested layer, so a slot contributes
		/// all its damage levels regardless of current state; null slots are skipped.
		/// </summary>
		public override System.Collections.Generic.IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
		{
			if (Floor != null && layerID == Floor.Layer)
				foreach (AtlasSprite sprite in Floor.DamageLevels)
					yield return sprite;
			if (OperationalDoodad != null && layerID == OperationalDoodad.Layer)
				foreach (AtlasSprite sprite in OperationalDoodad.DamageLevels)
					yield return sprite;
			if (NonOperationalDoodad != null && layerID == NonOperationalDoodad.Layer)
				foreach (AtlasSprite sprite in NonOperationalDoodad.DamageLevels)
					yield return sprite;
			if (ToggleOnDoodad != null && layerID == ToggleOnDoodad.Layer)
				foreach (AtlasSprite sprite in ToggleOnDoodad.DamageLevels)
					yield return sprite;
			if (ToggleOffDoodad != null && layerID == ToggleOffDoodad.Layer)
				foreach (AtlasSprite sprite in ToggleOffDoodad.DamageLevels)
					yield return sprite;
			if (OperationalLighting != null && layerID == OperationalLighting.Layer)
				foreach (AtlasSprite sprite in OperationalLighting.DamageLevels)
					yield return sprite;
			if (Walls != null && layerID == Walls.Layer)
				foreach (AtlasSprite sprite in Walls.DamageLevels)
					yield return sprite;
			if (Roof != null && layerID == Roof.Layer)
				foreach (AtlasSprite sprite in Roof.DamageLevels)
					yield return sprite;
			if (OperationalRoofDoodad != null && layerID == OperationalRoofDoodad.Layer)
				foreach (AtlasSprite sprite in OperationalRoofDoodad.DamageLevels)
					yield return sprite;
			if (NonOperationalRoofDoodad != null && layerID == NonOperationalRoofDoodad.Layer)
				foreach (AtlasSprite sprite in NonOperationalRoofDoodad.DamageLevels)
					yield return sprite;
			if (OperationalRoofWindows != null && layerID == OperationalRoofWindows.Layer)
				foreach (AtlasSprite sprite in OperationalRoofWindows.DamageLevels)
					yield return sprite;
			if (NonOperationalRoofWindows != null && layerID == NonOperationalRoofWindows.Layer)
				foreach (AtlasSprite sprite in NonOperationalRoofWindows.DamageLevels)
					yield return sprite;
		}
	}
}
