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
		/// Does nothing by default. IsBlueprintDrawable reports whether a subclass overrides it.
		/// </summary>
		public virtual void DrawBlueprint(PartRules partRules, Vector2 topLeft,
			float radians, int rot, bool valid, bool isAtCursor,
			Func<IntVector2, PartRectType, PartInfo?>? getPartAt,
			Func<ID<PartToggleGuiRules>, int> getToggleMode
		) {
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
