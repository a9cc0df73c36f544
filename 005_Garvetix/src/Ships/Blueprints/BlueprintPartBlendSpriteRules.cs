using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Ships.Blueprints
{
	/// <summary>
	/// Describes how and under what conditions to autoblend a part in a blueprint.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class BlueprintPartBlendSpriteRules
	{
		/// <summary>
		/// Applies this blend config only if the part is in this orientation.
		/// </summary>
		[Serialize(Optional = true)] public int? OnlyWithRotation = null;

		/// <summary>
		/// Forces the sprite to this location.
		/// </summary>
		[Serialize(Optional = true)] public Vector2D Location;

		/// <summary>
		/// All possible sprites onto which the part can blend. Lower indices get priority when there are multiple valid
		/// choices.
		/// </summary>
		[Serialize] public AmbiguousBlendSprite[] AmbiguousSprites;

		/// <summary>
		/// Defines the list of categories with which this part can blend. If null then the part can blend with any
		/// category if any other constraints match.
		/// </summary>
		[Serialize(Optional = true)] public PartCategory[] BlendsWithCategories = null;

		/// <summary>
		/// Defines which rect to use for checking blend conditions on each neighbouring cell.
		/// </summary>
		[Serialize(Optional = true)] public PartRectType BlendCheckRectType = default;

		/// <summary>
		/// The sprites configuration isn't fully defined for a part by default. This option allows undefined sit codes
		/// when building the sprite lookup.
		/// </summary>
		[Serialize(Optional = true)] public bool AllowUndefinedBlendSprites = false;

		/// <summary>
		/// If true, part can only be blended with neighbours that are connected through the external or corner walls.
		/// </summary>
		[Serialize(Optional = true)] public bool RequireExternalWallsToBlend = false;

		/// <summary>
		/// If specified, the blend behaves as if the part is placed from this cell offset instead.
		/// </summary>
		[Serialize(Optional = true)] public IntVector2D CellOffset;

		/// <summary>
		/// Built lazily on first lookup and never rebuilt, so later edits to AmbiguousSprites or
		/// AllowUndefinedBlendSprites have no effect afterwards.
		/// </summary>
		private Dictionary<byte, UnambiguousBlendSprite> _unambiguousSprites;

		/// <summary>
		/// Assuming the config is configured correctly, this method will find the exact sprite for the specified
		/// sit code based on the ambiguous config in the config file.
		/// </summary>
		/// <param name="sitCode">
		/// The sit code specifying with which neighbours the part is blending.
		/// </param>
		public UnambiguousBlendSprite GetUnambiguousSprite(byte sitCode)
		{
			// The first call fills the whole table at once.
			if (_unambiguousSprites == null)
			{
				_unambiguousSprites = new Dictionary<byte, UnambiguousBlendSprite>();
				AmbiguousBlendSprite.CreateUnambiguousSprites(AmbiguousSprites, _unambiguousSprites,
					AllowUndefinedBlendSprites);
			}

			// A sit code with no entry throws KeyNotFoundException instead of falling back to a
			// default sprite.
			return _unambiguousSprites[sitCode];
		}

		/// <summary>
		/// Returns all possible sprites of all damage levels.
		/// </summary>
		/// <returns>The atlas sprites.</returns>
		public IEnumerable<AtlasSprite> GetAtlasSprites()
		{
			// Yields every damage level of every configured sprite, whatever sit codes they cover,
			// so each one can be loaded ahead of time.
			foreach (var unambigSprite in AmbiguousSprites)
				foreach (var damageStateSprite in unambigSprite.DamageLevels)
					yield return damageStateSprite;
		}

		/// <summary>
		/// Calculates the sit code for a part placed at the specified location using the specified blend rules.
		/// </summary>
		/// <param name="loc">Location of the part to check for.</param>
		/// <param name="getPartAt">Delegate for getting what part is placed at a specific cell.</param>
		/// <returns>The sit code.</returns>
		public byte CalculateSitCode(IntVector2D loc, Func<IntVector2D, PartRectType, PartInfo?> getPartAt)
		{
			// This must give the same bit layout as the sit code computed for a placed part, so
			// both agree on which sprite to use.
			if (getPartAt == null)
				throw new ArgumentNullException(nameof(getPartAt));

			byte sitCode = 0;

			// The offset is applied before the neighbour cells are worked out, for example loc
			// (3,4) with CellOffset (0,1) checks around (3,5).
			loc += CellOffset;

			if (CanBlendWith(loc + new IntVector2D(-1, -1), AdjacencyFlags.BottomRight, getPartAt))
				sitCode |= 0x1 << 7;
			if (CanBlendWith(loc + new IntVector2D(0, -1), AdjacencyFlags.Bottom, getPartAt))
				sitCode |= 0x1 << 6;
			if (CanBlendWith(loc + new IntVector2D(1, -1), AdjacencyFlags.BottomLeft, getPartAt))
				sitCode |= 0x1 << 5;
			if (CanBlendWith(loc + new IntVector2D(1, 0), AdjacencyFlags.Left, getPartAt))
				sitCode |= 0x1 << 4;
			if (CanBlendWith(loc + new IntVector2D(1, 1), AdjacencyFlags.TopLeft, getPartAt))
				sitCode |= 0x1 << 3;
			if (CanBlendWith(loc + new IntVector2D(0, 1), AdjacencyFlags.Top, getPartAt))
				sitCode |= 0x1 << 2;
			if (CanBlendWith(loc + new IntVector2D(-1, 1), AdjacencyFlags.TopRight, getPartAt))
				sitCode |= 0x1 << 1;
			if (CanBlendWith(loc + new IntVector2D(-1, 0), AdjacencyFlags.Right, getPartAt))
				sitCode |= 0x1 << 0;

			return sitCode;
		}

		/// Determines if blend will succeed for a part placed in this spot based on the rules specified in this
		/// instance using
		/// the specified delegate for getting info on what parts are placed at what cells.
		public bool CanBlendWith(IntVector2D cell, AdjacencyFlags checkWalls,
			Func<IntVector2D, PartRectType, PartInfo?> getPartAt)
		{
			// A null result from the delegate means the cell is empty, and an empty cell never
			// blends.
			var adjacentPart = getPartAt(cell, BlendCheckRectType);
			if (!adjacentPart.HasValue)
				return false;

			if (RequireExternalWallsToBlend)
			{
				var extWalls = adjacentPart.Value.Rules.GetExternalWalls(cell, adjacentPart.Value.Location,
					adjacentPart.Value.Rotation);
				// Every flag requested in checkWalls must be present; one missing flag is enough
				// to stop the blend.
				if ((extWalls & checkWalls) != checkWalls)
					return false;
			}

			return BlendsWithCategories == null
				|| adjacentPart.Value.Rules.TypeCategories.Any(c => BlendsWithCategories.Contains(c));
		}
	}
}
