/*
 * Rules for a component that switches a nested list of child component rules on and off with a
 * toggle. The children are read by a custom ObjectText constructor from a Components group, and
 * each takes its node name as its ID. Crew and ammo capabilities, atlas sprites and serial IDs are
 * all gathered from or passed to the children. Blueprint drawing draws the children only when
 * IncludeInBlueprints is set and the toggle resolves to on for that blueprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.ObjectText;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ToggledComponents")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartToggledComponentsRules : PartComponentRules
{
	[Serialize]
	[PortableHash]
	public ID<PartComponentRules> Toggle;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool Invert;

	[Serialize(Optional = true)]
	public bool IncludeInBlueprints;

	/// <summary>
	/// Not marked for reflective serialization; it is filled only by the constructor below.
	/// </summary>
	[PortableHash]
	public readonly List<PartComponentRules> Components = new List<PartComponentRules>();

	/// <summary>
	/// A capability counts if any child has it, even though children exist on the part only while
	/// toggled on.
	/// </summary>
	public override bool CanBeCrewSourceTarget => Components.Any((PartComponentRules c) => c.CanBeCrewSourceTarget);

	public override IEnumerable<ID<AmmoRules>> CanBeAmmoSupplierForTypes => Components.SelectMany((PartComponentRules c) => c.CanBeAmmoSupplierForTypes);

	public override IEnumerable<ID<AmmoRules>> CanBeAmmoSupplierTargetForTypes => Components.SelectMany((PartComponentRules c) => c.CanBeAmmoSupplierTargetForTypes);

	[ObjectTextConstructor]
	private PartToggledComponentsRules(ObjectTextSerializer s, IOTNode node)
	{
		s.ReflectiveRead(node, this);
		// Fails when the path holds a node that is not a group.
		OTGroupNode componentsNode = node.FindAtPath("Components", create: true) as OTGroupNode;
		if (componentsNode == null)
		{
			throw new DeserializeException("Node at path " + node.PathWithFile + "/Components must be a group.");
		}
		foreach (IOTGroupedNode componentNode in componentsNode)
		{
			PartComponentRules partComponentRules = s.Read<PartComponentRules>(componentNode);
			// Only children with a physical component are accepted; any other type stops the whole
			// read.
			if (!partComponentRules.HasPhysicalComponent)
			{
				throw new DeserializeException("ToggledComponents is not compatible with components of type '" + partComponentRules.GetType().Name + "'.");
			}
			partComponentRules.ID = new ID<PartComponentRules>(componentNode.Name);
			Components.Add(partComponentRules);
		}
	}

	/// <summary>
	/// Each child gets this rules' SerialID plus a dot as its prefix, so child IDs nest under the
	/// parent.
	/// </summary>
	public override void SetSerialID(string prefix = null)
	{
		base.SetSerialID(prefix);
		foreach (PartComponentRules component in Components)
		{
			component.SetSerialID(SerialID + ".");
		}
	}

	public override PartComponent CreateComponent()
	{
		return new PartToggledComponents(this);
	}

	/// <summary>
	/// Yields every child's sprites whatever the toggle state, so all of them are available.
	/// </summary>
	public override IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
	{
		foreach (PartComponentRules component in Components)
		{
			foreach (AtlasSprite atlasSprite in component.GetAtlasSprites(layerID))
			{
				yield return atlasSprite;
			}
		}
	}

	/// <summary>
	/// Throws on null arguments or a missing toggle ID. A toggle without blueprint support counts
	/// as on, with Invert ignored. Otherwise the answer is inverted by Invert, for example a
	/// blueprint toggle on with Invert set gives false.
	/// </summary>
	public bool IsBlueprintToggleOn(PartRules partRules, Func<ID<PartToggleGuiRules>, int> getToggleMode)
	{
		if (partRules == null)
		{
			throw new ArgumentNullException("partRules");
		}
		if (getToggleMode == null)
		{
			throw new ArgumentNullException("getToggleMode");
		}
		if (!partRules.ComponentsByID.TryGetValue(Toggle, out var toggleRules))
		{
			throw new InvalidOperationException($"Part {partRules.ID} has no component {Toggle}");
		}
		if (!(toggleRules is IBlueprintComponentToggle blueprintComponentToggle))
		{
			return true;
		}
		return blueprintComponentToggle.IsBlueprintToggleOn(partRules, getToggleMode) != Invert;
	}

	/// <summary>
	/// Only children marked drawable in blueprints are drawn, each with the same arguments.
	/// </summary>
	public override void DrawBlueprint(PartRules partRules, Vector2 topLeft, float radians, int rot, bool valid, bool isAtCursor, Func<IntVector2, PartRectType, PartInfo?> getPartAt, Func<ID<PartToggleGuiRules>, int> getToggleMode)
	{
		if (!IncludeInBlueprints || !IsBlueprintToggleOn(partRules, getToggleMode))
		{
			return;
		}
		foreach (PartComponentRules component in Components)
		{
			if (component.IsBlueprintDrawable)
			{
				component.DrawBlueprint(partRules, topLeft, radians, rot, valid, isAtCursor, getPartAt, getToggleMode);
			}
		}
	}
}
