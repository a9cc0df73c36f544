/*
 * Places copies of one part type on the selected ship's blueprint, either as a single part that
 * follows the cursor or as a set of tiles from the active tile brush. Each update finds the cursor
 * cell and picks a start cell for dragged shapes. It rebuilds the caller's part and door sets only
 * when the cursor cell, start cell, brush or restrict mode has changed. The rotate buttons change
 * the rotation and the grab offset together, and clear the cached cursor cell so the next update
 * rebuilds. Metadata given through SetPartMetadata is paired with every placed part, and whether a
 * brush is usable decides the overridden behaviour switches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game.Gui;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Paint;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Input;
using Halfling.Pooling;

namespace Garvetix.Game.SelectionStates;

internal class PartBrushState : BaseAddPartsState, TileBrush.IBrushable
{
	private Vector2 _mouseLocOffset;

	private readonly bool _allowBrushes;

	/// <summary>
	/// Location of a part already on the ship that is being moved; the base reads it through
	/// GrabbedPartLoc.
	/// </summary>
	private IntVector2? _grabbedPartLoc;

	private int _partRot;

	private IntVector2 _startPartLoc;

	/// <summary>
	/// End cell of the last finished shape, set when the tool button is released; it becomes the
	/// next start only while append shape mode is held.
	/// </summary>
	private IntVector2? _appendStartPartLoc;

	/// <summary>
	/// These hold the values seen by the last rebuild; UpdateAddedParts compares against them to
	/// skip rebuilding on frames where nothing moved.
	/// </summary>
	private IntVector2? _prevPartLoc;

	private IntVector2? _prevStartPartLoc;

	private TileBrush? _prevBrush;

	private bool _prevRestrictShapeMode;

	/// <summary>
	/// Cursor text from the last brush rebuild, kept so that frames which skip the rebuild still
	/// report it.
	/// </summary>
	private string? _cursorText;

	private readonly ImageButton _rotateLeftBtn;

	private readonly ImageButton _rotateRightBtn;

	private readonly List<BasePartBuildToggleButton> _toggleButtons = new List<BasePartBuildToggleButton>();

	/// <summary>
	/// Paired with every part this state adds; null until SetPartMetadata is called.
	/// </summary>
	private PartMetadata? _metadata;

	public PartRules Part { get; }

	public override string HudInfo
	{
		get
		{
			// Returns null when no single ship is selected or the ship was built from other ship
			// rules, so no category lines are shown.
			Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (singleSelectedShip == null || !CanEdit(singleSelectedShip))
			{
				return null;
			}
			using (TempStringBuilder.Alloc(out var t))
			{
				foreach (ID<PartCategory> typeCategory in Part.TypeCategories)
				{
					// A maximum of int.MaxValue means the category has no limit, so it gets no
					// line; if every category is unlimited, the result is an empty string.
					int categoryMax = Part.ShipRules.GetCategoryMax(typeCategory);
					if (categoryMax >= int.MaxValue)
					{
						continue;
					}
					if (t.Length > 0)
					{
						t.AppendLine();
					}
					int count = singleSelectedShip.BlueprintParts.GetPartsInCategory(typeCategory).Count;
					// For example, 3 parts against a maximum of 4 prints 3/4 in bold; at 4 of 4 or
					// above, the whole line is wrapped in bad tags.
					if (count < categoryMax)
					{
						t.Append($"{Part.ShipRules.GetCategoryPluralNoun(typeCategory)}: <b>{count}/{categoryMax}</b>");
					}
					else
					{
						t.Append($"<bad>{Part.ShipRules.GetCategoryPluralNoun(typeCategory)}: <b>{count}/{categoryMax}</b></bad>");
					}
				}
				return t.ToString();
			}
		}
	}

	public override bool IsBrushCompatible
	{
		get
		{
			// Brushes apply only when the constructor allowed them and the part itself supports
			// them.
			if (_allowBrushes)
			{
				return Part.IsBrushCompatible;
			}
			return false;
		}
	}

	public PartBrushState(GameRoot game, GameGui gameGui, IBuildModeProvider buildModeProvider, PartRules part, int rotation = 0, Vector2 mouseLocOffset = default(Vector2), bool allowBrushes = true, IntVector2? grabbedPartLoc = null)
		: base(game, buildModeProvider)
	{
		if (part == null)
		{
			throw new ArgumentNullException("part");
		}
		Part = part;
		_partRot = rotation;
		_mouseLocOffset = mouseLocOffset;
		_allowBrushes = allowBrushes;
		_grabbedPartLoc = grabbedPartLoc;
		// The grabbed part is taken off by the first placement only.
		if (grabbedPartLoc.HasValue)
		{
			Executed += (_, _) => _grabbedPartLoc = null;
		}
		ImageButton rotateLeftBtn = new ImageButton(Rules.RotateLeftSprite, WidgetRules.Instance.HudImageButton);
		IntVector2 size = new IntVector2(50, 50);
		rotateLeftBtn.Size = size;
		rotateLeftBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/RotateLeftTip");
		rotateLeftBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/CantRotateTip");
		rotateLeftBtn.Hotkey = (IInputButton)(object)Inputs.Design.RotateLeft;
		rotateLeftBtn.Clicked += OnRotateLeftClicked;
		_rotateLeftBtn = rotateLeftBtn;
		ImageButton rotateRightBtn = new ImageButton(Rules.RotateRightSprite, WidgetRules.Instance.HudImageButton);
		size = new IntVector2(50, 50);
		rotateRightBtn.Size = size;
		rotateRightBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/RotateRightTip");
		rotateRightBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/CantRotateTip");
		rotateRightBtn.Hotkey = (IInputButton)(object)Inputs.Design.RotateRight;
		rotateRightBtn.Clicked += OnRotateRightClicked;
		_rotateRightBtn = rotateRightBtn;
		// Only toggles marked to show in the editor get a button, and a restricted choice list is
		// copied into a set for that button.
		foreach (PartUIToggleRules toggleRules in Enumerable.OfType<PartUIToggleRules>(part.Components))
		{
			PartToggleGuiRules toggle = game.Rules.GameGui.TogglesByID[toggleRules.ToggleID];
			if (toggle.ShowInEditor)
			{
				BasePartBuildToggleButton basePartBuildToggleButton = BasePartBuildToggleButton.Create(gameGui, toggle);
				if (toggleRules.AvailableChoices != null)
				{
					basePartBuildToggleButton.SetAvailableChoices(new HashSet<int>(toggleRules.AvailableChoices));
				}
				_toggleButtons.Add(basePartBuildToggleButton);
			}
		}
	}

	public override void GetContextButtons(List<Widget> btns)
	{
		base.GetContextButtons(btns);
		btns.AddRange(_toggleButtons);
		if (Part.IsRotateable)
		{
			btns.Add(_rotateLeftBtn);
			btns.Add(_rotateRightBtn);
		}
	}

	public void SetPartMetadata(PartMetadata? metadata)
	{
		// The parameter is nullable, but null is refused.
		if (metadata == null)
		{
			throw new ArgumentNullException("metadata");
		}
		_metadata = metadata;
		foreach (BasePartBuildToggleButton toggleButton in _toggleButtons)
		{
			// A toggle missing from the metadata falls back to the part's default mode, so every
			// button ends with a defined mode.
			if (!metadata.UIToggles.TryGetValue(toggleButton.Rules.ToggleID, out var mode))
			{
				mode = Part.UIToggleComponentsByID[toggleButton.Rules.ToggleID].Default;
			}
			toggleButton.Mode = mode;
		}
	}

	protected override bool CanEdit(Ship ship)
	{
		return ship.Rules == Part.ShipRules;
	}

	protected override IntVector2? GrabbedPartLoc => _grabbedPartLoc;

	/// <summary>
	/// A single part sits centred on the cursor (plus the grab offset); a brush places one at each
	/// of its tiles, from the press tile (or, in append mode, the end of the last shape) to the
	/// cursor tile in drag mode. The set is rebuilt only when one of those changes.
	/// </summary>
	protected override bool UpdateAddedParts(Ship ship, Vector2 shipMouseLoc, HashSet<(PartInfo Part, PartMetadata Metadata)> parts, HashSet<DoorInfo> doors, bool force, out string cursorText)
	{
		TileBrush? brush = IsBrushCompatible ? _buildModeProvider.Brush : null;
		IntVector2 partLoc;
		if (brush != null)
		{
			// With a brush, the cursor, shifted by the brush's own offset, maps straight to the
			// cell under it.
			partLoc = Ship.GetCellFromShipLoc(shipMouseLoc + brush.CursorOffset);
		}
		else
		{
			// Without a brush, the part is centred on the cursor. For a 3 by 2 part with no offset
			// and the mouse at (10.4, 5.0), loc is (8.9, 4.0) and the part location becomes (9,
			// 4).
			Vector2 loc = shipMouseLoc + _mouseLocOffset - (Vector2)Part.GetSize(_partRot) / 2f;
			partLoc = new IntVector2((int)Mathx.Round(loc.X), (int)Mathx.Round(loc.Y));
		}

		// The shape starts where the press was; while the button is up it follows the cursor.
		if (Inputs.Game.UseTool.WasPressed || !_isPressed)
		{
			_startPartLoc = Inputs.Design.AppendShapeMode && _appendStartPartLoc.HasValue ? _appendStartPartLoc.Value : partLoc;
		}
		// The end of a finished shape is where an appended one starts.
		if (Inputs.Game.UseTool.WasReleased)
		{
			_appendStartPartLoc = partLoc;
		}

		bool restrictShapeMode = Inputs.Design.RestrictShapeMode;
		// Rotation is not among these checks, so the rotate handlers clear _prevPartLoc to force
		// the next rebuild.
		if (force || partLoc != _prevPartLoc || _startPartLoc != _prevStartPartLoc || brush != _prevBrush || restrictShapeMode != _prevRestrictShapeMode)
		{
			_prevPartLoc = partLoc;
			_prevStartPartLoc = _startPartLoc;
			_prevBrush = brush;
			_prevRestrictShapeMode = restrictShapeMode;
			_cursorText = null;
			parts.Clear();
			doors.Clear();
			if (brush != null)
			{
				using (var tiles = TempList<IntVector2>.Alloc())
				using (TempStringBuilder.Alloc(out var builder))
				{
					// In drag mode the brush spans from the start cell to the cursor cell;
					// otherwise both ends are the cursor cell. The brush may write a message for
					// the cursor into builder.
					brush.GetTiles(brush.UseDragMode ? _startPartLoc : partLoc, partLoc, tiles, ship, this, builder);
					foreach (IntVector2 tile in tiles)
					{
						// Every tile gets the same rotation and the same metadata object.
						parts.Add((new PartInfo(Part, tile, _partRot), _metadata));
					}
					if (builder.Length > 0)
					{
						_cursorText = builder.ToString();
					}
				}
			}
			else
			{
				parts.Add((new PartInfo(Part, partLoc, _partRot), _metadata));
			}
		}

		cursorText = _cursorText;
		// A brush that yields no tiles makes this false.
		return parts.Count > 0;
	}

	private void OnRotateLeftClicked(object? sender, EventArgs e)
	{
		// Rotation is kept in 0 to 3; turning left from 0 wraps to 3.
		if (_partRot > 0)
		{
			_partRot--;
		}
		else
		{
			_partRot = 3;
		}
		_prevPartLoc = null;
		// The grab offset is turned with the negated Perp, the opposite of the right turn's Perp,
		// so it follows the part's rotation.
		_mouseLocOffset = -_mouseLocOffset.Perp();
	}

	private void OnRotateRightClicked(object? sender, EventArgs e)
	{
		// Turning right from 3 wraps to 0.
		if (_partRot < 3)
		{
			_partRot++;
		}
		else
		{
			_partRot = 0;
		}
		_prevPartLoc = null;
		_mouseLocOffset = _mouseLocOffset.Perp();
	}

	/// <summary>
	/// These switches read the active brush when brushes apply. With no brush selected, or brushes
	/// unusable, they give the single-part values: no forced overwrite, no suppression, crew paths
	/// and buffs shown, and execution not limited to the press.
	/// </summary>
	protected override bool ForceAllowOverwrite()
	{
		if (IsBrushCompatible)
		{
			return _buildModeProvider.Brush?.AlwaysAllowOverwrite ?? false;
		}
		return false;
	}

	protected override bool SuppressExpensiveAlgorithms()
	{
		if (IsBrushCompatible)
		{
			return _buildModeProvider.Brush?.SuppressExpensiveAlgorithms ?? false;
		}
		return false;
	}

	protected override bool ShowCrewPaths()
	{
		if (IsBrushCompatible)
		{
			return _buildModeProvider.Brush?.ShowCrewPaths ?? true;
		}
		return true;
	}

	protected override bool ShowBuffs()
	{
		if (IsBrushCompatible)
		{
			return _buildModeProvider.Brush?.ShowBuffs ?? true;
		}
		return true;
	}

	protected override bool PreventSameClickOverwrite()
	{
		// A single part refuses overwriting on the same click, and only brushes allow overlapping
		// mirrors.
		return !IsBrushCompatible;
	}

	protected override bool AllowOverlappingMirrors()
	{
		return IsBrushCompatible;
	}

	protected override bool ExecuteOnPressOnly()
	{
		if (IsBrushCompatible)
		{
			return _buildModeProvider.Brush?.ExecuteOnPressOnly ?? false;
		}
		return false;
	}

	bool TileBrush.IBrushable.IsProhibitedTile(Ship ship, IntVector2 tile, out bool inBounds)
	{
		// A tile outside the ship's largest allowed borders counts as prohibited and is reported
		// as out of bounds; inside them, the blueprint decides.
		inBounds = ship.Rules.MaxBorders.Contains(in tile);
		return !inBounds || ship.BlueprintParts.IsProhibitedAt(tile);
	}

	object? TileBrush.IBrushable.GetTileType(Ship ship, IntVector2 tile)
	{
		// Lets the brush compare tiles by the rules of the normal-rect part there, or null for an
		// empty tile.
		return ship.BlueprintParts[tile, PartRectType.Normal]?.Rules;
	}
}
