/*
 * Configures a decal-placing selection state for one roof decal, tracking its quarter-turn
 * rotation, flips and the mouse offset from the grab point, and optionally letting a tile brush
 * drive placement. The constructor builds four HUD buttons whose click handlers update that
 * orientation state, and GetContextButtons adds them after the base buttons. The overwrite,
 * mirroring and press-only hooks depend on IsBrushCompatible and the current brush. As a brush
 * target it reports which tiles are prohibited and which decal ID fills a tile on the current
 * layer.
 */
#nullable enable

using System;
using System.Collections.Generic;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;

namespace Garvetix.Game.SelectionStates;

internal class DecalBrushState : BaseAddDecalsState, TileBrush.IBrushable
{
	/// <summary>
	/// Offset between cursor and decal; rotated with Perp on each turn and negated per axis on each
	/// flip, so it follows the decal's orientation.
	/// </summary>
	private Vector2 _mouseLocOffset;
	private readonly bool _allowBrushes;
	private IntVector2? _grabbedDecalLoc;
	/// <summary>
	/// Quarter-turn index kept in 0..3 by the wrap-around in the rotate handlers.
	/// </summary>
	private int _decalRot;
	private bool _decalFlipX;
	private bool _decalFlipY;
	private IntVector2 _startDecalLoc;
	private IntVector2? _appendStartDecalLoc;
	private IntVector2? _prevDecalLoc;
	private IntVector2? _prevStartDecalLoc;
	private TileBrush? _prevBrush;
	private bool _prevRestrictShapeMode;

	private string _cursorText;

	private readonly ImageButton _rotateLeftBtn;
	private readonly ImageButton _rotateRightBtn;
	private readonly ImageButton _flipXBtn;
	private readonly ImageButton _flipYBtn;

	public ShipRules ShipRules { get; }

	public string DecalID { get; }

	/// <summary>
	/// True only when the state was built with allowBrushes and the decal's own rules mark it brush
	/// compatible.
	/// </summary>
	public override bool IsBrushCompatible => _allowBrushes && ShipRules.Roofs.RoofDecals[DecalID].IsBrushCompatible;

	public DecalBrushState(GameRoot game, ShipRules shipRules, string decalID, IPaintModeProvider paintModeProvider, Func<Ship, Color> getDecalColor,
		Func<DecalLayer> getLayer, int rotation = 0, bool flipX = false, bool flipY = false, Vector2 mouseLocOffset = default, bool allowBrushes = true, IntVector2? grabbedDecalLoc = null)
		: base(game, paintModeProvider, getDecalColor, getLayer)
	{
		ShipRules = shipRules ?? throw new ArgumentNullException(nameof(shipRules));
		DecalID = decalID;
		_mouseLocOffset = mouseLocOffset;
		_allowBrushes = allowBrushes;
		_grabbedDecalLoc = grabbedDecalLoc;
		_decalRot = rotation;
		_decalFlipX = flipX;
		_decalFlipY = flipY;

		_rotateLeftBtn = new ImageButton(Rules.RotateLeftSprite, WidgetRules.Instance.HudImageButton)
		{
			Size = new IntVector2(50, 50),
			ToolTips = { TextProvider = Strings.KeyString("PaintBox/RotateLeftTip") },
			Hotkey = Inputs.Design.RotateLeft
		};
		_rotateLeftBtn.Clicked += OnRotateLeftClicked;
		_rotateRightBtn = new ImageButton(Rules.RotateRightSprite, WidgetRules.Instance.HudImageButton)
		{
			Size = new IntVector2(50, 50),
			ToolTips = { TextProvider = Strings.KeyString("PaintBox/RotateRightTip") },
			Hotkey = Inputs.Design.RotateRight
		};
		_rotateRightBtn.Clicked += OnRotateRightClicked;
		_flipXBtn = new ImageButton(Rules.FlipHorizontalSprite, WidgetRules.Instance.HudImageButton)
		{
			Size = new IntVector2(50, 50),
			ToolTips = { TextProvider = Strings.KeyString("PaintBox/FlipXTip") },
			Hotkey = Inputs.Design.FlipX
		};
		_flipXBtn.Clicked += OnFlipXClicked;
		_flipYBtn = new ImageButton(Rules.FlipVerticalSprite, WidgetRules.Instance.HudImageButton)
		{
			Size = new IntVector2(50, 50),
			ToolTips = { TextProvider = Strings.KeyString("PaintBox/FlipYTip") },
			Hotkey = Inputs.Design.FlipY
		};
		_flipYBtn.Clicked += OnFlipYClicked;
	}

