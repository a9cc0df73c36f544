/*
 * Holds the rules for one resource type, read from serialized data by the reflective reader, and
 * turns quantities into display text and nugget sprites. The constructor fills the marked fields
 * and checks that a stackable type names a flex-grid priority key. It then registers itself in a
 * dictionary shared by the current serialization operation and loads nugget sprites from one of
 * three alternative keys. When an icon exists, the constructor adds it to the text asset library
 * so cost strings can embed it inline. GetBaseResourceQuad and GetAtlasSprite share one
 * calculation that maps a quantity onto a two-level array.
 */
using System;
using System.Collections.Generic;
using Halfling.Serialization.Generic;
using Garvetix.Data;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Resources;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class ResourceRules
{
	public static readonly ID<ResourceRules> Stackable = new ID<ResourceRules>("__stackable");

	[Serialize]
	[PortableHash]
	public ID<ResourceRules> ID;

	[Serialize]
	public KeyString NameKey;

	[Serialize(Optional = true)]
	public KeyString? PluralNameKey;

	[Serialize(Optional = true)]
	public KeyString? DescriptionKey;

	[Serialize(Optional = true)]
	[PortableHash]
	public int BuyPrice;

	[Serialize(Optional = true)]
	[PortableHash]
	public int? SellPrice;

	[Serialize(Optional = true)]
	public ISprite? Icon;

	[Serialize(Optional = true)]
	public float IconButtonVerticalOffset;

	[Serialize(Optional = true)]
	public ISprite? Overlay;

	[Serialize(Optional = true)]
	[PortableHash]
	public int MaxStackSize;

	[Serialize(Optional = true)]
	[PortableHash]
	public int MaxPerNugget = 1;

	/// <summary>
	/// This field has no serialize attribute. The constructor sets it from whichever sprite key is
	/// present, and it stays null if none is.
	/// </summary>
	public readonly AtlasSprite[][] NuggetSprites;

	[Serialize(Optional = true)]
	public AtlasSprite[]? StackSprites;

	[Serialize(Optional = true)]
	[PortableHash]
	public float CarrySpeed = 1f;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool ReturnToStorage = true;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool LoseExcessOnDelivery;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? StackReceiveMediaEffects;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? StackPickupMediaEffects;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? NuggetPickupMediaEffects;

	[Serialize(Optional = true)]
	[PortableHash]
	public MultiHitEffectRules? DeathHitEffects;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? DeathMediaEffects;

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartComponentRules> FlexGridPriorityKey;

	[Serialize(Optional = true)]
	[PortableHash]
	public int FlexGridDefaultPriority = 1;

	/// <summary>
	/// The field is readonly and already created, so the reader fills its contents in place. With
	/// no data, every rate keeps its default.
	/// </summary>
	[Serialize(Optional = true, ReadContentOnly = true)]
	[PortableHash]
	public readonly NuggetDropRates DropRates = new NuggetDropRates();

	/// <summary>
	/// A type is stackable only when MaxStackSize is above zero. StackCost prices a full stack: for
	/// example, 20 per stack at 5 each gives 100.
	/// </summary>
	public bool IsStackable => MaxStackSize > 0;

	public int StackCost => MaxStackSize * BuyPrice;

	/// <summary>
	/// The outer length splits 1..MaxPerNugget into equal ranges, and each inner array splits its
	/// range further. This class never assigns it.
	/// </summary>
	public CrewQuadStatic[][] BaseResourceQuads;

	public string? TextIconName { get; }

	/// <summary>
	/// This is null when no icon was registered. The string helpers then concatenate null, which
	/// leaves just the number.
	/// </summary>
	public string? TextIconXml
	{
		get
		{
			if (TextIconName == null)
			{
				return null;
			}
			return "<img name='" + TextIconName + "'/>";
		}
	}

	[Serialize(Optional = true)]
	public float QuantityDisplayDivisor = 1f;

	[Serialize(Optional = true)]
	public string QuantityDisplayFormat = "n0";

	[Serialize(Optional = true)]
	public int ResourcesPerStackSprite = 1;

	[GenericConstructor]
	public ResourceRules(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);
		// This runs after reading, so a default key means it was absent. A stackable type without
		// a key is rejected.
		if (IsStackable && FlexGridPriorityKey == default(ID<PartComponentRules>))
		{
			throw new InvalidOperationException($"Resource type {ID} is stackable (MaxStackSize > 0) but does not specify a FlexGridPriorityKey.");
		}
		// The dictionary belongs to the current serialization operation and is locked while it is
		// checked and updated. A second type with the same ID fails the read.
		Dictionary<ID<ResourceRules>, ResourceRules> customObject = SerialState.CurrentOperation.GetCustomObject<Dictionary<ID<ResourceRules>, ResourceRules>>();
		lock (customObject)
		{
			if (customObject.ContainsKey(ID))
			{
				throw new DeserializeException($"Duplicate resource ID '{ID}'.");
			}
			else
			{
				customObject.Add(ID, this);
			}
		}
		// The single sprite, flat array and nested array are alternatives checked in that order.
		// The first one present wins and is wrapped into the nested shape.
		if (reader.HasValueAt("NuggetSprite"))
		{
			AtlasSprite sprite = reader.ReadFromPath<AtlasSprite>("NuggetSprite");
			NuggetSprites = new AtlasSprite[1][] { new AtlasSprite[1] { sprite } };
		}
		else if (reader.HasValueAt("NuggetSprites"))
		{
			NuggetSprites = new AtlasSprite[1][] { reader.ReadFromPath<AtlasSprite[]>("NuggetSprites") };
		}
		else if (reader.HasValueAt("NestedNuggetSprites"))
		{
			NuggetSprites = reader.ReadFromPath<AtlasSprite[][]>("NestedNuggetSprites");
		}
		if (Icon != null)
		{
			// This image name is the one TextIconXml embeds, so the two must stay in step.
			TextIconName = $"resource.{ID}";
			Sprite sprite = new Sprite(Icon)
			{
				Size = Halfling.Geometry.Vector2.One
			};
			TextAssetLibrary.AddImage(TextIconName, sprite, true);
		}
	}

	public KeyString GetPluralNameKey()
	{
		return PluralNameKey ?? NameKey;
	}

	public string GetPluralName()
	{
		return GetPluralNameKey().Text;
	}

	/// <summary>
	/// quantity must lie in 1..MaxPerNugget, or an index goes negative or out of range. With
	/// MaxPerNugget 10 and two inner arrays of five, quantity 7 gives base index 6*2/10=1, range
	/// 5..10, and entry (7-5-1)*5/5=1; quantity 10 gives entry 4. The method returns a reference,
	/// so callers can change the quad in place.
	/// </summary>
	public ref CrewQuadStatic GetBaseResourceQuad(int quantity)
	{
		int baseQuadIndex = (quantity - 1) * BaseResourceQuads.Length / MaxPerNugget;
		int rangeStart = baseQuadIndex * MaxPerNugget / BaseResourceQuads.Length;
		int rangeEnd = (baseQuadIndex + 1) * MaxPerNugget / BaseResourceQuads.Length;
		int entryIndex = (quantity - rangeStart - 1) * BaseResourceQuads[baseQuadIndex].Length / (rangeEnd - rangeStart);
		return ref BaseResourceQuads[baseQuadIndex][entryIndex];
	}

	/// <summary>
	/// This uses the same index calculation, sized by BaseResourceQuads, so NuggetSprites must have
	/// the same shape for the index to land.
	/// </summary>
	public AtlasSprite GetAtlasSprite(int quantity)
	{
		int baseQuadIndex = (quantity - 1) * BaseResourceQuads.Length / MaxPerNugget;
		int rangeStart = baseQuadIndex * MaxPerNugget / BaseResourceQuads.Length;
		int rangeEnd = (baseQuadIndex + 1) * MaxPerNugget / BaseResourceQuads.Length;
		int entryIndex = (quantity - rangeStart - 1) * BaseResourceQuads[baseQuadIndex].Length / (rangeEnd - rangeStart);
		return NuggetSprites[baseQuadIndex][entryIndex];
	}

	public string GetXmlResourceString(int quantity)
	{
		return TextIconXml + quantity.ToString("n0");
	}

	/// <summary>
	/// A negative cost is a refund: for example, -150 shows as +150 in the refund colour.
	/// </summary>
	public string GetXmlResourceCostString(int cost)
	{
		if (cost < 0)
		{
			return WidgetRules.Instance.MoneyRefundTextColor.FormatWithXml(TextIconXml + "+" + (-cost).ToString("n0"));
		}
		return TextIconXml + cost.ToString("n0");
	}

	public string GetXmlResourceCostString(int cost, int maxCost)
	{
		if (cost < 0)
		{
			return WidgetRules.Instance.MoneyRefundTextColor.FormatWithXml(TextIconXml + "+" + (-cost).ToString("n0"));
		}
		// A cost of zero is never flagged. For example, cost 300 with maxCost 250 shows in the
		// insufficient colour.
		if (cost != 0 && cost > maxCost)
		{
			return WidgetRules.Instance.InsufficientMoneyTextColor.FormatWithXml(TextIconXml + cost.ToString("n0"));
		}
		return TextIconXml + cost.ToString("n0");
	}

	public string GetTooltipValueText(SimRoot sim)
	{
		// LocalPlayerIndex is null when there is no game. Equal buy and sell values are shown
		// once; otherwise both appear through the localized format.
		int resourceBuyCost = sim.Mode.GetResourceBuyCost(ID, sim.Game?.LocalPlayerIndex);
		int resourceSellRefund = sim.Mode.GetResourceSellRefund(ID, sim.Game?.LocalPlayerIndex);
		if (resourceBuyCost == resourceSellRefund)
		{
			return resourceBuyCost.ToXmlCostString();
		}
		return Strings.FormatText("ResourcesBox/BuySellCostFmt", resourceBuyCost.ToXmlCostString(), resourceSellRefund.ToXmlCostString());
	}

	/// <summary>
	/// Each rate has a plain value and a Player-prefixed one. The Player values are nullable, so an
	/// omitted value can be told apart from zero.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	public class NuggetDropRates
	{
		[Serialize(Optional = true)]
		[PortableHash]
		public float PartDestroyed;

		[Serialize(Optional = true)]
		[PortableHash]
		public float? PlayerPartDestroyed;

		[Serialize(Optional = true)]
		[PortableHash]
		public float PartSalvaged;

		[Serialize(Optional = true)]
		[PortableHash]
		public float? PlayerPartSalvaged;

		[Serialize(Optional = true)]
		[PortableHash]
		public float StorageDestroyed;

		[Serialize(Optional = true)]
		[PortableHash]
		public float? PlayerStorageDestroyed;

		[Serialize(Optional = true)]
		[PortableHash]
		public float StorageSalvaged;

		[Serialize(Optional = true)]
		[PortableHash]
		public float? PlayerStorageSalvaged;

		[Serialize(Optional = true)]
		[PortableHash]
		public float? CrewKilled;

		[Serialize(Optional = true)]
		[PortableHash]
		public float? PlayerCrewKilled;

		[Serialize(Optional = true)]
		[PortableHash]
		public float PartRepairCost;

		[Serialize(Optional = true)]
		[PortableHash]
		public float? PlayerPartRepairCost;
	}
}
