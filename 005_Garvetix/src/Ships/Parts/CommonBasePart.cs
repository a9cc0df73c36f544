using Garvetix.Data;
using Garvetix.Game.Gui;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Crew;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Ships.Parts
{
	// Things all parts have in common, as opposed to BasePart which only stores the most fundemental tiles share.
	// Any part that's not just an Aura part should inherit from BasePart, but anything that isn't an Aura or a
	// Tile should inherit from CommonBasePart.

	abstract class CommonBasePart : ShipComponent, CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers, IGameObjectToolTip
	{
		/// <summary>
		/// Raised only through the explicit ICommonBasePartMembers calls at the end of the class,
		/// so code holding a plain CommonBasePart reference cannot fire it.
		/// </summary>
		public event Action<CommonBasePart> AdjacentPartAdded;
		public event Action<CommonBasePart> AdjacentPartRemoved;

		public PartRules Rules { get; }
		public IntVector2 Location { get; protected set; } // Aura blocks are allowed to set this.
		private int p_rotation;
		/// <summary>
		/// Stored as a count of quarter turns and kept within 0 to 3.
		/// </summary>
		public int Rotation
		{
			get
			{
				return p_rotation;
			}
			// Wraps any integer into 0..3 by adding or subtracting 4, so -1 becomes 3 and 5
			// becomes 1.
			private set
			{
				while (value < 0) value += 4;
				while (value >= 4) value -= 4;
				p_rotation = value;
			}
		}
		public abstract bool HasComponents { get; }
		/// <summary>
		/// Each rotation step adds 1.5707964 (π/2), so rotation 2 gives a direction of about π.
		/// </summary>
		public Direction Direction => new Direction(Rotation * 1.5707964f);
		public IntVector2 Size => Rules.GetSize(Rotation);
		public IntVector2 PhysicalSize => Rules.GetPhysicalSize(Rotation);
		/// <summary>
		/// Uses the physical rect rather than Rect; for example, a 2x3 physical rect with density
		/// 0.5 gives a mass of 3.
		/// </summary>
		public float Mass => Rules.GetPhysicalRect(Location, Rotation).Area * Rules.Density;
		public IntRect Rect => Rules.GetRect(Location, Rotation);
		/// <summary>
		/// A part is never flipped: mirroring picks another rotation or another part instead (see
		/// <see cref="PartInfo.MirrorX"/>).
		/// </summary>
		public bool FlipX => false;
		public IntRect PhysicalRect => Rules.GetPhysicalRect(Location, Rotation);
		public Vector2 LocalCenter => ((Halfling.Geometry.Rect)Rect).Center;
		public Vector2 LocalPhysicalCenter => ((Halfling.Geometry.Rect)PhysicalRect).Center;
		public Vector2 WorldCenter => Ship.TransformPointToWorld(LocalCenter);
		public Vector2 WorldPhysicalCenter => Ship.TransformPointToWorld(LocalPhysicalCenter);

		/// <summary>
		/// The rotation is checked before the wrapping setter runs, so a non-rotateable part given
		/// 4 throws even though 4 would wrap to 0.
		/// </summary>
		protected CommonBasePart(PartRules rules, IntVector2 loc, int rot)
		{
			if (rules == null) throw new ArgumentNullException(nameof(rules));
			if (!rules.IsRotateable && rot != 0) throw new InvalidOperationException($"Part is not rotateable but it was given a rotation of {rot}.");
			Rules = rules;
			Location = loc;
			Rotation = rot;
		}

		ITextProvider IGameObjectToolTip.ToolTipText => Rules.GetTooltipText();
		/// <summary>
		/// The rect is built with a zero direction because Rect already reflects Rotation; only the
		/// ship's own transform is applied.
		/// </summary>
		RotRect IGameObjectToolTip.WorldRect => Ship.TransformShapeToWorld(new RotRect((Halfling.Geometry.Rect)Rect, Direction.Zero));
		bool IGameObjectToolTip.IsValid => Game != null; // If our Game reference is null, this object has been destroyed.

		/// <summary>
		/// Lets callers pick between the normal and physical footprints; any other enum value
		/// throws instead of falling back.
		/// </summary>
		public IntRect GetRect(PartRectType rectType)
		{
			switch (rectType)
			{
				case PartRectType.Normal: return Rect;
				case PartRectType.Physical: return PhysicalRect;
				default: throw new NotSupportedException($"Unknown {nameof(PartRectType)} '{rectType}'.");
			}
		}
		/// <summary>
		/// The IntRect is returned directly and enumerated as the cells it covers.
		/// </summary>
		public IEnumerable<IntVector2> GetCells(PartRectType rectType = PartRectType.Normal)
			=> GetRect(rectType);
		public IEnumerable<IntVector2> GetAdjacentCells(PartRectType rectToCheck = PartRectType.Normal, AdjacencyFlags adjacency = AdjacencyFlags.Sides)
			=> GetRect(rectToCheck).GetAdjacentCells(adjacency);
		public IEnumerable<(IntVector2 cell, AdjacencyFlags adjacency)> GetAdjacentCellsWithAdjacency(PartRectType rectToCheck = PartRectType.Normal, AdjacencyFlags adjacency = AdjacencyFlags.Sides)
			=> GetRect(rectToCheck).GetAdjacentCellsWithAdjacency(adjacency);
		public IEnumerable<IntVector2> GetProhibitedCells() => Rules.GetProhibitedCells(Location, Rotation);
		public IEnumerable<IntRect> GetProhibitedRects() => Rules.GetProhibitedRects(Location, Rotation);

		/// <summary>
		/// The cell is expected to lie just outside this part's rect; a cell inside it throws when
		/// doors are checked.
		/// </summary>
		public bool IsWalledAgainst(CommonBasePart adjPart, IntVector2 cell, bool checkDoors = true)
		{
			if (adjPart == null) throw new ArgumentNullException(nameof(adjPart));
			// No wall exists against itself, or between two unwalled parts that are both external
			// or both internal.
			if (adjPart == this || (!Rules.IsWalled && !adjPart.Rules.IsWalled && Rules.IsExternal == adjPart.Rules.IsExternal))
				return false;
			if (checkDoors)
			{
				// The side of the rect the cell lies on picks the door direction pointing back
				// into this part: a cell left of the rect needs a door travelling Right, and a
				// cell above (smaller Y) needs one travelling Down.
				if (cell.X < Rect.Left)
					return !ShipHasDoorAt(cell, TravelDirection.Right);
				else if (cell.X >= Rect.Right)
					return !ShipHasDoorAt(cell, TravelDirection.Left);
				else if (cell.Y < Rect.Top)
					return !ShipHasDoorAt(cell, TravelDirection.Down);
				else if (cell.Y >= Rect.Bottom)
					return !ShipHasDoorAt(cell, TravelDirection.Up);
				else
					throw new Exception("Internal error: Specified cell was not expected.");
			}
			// Reached only when doors are ignored, so any walled pairing counts as a wall.
			return true;
		}
		/// <summary>
		/// Unlike the overload above, a cell inside this rect returns false here instead of
		/// throwing, because the Contains test runs first.
		/// </summary>
		public bool IsWalledAgainst(PartRules adjPart, IntVector2 cell, bool checkDoors = true)
		{
			if (adjPart == null) throw new ArgumentNullException(nameof(adjPart));
			if (!Rect.Contains(cell) && Rules.IsWalledAgainst(adjPart))
			{
				if (checkDoors)
				{
					if (cell.X < Rect.Left)
						return !ShipHasDoorAt(cell, TravelDirection.Right);
					else if (cell.X >= Rect.Right)
						return !ShipHasDoorAt(cell, TravelDirection.Left);
					else if (cell.Y < Rect.Top)
						return !ShipHasDoorAt(cell, TravelDirection.Down);
					else if (cell.Y >= Rect.Bottom)
						return !ShipHasDoorAt(cell, TravelDirection.Up);
					else
						throw new Exception("Internal error: Specified cell was not expected.");
				}
				return true;
			}
			return false;
		}
		public bool AllowsDoorAt(IntVector2 cell) => Rules.AllowsDoorAt(cell, Location, Rotation);
		public bool IsTravelBlocked(IntVector2 cell, TravelDirection dir) => Rules.IsTravelBlocked(cell, dir, Location, Rotation);

		/// <summary>
		/// Subclasses supply the ship's door lookup used by both IsWalledAgainst overloads.
		/// </summary>
		protected abstract bool ShipHasDoorAt(IntVector2 cell, TravelDirection dir);

		/// <summary>
		/// Membership is decided by comparing against a PartSaveData built from this part; a group
		/// with no entry gives false.
		/// </summary>
		public bool IsInControlGroup(int group)
			=> Ship.Metadata.PartControlGroups.TryGetValue(group, out var members) && members.Contains(new PartSaveData(this));

		public Vector2 TransformPointFromRules(Vector2 rulesPoint) => Rules.GetShipRelativePoint(rulesPoint, Location, Rotation);
		public Vector2 TransformPointToRules(Vector2 shipPoint) => Rules.GetRulesRelativePoint(shipPoint, Location, Rotation);
		/// <summary>
		/// Adds or removes the part's quarter turns, so a rules direction of 0 on a part with
		/// rotation 1 becomes π/2 in ship space.
		/// </summary>
		public Direction TransformRotationFromRules(Direction rulesRot) => rulesRot + Rotation * 1.5707964f;
		public Direction TransformRotationToRules(Direction shipRot) => shipRot - Rotation * 1.5707964f;

		public bool MatchesCategories(HashSet<ID<PartCategory>> categories)
		{
			if (categories == null) throw new ArgumentNullException(nameof(categories));
			// Returns true if any category is shared; an empty set always gives false.
			return categories.Overlaps(Rules.TypeCategories);
		}

		/// <summary>
		/// Doubled braces write literal braces, giving text such as {id; Location=...; Rotation=1}.
		/// </summary>
		public override string ToString() => $"{{{Rules.ID}; Location={Location}; Rotation={Rotation}}}";

		/// <summary>
		/// The ?. call makes raising the event with no subscribers do nothing.
		/// </summary>
		void CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers.OnAdjacentPartAdded(CommonBasePart adjPart) => AdjacentPartAdded?.Invoke(adjPart);
		void CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers.OnAdjacentPartRemoved(CommonBasePart adjPart) => AdjacentPartRemoved?.Invoke(adjPart);
	}
}
