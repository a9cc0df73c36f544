using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Game;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Repairs;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;


namespace Garvetix.Ships.Parts
{
	/// <summary>
	/// The common base type of everything that might be defined for a part.
	/// For example, the engine, the cannon, the cockpit, these all derive from this.
	/// </summary>
	/// <remarks>
	/// For the love, don't make the serialziation attributes inheritable. There's
	/// a few cases where we need to override non-virtual memebers to make
	/// serialization happen how we need it to.
	/// </remarks>
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(Explicit = true, TypeFieldName = "Type", ValueFieldName = "")]
	[ReflectivePortableHashing(Explicit = true)]
	internal abstract class PartComponentRules
	{
		/// <summary>
		/// The ID of this rule, which is used as a unique identifier during runtime.
		/// </summary>
		[PortableHash]
		public ID<PartComponentRules> ID = SerialState.CurrentOperation.GetCustomObject<ID<PartComponentRules>>();

		/// <summary>
		/// Built from an optional prefix followed by the ID by SetSerialID; a null prefix
		/// concatenates as empty.
		/// </summary>
		public string SerialID;
		/// <summary>
		/// Like ID, this is taken from the serialization operation in progress, so rules can only
		/// be constructed while one is active; otherwise CurrentOperation is null here.
		/// </summary>
		public readonly PartRules PartRules = SerialState.CurrentOperation.GetCustomObject<PartRules>();

		/// <summary>
		/// If not null, this part component will only be activated when
		/// its rotation has exactly this value.
		/// </summary>
		[Serialize(Optional = true)]
		public int? OnlyWithRotation;

		/// <summary>
		/// When true, <see cref="CreateComponent"/> is guaranteed to return a valid non-null object.
		/// When false, you must check if the return value is null.
		/// </summary>
		public virtual bool HasPhysicalComponent =>
			new CreateComponentDelgate(CreateComponent).Method.DeclaringType != typeof(PartComponentRules);
		/// <summary>
		/// When true, <see cref="CreateBlueprintComponent"/> is guaranteed to return a valid non-null object.
		/// When false, you must check if the return value is null.
		/// </summary>
		public virtual bool HasBlueprintComponent =>
			new CreateBlueprintComponentDelgate(CreateBlueprintComponent).Method.DeclaringType != typeof(PartComponentRules);
		/// <summary>
		/// When true, <see cref="CreateDestroyedComponent"/> is guaranteed to return a valid non-null object.
		/// When false, you must check if the return value is null.
		/// </summary>
		public virtual bool HasDestroyedComponent =>
			new CreateDestroyedComponentDelegate(CreateDestroyedComponent).Method.DeclaringType != typeof(PartComponentRules);

		/// <summary>
		/// When true, <see cref="DrawBlueprint"/> is guaranteed to be overridden
		/// to do something.
		/// When false, you don't need to call the method.
		/// </summary>
		public virtual bool IsBlueprintDrawable => new DrawBlueprintDelegate(DrawBlueprint).Method.DeclaringType != typeof(PartComponentRules);

		/// <summary>If true, this part rule's blueprint component will be added
		/// to <see cref="BlueprintRules.LightweightPartsInfo"/> if they become updated.</summary>
		public virtual bool IncludeInLightweightBlueprintUpdates => false;

		/// <summary>
		/// Off by default; only rules that override this take part in crew source targeting.
		/// </summary>
		public virtual bool CanBeCrewSourceTarget => false;

		/// <summary>
		/// Empty by default, so rules that do not override this supply no ammo types.
		/// </summary>
		public virtual IEnumerable<ID<AmmoRules>> CanBeAmmoSupplierForTypes =>
			Enumerable.Empty<ID<AmmoRules>>();
		public virtual IEnumerable<ID<AmmoRules>> CanBeAmmoSupplierTargetForTypes =>
			Enumerable.Empty<ID<AmmoRules>>();

		/// <summary>
		/// Empty by default, so rules that do not override this supply and take no resource types.
		/// </summary>
		public virtual IEnumerable<ID<ResourceRules>> CanBeResourceSupplierForTypes =>
			Enumerable.Empty<ID<ResourceRules>>();
		public virtual IEnumerable<ID<ResourceRules>> CanBeResourceSupplierTargetForTypes =>
			Enumerable.Empty<ID<ResourceRules>>();

		/// <summary>
		/// Requires the concrete type to carry SerialDerivedTypeAttribute; without it this throws a
		/// NullReferenceException.
		/// </summary>
		public string TypeID =>
			this.GetType().GetCustomAttribute<SerialDerivedTypeAttribute>().TypeName;

		public virtual void SetSerialID(string prefix = null) {
			SerialID = prefix + ID;
		}

		/// <summary>
		/// The base returns null. Callers should check HasPhysicalComponent or test the result for
		/// null.
		/// </summary>
		public virtual PartComponent CreateComponent()
		{
			return null;
		}

		private delegate PartComponent CreateComponentDelgate();

		public virtual BlueprintPartComponent CreateBlueprintComponent()
		{
			return null;
		}

		public virtual DestroyedPartComponent CreateDestroyedComponent()
		{
			return null;
		}

		public virtual IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
		{
			return Enumerable.Empty<AtlasSprite>();
		}

		public virtual IEnumerable<AtlasSprite> GetBlueprintAtlasSprites()
		{
			return Enumerable.Empty<AtlasSprite>();
		}

		/// <summary>
		/// Contributes no extra rotation unless overridden.
		/// </summary>
		public virtual Direction GetTotalRotation(PartRules part) {
			return Direction.Zero;
		}

		/// <summary>
		/// Where the component sits in the rules space of <paramref name="part"/>: the part's
		/// center unless overridden (as a placed component sits at its part's center).
		/// </summary>
		public virtual Vector2 GetTotalLocation(PartRules part) {
			return (Vector2)part.Size / 2;
		}

		/// <summary>
		/// Does nothing by default. IsBlueprintDrawable reports whether a subclass overrides it.
		/// </summary>
		public virtual void DrawBlueprint(PartRules partRules, Vector2 topLeft,
			float radians, int rot, bool valid, bool isAtCursor,
			Func<IntVector2, PartRectType, PartInfo?>? getPartAt,
			Func<ID<PartToggleGuiRules>, int> getToggleMode
		) {
		}

		/// <summary>
		/// What the resources this component starts with cost: a cost that holds whatever the
		/// part's toggles, and an adjustment that depends on their modes (null when none). None by
		/// default.
		/// </summary>
		public virtual void GetStoredResourcesCosts(out int unconditionalCost, out ConditionalResourceCost? conditionalCost) {
			unconditionalCost = 0;
			conditionalCost = null;
		}

		/// <summary>
		/// The quads of a ring arc of <paramref name="radius"/> centred on the +X direction and
		/// spanning <paramref name="arc"/>, split into <paramref name="segments"/> pieces: the
		/// sprite is stretched across the whole arc, its height is the ring's thickness, and the
		/// arc's two tips fade out.
		/// </summary>
		protected static GraphicsArray<Quad> CreateArcQuads(ISprite sprite, int segments, float radius, Angle arc) {
			Quad[] quads = new Quad[Math.Max(segments, 0)];
			float segmentRadians = arc.Radians / segments;
			float innerRadius = radius - sprite.Size.Y;
			for (int i = 0; i < quads.Length; i++) {
				var quad = new Quad(default(Rect), sprite);
				Vector2 v1 = Vector2.FromAngle(segmentRadians * i - arc.Radians / 2);
				Vector2 v2 = Vector2.FromAngle(segmentRadians * (i + 1) - arc.Radians / 2);
				quad.V1.Location = new Vector3(v1 * radius, 0);
				quad.V2.Location = new Vector3(v2 * radius, 0);
				quad.V3.Location = new Vector3(v1 * innerRadius, 0);
				quad.V4.Location = new Vector3(v2 * innerRadius, 0);
				quad.V1.TextureUV.X = quad.V3.TextureUV.X = (float)i / segments;
				quad.V2.TextureUV.X = quad.V4.TextureUV.X = (float)(i + 1) / segments;
				if (i == 0) {
					quad.V1.Color.A = 0;
					quad.V3.Color.A = 0;
				}
				if (i == segments - 1) {
					quad.V2.Color.A = 0;
					quad.V4.Color.A = 0;
				}
				quads[i] = quad;
			}
			return App.Graphics.CreateGraphicsArray(quads);
		}

		/// <summary>
		/// These private delegate types exist only to bind the virtual methods for the override
		/// checks above, so their signatures must match those methods exactly.
		/// </summary>
		private delegate BlueprintPartComponent CreateBlueprintComponentDelgate();

		private delegate DestroyedPartComponent CreateDestroyedComponentDelegate();

		private delegate void DrawBlueprintDelegate(
			PartRules partRules, Vector2 topLeft, float radians, int rot, bool valid, bool isAtCursor,
			Func<IntVector2, PartRectType, PartInfo?>? getPartAt, Func<ID<PartToggleGuiRules>, int> getToggleMode
		);
	}
}