	public override void GetContextButtons(List<Widget> btns)
	{
		base.GetContextButtons(btns);
		btns.Add(_rotateLeftBtn);
		btns.Add(_rotateRightBtn);
		btns.Add(_flipXBtn);
		btns.Add(_flipYBtn);
	}

	protected override bool CanEdit(Ship ship) => ship.Rules == ShipRules;

	private void OnRotateLeftClicked(object? sender, EventArgs e)
	{
		// Wraps downward, so 0 becomes 3 and 2 becomes 1; the offset turns the opposite way to a
		// right rotation.
		_decalRot = _decalRot > 0 ? _decalRot - 1 : 3;
		_prevDecalLoc = null;
		_mouseLocOffset = -_mouseLocOffset.Perp();
	}

	private void OnRotateRightClicked(object? sender, EventArgs e)
	{
		_decalRot = _decalRot < 3 ? _decalRot + 1 : 0;
		_prevDecalLoc = null;
		_mouseLocOffset = _mouseLocOffset.Perp();
	}

	private void OnFlipXClicked(object? sender, EventArgs e)
	{
		// At rotations 1 and 3 the decal's axes are swapped on screen, so a screen-horizontal flip
		// toggles the decal's Y flip instead.
		if (_decalRot == 0 || _decalRot == 2)
		{
			_decalFlipX = !_decalFlipX;
		}
		else
		{
			_decalFlipY = !_decalFlipY;
		}
		_prevDecalLoc = null;
		_mouseLocOffset.X = -_mouseLocOffset.X;
	}

	private void OnFlipYClicked(object? sender, EventArgs e)
	{
		// Same axis swap as the horizontal flip: at rotations 1 and 3 this toggles the X flip.
		if (_decalRot == 0 || _decalRot == 2)
		{
			_decalFlipY = !_decalFlipY;
		}
		else
		{
			_decalFlipX = !_decalFlipX;
		}
		_prevDecalLoc = null;
		_mouseLocOffset.Y = -_mouseLocOffset.Y;
	}

	/// <summary>
	/// With no active brush the null-coalescing yields false, so overwrite is not forced.
	/// </summary>
	protected override bool ForceAllowOverwrite() => IsBrushCompatible && (_paintModeProvider.Brush?.AlwaysAllowOverwrite ?? false);

	/// <summary>
	/// Non-brush placement blocks overwriting within the same click.
	/// </summary>
	protected override bool PreventSameClickOverwrite() => !IsBrushCompatible;

	protected override bool AllowOverlappingMirrors() => IsBrushCompatible;

	protected override bool ExecuteOnPressOnly() => IsBrushCompatible && (_paintModeProvider.Brush?.ExecuteOnPressOnly ?? false);

	bool TileBrush.IBrushable.IsProhibitedTile(Ship ship, IntVector2 tile, out bool inBounds)
	{
		// Inflating the borders by one counts the ring of tiles just outside them as in bounds.
		inBounds = ship.Rules.MaxBorders.Inflate(1).Contains(tile);
		// A tile is prohibited only when it has no part on it and no part adjacent to its one-tile
		// rectangle.
		return !ship.Parts.HasPartAt(tile) && !ship.Parts.HasPartAdjacentTo(new IntRect(tile, IntVector2.One), PartRectType.Normal);
	}

	/// <summary>
	/// Yields null for an empty tile; the layer is read on every call, so a layer change applies at
	/// once.
	/// </summary>
	object? TileBrush.IBrushable.GetTileType(Ship ship, IntVector2 tile) => ship.GetDecalsLayer(_getLayer())[tile]?.ID;
}
