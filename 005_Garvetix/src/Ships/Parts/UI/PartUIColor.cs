/*
 * Holds a clamped color for a part component and indexes each instance by color ID, both on its
 * part and in a list per ID on its ship. When the rules ask for it, colors that differ from the
 * default are persisted in the ship's metadata. The part index allows one instance per color ID,
 * because a second Add with the same ID throws. On attach, the instance joins the ship index first
 * and then takes any saved color through the normal setter.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts.Graphics;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.UI
{
	internal class PartUIColor : OperationalPartComponent, IPartComponentColor
	{
		private static readonly ConditionalWeakTable<Part, Dictionary<ID<PartColorGuiRules>, PartUIColor>> s_partUIColors = new ConditionalWeakTable<Part, Dictionary<ID<PartColorGuiRules>, PartUIColor>>();

		private static readonly ConditionalWeakTable<Ship, Dictionary<ID<PartColorGuiRules>, List<PartUIColor>>> s_shipUIColors = new ConditionalWeakTable<Ship, Dictionary<ID<PartColorGuiRules>, List<PartUIColor>>>();

		private Color p_color;

		public PartUIColorRules Rules
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return Unsafe.As<PartUIColorRules>(base.Rules);
			}
		}

		[Serialize(Optional = true)]
		public Color Color
		{
			get
			{
				return p_color;
			}
			set
			{
				// Clamping runs before the comparison, so two inputs that clamp to the same color
				// count as no change: no event and no metadata write.
				value = value.ClampToNormal();
				if (!value.Equals(ref p_color))
				{
					p_color = value;
					// Without a ship there is no metadata to write; the field and the event still
					// update.
					if (base.Ship != null && Rules.RememberValue)
					{
						var key = (new PartSaveData(this.Part), Rules.ColorID);
						// A value equal to Rules.Default removes its entry, so the metadata keeps
						// only colors that differ from the default.
						if (value.Equals(ref Rules.Default))
						{
							base.Ship.Metadata.PartUIColorValues.Remove(key);
						}
						else
						{
							base.Ship.Metadata.PartUIColorValues[key] = value;
						}
					}
					this.ColorChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public override bool HasSaveState => true;

		public event EventHandler<EventArgs> ColorChanged;

		public PartUIColor(PartUIColorRules rules) : base(rules)
		{
			// Assigning through the setter means the stored default is clamped too.
			Color = rules.Default;
		}

		public static PartUIColor GetOnPart(Part part, ID<PartColorGuiRules> colorID)
		{
			if (part == null)
			{
				throw new ArgumentNullException("part");
			}
			if (s_partUIColors.TryGetValue(part, out var indexedColors) && indexedColors.TryGetValue(colorID, out var color))
			{
				return color;
			}
			return null;
		}

		public static void GetAllOnShip(Ship ship, ID<PartColorGuiRules> colorID, ICollection<PartUIColor> colors)
		{
			if (ship == null)
			{
				throw new ArgumentNullException("ship");
			}
			if (colors == null)
			{
				throw new ArgumentNullException("colors");
			}
			if (s_shipUIColors.TryGetValue(ship, out var indexedColors) && indexedColors.TryGetValue(colorID, out var colorList))
			{
				for (int i = 0; i < colorList.Count; i++)
				{
					// Appends to colors without clearing it, so a caller can gather into an
					// existing collection.
					colors.Add(colorList[i]);
				}
			}
		}

		protected sealed override void OnAddedToPart2(Part part)
		{
			Dictionary<ID<PartColorGuiRules>, PartUIColor> indexedColors = s_partUIColors.GetValue(part, (Part _) => new Dictionary<ID<PartColorGuiRules>, PartUIColor>());
			indexedColors.Add(Rules.ColorID, this);
		}

		protected sealed override void OnRemovedFromPart2(Part part)
		{
			if (!s_partUIColors.TryGetValue(part, out var indexedColors) || !indexedColors.Remove(Rules.ColorID))
			{
				throw new InvalidOperationException("Wasn't associated with the part.");
			}
		}

		protected sealed override void OnPartAttaching(Ship ship)
		{
			Dictionary<ID<PartColorGuiRules>, List<PartUIColor>> indexedColors = s_shipUIColors.GetValue(ship, (Ship _) => new Dictionary<ID<PartColorGuiRules>, List<PartUIColor>>());
			if (!indexedColors.TryGetValue(Rules.ColorID, out var colorList))
			{
				indexedColors.Add(Rules.ColorID, colorList = new List<PartUIColor>());
			}
			colorList.Add(this);
			if (Rules.RememberValue && ship.Metadata.PartUIColorValues.TryGetValue((new PartSaveData(this.Part), Rules.ColorID), out Color savedColor))
			{
				Color = savedColor;
			}
		}

		protected sealed override void OnPartDetached(Ship ship)
		{
			if (!s_shipUIColors.TryGetValue(ship, out var indexedColors) || !indexedColors.TryGetValue(Rules.ColorID, out var colorList) || !colorList.Remove(this))
			{
				throw new InvalidOperationException("Wasn't associated with the ship.");
			}
			// Removing the empty list makes the ID absent from the ship's index again.
			if (colorList.Count == 0)
			{
				indexedColors.Remove(Rules.ColorID);
			}
		}
	}
}
