using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Blueprints.Buffs;
using Garvetix.Ships.Blueprints.Stats;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Blueprints
{
	/// <summary>
	/// Manages the planned parts of one ship: keeps each matched or unmatched against the built
	/// parts, keeps the cells the planned parts forbid building on (their prohibited zones), and
	/// tracks which planned parts are invalid.
	/// </summary>
	internal class BlueprintPartsManager : CommonBasePartsManager<BlueprintPart>
	{
		public interface IBlueprintPartMethods
		{
			void UpdateValidity(Ship ship);
			void ClearInvalidReasons();
			void OnMatched(Part matchingPart);
			void OnUnmatched();
		}

		/// <summary>
		/// Raised each time a planned part starts forbidding a cell; a cell two parts forbid is
		/// raised twice.
		/// </summary>
		public event Action<IntVector2> ProhibitedCellAdded;

		/// <summary>
		/// Raised each time a planned part stops forbidding a cell.
		/// </summary>
		public event Action<IntVector2> ProhibitedCellRemoved;

		/// <summary>
		/// Whether every planned part was valid at the last <see cref="UpdateValidity"/>.
		/// </summary>
		public bool IsValid { get; private set; } = true;

		/// <summary>
		/// Whether parts are being placed only to see if they would be valid; their lightweight
		/// components alone are made then.
		/// </summary>
		public bool IsDoingTempValidityCheckUpdate { get; private set; }

		public ICollection<BlueprintPart> InvalidParts { get; }

		/// <summary>
		/// Planned parts with no built part at their place.
		/// </summary>
		public ICollection<BlueprintPart> UnmatchedParts { get; }

		readonly HashSet<BlueprintPart> _invalidParts = new HashSet<BlueprintPart>();
		readonly HashSet<BlueprintPart> _unmatchedParts = new HashSet<BlueprintPart>();
		readonly Dictionary<BuffType, BuffManager<BlueprintPartBuffProvider, BlueprintPart>> _buffManagers = new Dictionary<BuffType, BuffManager<BlueprintPartBuffProvider, BlueprintPart>>();

		// The planned parts forbidding each cell, and the cells whose drawing is hidden for now
		// (with how many references were hidden).
		readonly Dictionary<IntVector2, List<BlueprintPart>> _prohibitingParts = new Dictionary<IntVector2, List<BlueprintPart>>();
		readonly Dictionary<IntVector2, int> _hiddenProhibitedCells = new Dictionary<IntVector2, int>();

		bool _needsValidityCheck;

		/// <summary>
		/// Built part events are subscribed in OnShipComponentsCreated, as Ship.Parts may not exist
		/// yet.
		/// </summary>
		public BlueprintPartsManager(Ship ship)
		{
			if (ship == null) throw new ArgumentNullException(nameof(ship));

			UpdateBucket = UpdateBuckets.BlueprintPartsAndDoors;

			InvalidParts = _invalidParts.AsReadOnly();
			UnmatchedParts = _unmatchedParts.AsReadOnly();

			ship.ComponentsCreated += OnShipComponentsCreated;
			PartAdded += OnBlueprintPartAdded;
			PartRemoving += OnBlueprintPartRemoving;
		}

		#region Saving
		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null) throw new ArgumentNullException(nameof(writer));
			writer.WriteToPath("BlueprintParts", GetSaveData());
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null) throw new ArgumentNullException(nameof(reader));
			var saveData = reader.ReadFromPath<PartSaveData[]>("BlueprintParts");
			LoadSaveData(saveData, default);
		}

		/// <summary>
		/// Plans the parts of <paramref name="saveData"/>, each moved by <paramref name="offset"/>.
		/// A part ID the ship's rules do not know throws.
		/// </summary>
		public void LoadSaveData(PartSaveData[] saveData, IntVector2 offset)
		{
			if (saveData == null) throw new ArgumentNullException(nameof(saveData));
			foreach (var psd in saveData)
				CreateBlueprintPart(Ship.Rules.PartsByID[psd.ID], psd.Location + offset, psd.Rotation);
		}
		#endregion

		#region Adding and removing
		public BlueprintPart CreateBlueprintPart(PartRules rules, IntVector2 loc, int rot)
		{
			if (rules == null) throw new ArgumentNullException(nameof(rules));
			var part = new BlueprintPart(rules, loc, rot, IsDoingTempValidityCheckUpdate);
			AddPart(part);
			return part;
		}

		/// <summary>
		/// Plans again a part that was taken out of this plan (undoing and redoing local updates
		/// keeps the same objects).
		/// </summary>
		public void AddBlueprintPart(BlueprintPart part)
		{
			if (part == null) throw new ArgumentNullException(nameof(part));
			AddPart(part);
		}

		public void RemoveBlueprintPart(BlueprintPart part)
		{
			if (part == null) throw new ArgumentNullException(nameof(part));
			RemovePart(part);
		}

		public void Clear()
		{
			// One part per pass through RemoveBlueprintPart, so each removal raises PartRemoving
			// and gives back its prohibited cells.
			while (Count > 0)
				RemoveBlueprintPart(this[Count - 1]);
		}

		protected override bool IsDoingTempLightweightUpdate() => IsDoingTempValidityCheckUpdate;
		#endregion

		#region Lookups
		/// <summary>
		/// The planned part at the place of built part <paramref name="part"/>, or <c>null</c>.
		/// </summary>
		public BlueprintPart GetMatchingBlueprintPart(Part part)
		{
			if (part == null) throw new ArgumentNullException(nameof(part));
			return GetExactPart(part.Rules, part.Location, part.Rotation);
		}

		/// <summary>
		/// The totals a stat bar of <paramref name="rules"/> shows for the planned parts: the
		/// first value of each part's recommended stat summed as the ideal, and of its provided
		/// stat as the provided amount (a part that names the stat neither in its own stats nor
		/// through the stat's built-in default adds nothing).
		/// </summary>
		public UIStatTotals GetStatTotals(StatBarRules rules)
		{
			if (rules == null) throw new ArgumentNullException(nameof(rules));
			var totals = new UIStatTotals();
			foreach (var part in this)
			{
				totals.Ideal += GetStatValue(part.Rules, rules.RecommendedStat);
				totals.Provided += GetStatValue(part.Rules, rules.ProvidedStat);
			}
			return totals;

			static float GetStatValue(PartRules partRules, ID<PartStatRules>? statID)
			{
				if (statID is not { } id)
					return 0f;
				if (partRules.Stats != null && partRules.Stats.TryGetValue(id, out PartStatValues stat)
					|| GameApp.Rules.Game.GameGui.PartStats.FirstOrDefault(s => s.ID == id) is { } statRules
						&& statRules.TryGetDefaultBuiltinStatValues(partRules, out stat))
					return stat != null && stat.Values.Length > 0 ? stat.Values[0] : 0f;
				return 0f;
			}
		}

		public BuffManager<BlueprintPartBuffProvider, BlueprintPart> GetBuffManager(BuffType buffType)
		{
			if (buffType == null) throw new ArgumentNullException(nameof(buffType));
			if (!_buffManagers.TryGetValue(buffType, out var manager))
				_buffManagers.Add(buffType, manager = new BuffManager<BlueprintPartBuffProvider, BlueprintPart>(buffType));
			return manager;
		}

		/// <summary>
		/// How many more parts of <paramref name="categories"/> the ship's rules allow: the least
		/// room left in any of them (int.MaxValue when none is capped). Below zero when the plan has
		/// too many.
		/// </summary>
		public int CategorySlotsRemaining(IEnumerable<ID<PartCategory>> categories)
		{
			if (categories == null) throw new ArgumentNullException(nameof(categories));
			int remaining = int.MaxValue;
			foreach (var category in categories)
			{
				if (Ship.Rules.CategoryMaximums.TryGetValue(category, out int max))
					remaining = Math.Min(remaining, max - CountPartsInCategory(category));
			}
			return remaining;
		}

		/// <summary>
		/// How many planned parts touch <paramref name="cell"/> by the sides or corners in
		/// <paramref name="adjacency"/>.
		/// </summary>
		public int CountPartsAdjacentTo(IntVector2 cell, PartRectType rectToCheck, AdjacencyFlags adjacency)
			=> GetAdjacentParts(new IntRect(cell, 1, 1), rectToCheck, adjacency).Count();
		#endregion

		#region Prohibited zones
		public bool IsProhibitedAt(IntVector2 cell) => _prohibitingParts.ContainsKey(cell);

		/// <summary>
		/// Whether any planned part forbids any cell of <paramref name="rect"/>.
		/// </summary>
		public bool IsProhibitedAt(IntRect rect)
		{
			foreach (IntVector2 cell in rect.GetCells())
			{
				if (_prohibitingParts.ContainsKey(cell))
					return true;
			}
			return false;
		}

		/// <summary>
		/// The planned parts that forbid building on <paramref name="cell"/>.
		/// </summary>
		public IEnumerable<BlueprintPart> GetPartsCausingProhibition(IntVector2 cell)
			=> _prohibitingParts.TryGetValue(cell, out var parts) ? parts : Enumerable.Empty<BlueprintPart>();

		/// <summary>
		/// Hides the prohibited zone drawn at <paramref name="cell"/> (for flashing a part) until
		/// <see cref="RestoreTemporarilyRemovedProhibitedZone"/>; the zone still forbids building.
		/// </summary>
		public void TemporarilyRemoveProhibitedZone(IntVector2 cell)
		{
			if (_hiddenProhibitedCells.ContainsKey(cell) || !_prohibitingParts.TryGetValue(cell, out var parts))
				return;
			_hiddenProhibitedCells.Add(cell, parts.Count);
			for (int i = 0; i < parts.Count; i++)
				ProhibitedCellRemoved?.Invoke(cell);
		}

		public void RestoreTemporarilyRemovedProhibitedZone(IntVector2 cell)
		{
			if (!_hiddenProhibitedCells.Remove(cell, out int hidden))
				return;
			for (int i = 0; i < hidden; i++)
				ProhibitedCellAdded?.Invoke(cell);
		}

		void AddProhibitedCells(BlueprintPart part)
		{
			foreach (IntVector2 cell in part.Rules.GetProhibitedCells(part.Location, part.Rotation))
			{
				if (!_prohibitingParts.TryGetValue(cell, out var parts))
					_prohibitingParts.Add(cell, parts = new List<BlueprintPart>());
				parts.Add(part);
				if (_hiddenProhibitedCells.ContainsKey(cell))
					_hiddenProhibitedCells[cell]++;
				else
					ProhibitedCellAdded?.Invoke(cell);
			}
		}

		void RemoveProhibitedCells(BlueprintPart part)
		{
			foreach (IntVector2 cell in part.Rules.GetProhibitedCells(part.Location, part.Rotation))
			{
				if (!_prohibitingParts.TryGetValue(cell, out var parts) || !parts.Remove(part))
					continue;
				if (parts.Count == 0)
					_prohibitingParts.Remove(cell);
				if (_hiddenProhibitedCells.TryGetValue(cell, out int hidden))
				{
					// A hidden reference is given back without being drawn again.
					if (hidden <= 1)
						_hiddenProhibitedCells.Remove(cell);
					else
						_hiddenProhibitedCells[cell] = hidden - 1;
				}
				else
				{
					ProhibitedCellRemoved?.Invoke(cell);
				}
			}
		}
		#endregion

		#region Validity
		/// <summary>
		/// Has every planned part checked again at the next <see cref="UpdateValidity"/>, for a
		/// change that can make parts valid or invalid without any part being added or removed (new
		/// rules, technology).
		/// </summary>
		public void FlagAllForValidityUpdate() => _needsValidityCheck = true;

		/// <summary>
		/// Checks every planned part again when a part was added or removed (or all were flagged)
		/// since the last check; otherwise returns the cached result.
		/// </summary>
		public bool UpdateValidity()
		{
			if (_needsValidityCheck)
			{
				// Contiguity first, as the parts' checks read it.
				Ship.BlueprintContiguity.UpdateContiguity();

				IsValid = true;
				_invalidParts.Clear();
				foreach (BlueprintPart part in this)
				{
					((IBlueprintPartMethods)part).UpdateValidity(Ship);
					if (!part.IsValid)
					{
						_invalidParts.Add(part);
						IsValid = false;
					}
				}
				_needsValidityCheck = false;
			}
			return IsValid;
		}

		protected override void Update(SceneRoot root)
		{
			UpdateValidity();
		}
		#endregion

		#region Matching built parts
		void OnShipComponentsCreated(object sender, EventArgs e)
		{
			Ship.Parts.PartAdded += OnPhysicalPartAdded;
			Ship.Parts.PartRemoving += OnPhysicalPartRemoving;
		}

		void OnPhysicalPartAdded(Part part)
		{
			// A built part with no planned counterpart is ignored here.
			var blueprintPart = GetMatchingBlueprintPart(part);
			if (blueprintPart != null)
			{
				_unmatchedParts.Remove(blueprintPart);
				((IBlueprintPartMethods)blueprintPart).OnMatched(part);
				// A part that cannot be built is valid only while it is built.
				_needsValidityCheck = true;
			}
		}

		void OnPhysicalPartRemoving(Part part)
		{
			var blueprintPart = GetMatchingBlueprintPart(part);
			if (blueprintPart != null)
			{
				_unmatchedParts.Add(blueprintPart);
				((IBlueprintPartMethods)blueprintPart).OnUnmatched();
				_needsValidityCheck = true;
			}
		}

		void OnBlueprintPartAdded(BlueprintPart blueprintPart)
		{
			var matchingPart = Ship.Parts?.GetExactPart(blueprintPart.Rules, blueprintPart.Location, blueprintPart.Rotation);
			if (matchingPart == null)
			{
				_unmatchedParts.Add(blueprintPart);
				((IBlueprintPartMethods)blueprintPart).OnUnmatched();
			}
			else
			{
				((IBlueprintPartMethods)blueprintPart).OnMatched(matchingPart);
			}
			AddProhibitedCells(blueprintPart);
			_needsValidityCheck = true;
		}

		void OnBlueprintPartRemoving(BlueprintPart blueprintPart)
		{
			// Dropped from both sets, so a removed part cannot keep the plan invalid or unmatched.
			_unmatchedParts.Remove(blueprintPart);
			_invalidParts.Remove(blueprintPart);
			((IBlueprintPartMethods)blueprintPart).ClearInvalidReasons();
			RemoveProhibitedCells(blueprintPart);
			_needsValidityCheck = true;
		}
		#endregion
	}
}
