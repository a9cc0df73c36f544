using System;
using Garvetix.Data;
using Halfling;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts
{
	/// <summary>
	/// Moving between a part's own (rules-relative) space and ship space. A part at location loc
	/// with rotation rot (quarter turns clockwise) covers GetRect(loc, rot); rules space is the
	/// unrotated part with its top-left corner at the origin. Cells are mapped as
	/// RulesToRotatedCell does; points and rect corners are mapped the same way without the cell
	/// offset, so that a cell's center goes to the center of the cell it maps to.
	/// </summary>
	partial class PartRules
	{
		/// <summary>
		/// Text form of <see cref="ID"/>.
		/// </summary>
		public string IDString => ID.ToString();

		/// <summary>
		/// Whether <paramref name="id"/> names this part, by its ID or one of its other IDs.
		/// </summary>
		public bool MatchesID(ID<PartRules>? id)
		{
			if (id is not { } value)
				return false;
			return value == ID || (OtherIDs != null && Array.IndexOf(OtherIDs, value) >= 0);
		}

		/// <summary>
		/// The ship-space cells the part's physical rect covers; the whole part when it has none.
		/// </summary>
		public IntRect GetPhysicalRect(IntVector2 loc, int rot)
		{
			if (PhysicalRect == null)
				return GetRect(loc, rot);
			return GetShipRelativeRect(PhysicalRect.Value, loc, rot);
		}

		/// <summary>
		/// The ship cell of the part's rules-relative cell <paramref name="rulesRelativeCell"/>.
		/// </summary>
		public IntVector2 GetShipRelativeCell(IntVector2 rulesRelativeCell, IntVector2 partLoc, int partRot)
		{
			return RulesToRotatedCell(rulesRelativeCell, partRot) + partLoc;
		}

		/// <summary>
		/// As <see cref="GetShipRelativeCell(IntVector2, IntVector2, int)"/>, the cell first
		/// mirrored across the part's width when the part is flipped.
		/// </summary>
		public IntVector2 GetShipRelativeCell(IntVector2 rulesRelativeCell, IntVector2 partLoc, int partRot, bool flipX)
			=> GetShipRelativeCell(flipX
				? new IntVector2(Size.X - 1 - rulesRelativeCell.X, rulesRelativeCell.Y)
				: rulesRelativeCell, partLoc, partRot);

		/// <summary>
		/// The rules-relative cell of ship cell <paramref name="shipRelativeCell"/>.
		/// </summary>
		public IntVector2 GetRulesRelativeCell(IntVector2 shipRelativeCell, IntVector2 partLoc, int partRot)
		{
			return RotatedToRulesCell(shipRelativeCell - partLoc, partRot);
		}

		/// <summary>
		/// The ship-space rect of a rules-relative rect.
		/// </summary>
		/// <summary>
		/// As <see cref="GetShipRelativeRect(IntRect, IntVector2, int)"/>, the rect first mirrored
		/// across the part's width when the part is flipped.
		/// </summary>
		public IntRect GetShipRelativeRect(IntRect rulesRelativeRect, IntVector2 partLoc, int partRot, bool flipX)
			=> GetShipRelativeRect(flipX
				? new IntRect(Size.X - rulesRelativeRect.Right, rulesRelativeRect.Y, rulesRelativeRect.Width, rulesRelativeRect.Height)
				: rulesRelativeRect, partLoc, partRot);

		public Rect GetShipRelativeRect(Rect rulesRelativeRect, IntVector2 partLoc, int partRot, bool flipX)
			=> GetShipRelativeRect(flipX
				? new Rect(Size.X - rulesRelativeRect.Right, rulesRelativeRect.Y, rulesRelativeRect.Width, rulesRelativeRect.Height)
				: rulesRelativeRect, partLoc, partRot);

		public IntRect GetShipRelativeRect(IntRect rulesRelativeRect, IntVector2 partLoc, int partRot)
		{
			IntVector2 a = RulesToRotatedCorner(rulesRelativeRect.TopLeft, partRot);
			IntVector2 b = RulesToRotatedCorner(rulesRelativeRect.BottomRight, partRot);
			return IntRect.BoundPoints(a, b) + partLoc;
		}

		/// <summary>
		/// The rules-relative rect of a ship-space rect.
		/// </summary>
		public IntRect GetRulesRelativeRect(IntRect shipRelativeRect, IntVector2 partLoc, int partRot)
		{
			IntVector2 a = RotatedToRulesCorner(shipRelativeRect.TopLeft - partLoc, partRot);
			IntVector2 b = RotatedToRulesCorner(shipRelativeRect.BottomRight - partLoc, partRot);
			return IntRect.BoundPoints(a, b);
		}

		/// <summary>
		/// The ship-space point of rules-relative point <paramref name="rulesRelativePoint"/>.
		/// </summary>
		public Vector2 TransformPointToShip(Vector2 rulesRelativePoint, IntVector2 partLoc, int partRot)
		{
			IntVector2 rotatedSize = GetSize(partRot);
			Vector2 p = rulesRelativePoint;
			Vector2 rotated;
			switch (Mathx.Abs(partRot % 4))
			{
				case 1:
					rotated = new Vector2(rotatedSize.X - p.Y, p.X);
					break;
				case 2:
					rotated = new Vector2(rotatedSize.X - p.X, rotatedSize.Y - p.Y);
					break;
				case 3:
					rotated = new Vector2(p.Y, rotatedSize.Y - p.X);
					break;
				default:
					rotated = p;
					break;
			}
			return rotated + partLoc.ToVector2();
		}

		/// <summary>
		/// Same as <see cref="TransformPointToShip"/>.
		/// </summary>
		public Vector2 GetShipRelativePoint(Vector2 rulesRelativePoint, IntVector2 partLoc, int partRot)
			=> TransformPointToShip(rulesRelativePoint, partLoc, partRot);

		/// <summary>
		/// The rules-relative point of ship-space point <paramref name="shipRelativePoint"/>; the
		/// inverse of <see cref="TransformPointToShip"/>.
		/// </summary>
		public Vector2 GetRulesRelativePoint(Vector2 shipRelativePoint, IntVector2 partLoc, int partRot)
		{
			Vector2 p = shipRelativePoint - partLoc.ToVector2();
			switch (Mathx.Abs(partRot % 4))
			{
				case 1:
					return new Vector2(p.Y, Size.Y - p.X);
				case 2:
					return new Vector2(Size.X - p.X, Size.Y - p.Y);
				case 3:
					return new Vector2(Size.X - p.Y, p.X);
				default:
					return p;
			}
		}

		/// <summary>
		/// A rect corner (a grid point, not a cell) turned into the rotated footprint.
		/// </summary>
		IntVector2 RulesToRotatedCorner(IntVector2 corner, int rot)
		{
			IntVector2 rotatedSize = GetSize(rot);
			switch (Mathx.Abs(rot % 4))
			{
				case 1:
					return new IntVector2(rotatedSize.X - corner.Y, corner.X);
				case 2:
					return new IntVector2(rotatedSize.X - corner.X, rotatedSize.Y - corner.Y);
				case 3:
					return new IntVector2(corner.Y, rotatedSize.Y - corner.X);
				default:
					return corner;
			}
		}

		/// <summary>
		/// Inverse of <see cref="RulesToRotatedCorner"/>.
		/// </summary>
		IntVector2 RotatedToRulesCorner(IntVector2 corner, int rot)
		{
			switch (Mathx.Abs(rot % 4))
			{
				case 1:
					return new IntVector2(corner.Y, Size.Y - corner.X);
				case 2:
					return new IntVector2(Size.X - corner.X, Size.Y - corner.Y);
				case 3:
					return new IntVector2(Size.X - corner.Y, corner.X);
				default:
					return corner;
			}
		}
	}
}
