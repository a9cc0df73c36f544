/*
 * Places a copied group of parts and doors onto a ship. Parts are stored with cloned metadata, and
 * doors are copied into a local list. Four context buttons rotate left or right and flip
 * horizontally or vertically. Each transform moves every part and door together relative to the
 * group's bounding rectangle, which is cached in _bounds. After each transform the cache is
 * cleared and _updated is set. Editing is limited to ships whose Rules equal the given ShipRules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Gui;

namespace Garvetix.Game.Gui.Build;

class PastePartsState : BaseAddPartsState
{
	private readonly ShipRules _shipRules;
	
	private readonly Vector2 _mouseLocOffset;
	private readonly List<(PartInfo info, PartMetadata metadata)> _parts = new List<(PartInfo info, PartMetadata metadata)>();
	private readonly List<DoorInfo> _doors = new List<DoorInfo>();
	/// <summary>
	/// This is the cached union of all part rectangles. Null means it must be recomputed by
	/// GetBounds.
	/// </summary>
	private IntRect? _bounds = null;
	private bool _updated = true;
	private IntVector2 _prevOffset;
	
	private readonly ImageButton _rotateLeftBtn;
	private readonly ImageButton _rotateRightBtn;
	private readonly ImageButton _flipXBtn;
	private readonly ImageButton _flipYBtn;

	public PastePartsState(GameRoot game, IBuildModeProvider buildModeProvider, ShipRules shipRules, IEnumerable<(PartInfo info, PartMetadata metadata)> parts, IEnumerable<DoorInfo> doors, Vector2 mouseLocOffset = default)
		: base(game, buildModeProvider)
	{
		// All three collections and rules are required, and a null argument throws
		// ArgumentNullException before any state is built.
		if (shipRules == null)
			throw new ArgumentNullException(nameof(shipRules));
		if (parts == null)
			throw new ArgumentNullException(nameof(parts));
		if (doors == null)
			throw new ArgumentNullException(nameof(doors));
		
		_shipRules = shipRules;
		// Clone metadata to avoid messing with objects passed to us
		_parts.AddRange(parts.Select(tuple => (tuple.Item1, tuple.Item2.Clone())));
		_doors.AddRange(doors);
		_mouseLocOffset = mouseLocOffset;
		
		// Each of the four buttons is 50 by 50 and square-styled, with a tooltip key and a hotkey.
		// Left rotates by -1 step and right by +1 step.
		_rotateLeftBtn = new ImageButton(Rules.RotateLeftSprite);
		_rotateLeftBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
		_rotateLeftBtn.Size = new IntVector2(50, 50);
		_rotateLeftBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/RotateLeftTip");
		_rotateLeftBtn.Hotkey = Inputs.Design.RotateLeft;
		_rotateLeftBtn.Clicked += (_, _) => Rotate(-1);

		_rotateRightBtn = new ImageButton(Rules.RotateRightSprite);
		_rotateRightBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
		_rotateRightBtn.Size = new IntVector2(50, 50);
		_rotateRightBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/RotateRightTip");
		_rotateRightBtn.Hotkey = Inputs.Design.RotateRight;
		_rotateRightBtn.Clicked += (_, _) => Rotate(1);

		_flipXBtn = new ImageButton(Rules.FlipHorizontalSprite);
		_flipXBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
		_flipXBtn.Size = new IntVector2(50, 50);
		_flipXBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/FlipXTip");
		_flipXBtn.Hotkey = Inputs.Design.FlipX;
		_flipXBtn.Clicked += (_, _) => FlipX();

		_flipYBtn = new ImageButton(Rules.FlipVerticalSprite);
		_flipYBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
		_flipYBtn.Size = new IntVector2(50, 50);
		_flipYBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/FlipYTip");
		_flipYBtn.Hotkey = Inputs.Design.FlipY;
		_flipYBtn.Clicked += (_, _) => FlipY();
	}

	/// <summary>
	/// The transform buttons are appended after whatever the base state adds.
	/// </summary>
	public override void GetContextButtons(List<Widget> btns)
	{
		base.GetContextButtons(btns);
		
		btns.Add(_rotateLeftBtn);
		btns.Add(_rotateRightBtn);
		btns.Add(_flipXBtn);
		btns.Add(_flipYBtn);
	}

	/// <summary>
	/// On first call, folds each part's rect at its location and rotation into one rect with
	/// IntRect.BoundRects. Later calls return the cached value. With no parts, _bounds stays null
	/// and .Value throws InvalidOperationException.
	/// </summary>
	private IntRect GetBounds()
	{
		if (_bounds.HasValue)
			return _bounds.Value;
		
		foreach((PartInfo info, _) in _parts)
		{
			IntRect infoBounds = info.Rules.GetRect(info.Location, info.Rotation);
			if (!_bounds.HasValue)
				_bounds = infoBounds;
			else
				_bounds = IntRect.BoundRects(_bounds.Value, infoBounds);
		}

		return _bounds.Value;
	}

	/// <summary>
	/// Rotates every part and door location around the integer center of the current bounds.
	/// Negative counts turn one way and positive counts the other.
	/// </summary>
	private void Rotate(int rotations)
	{
		IntRect bounds = GetBounds();
		// The center is taken once, so every part and door pivots on the same point.
		IntVector2 center = bounds.IntCenter;
		for (int i = 0; i < _parts.Count; i++)
		{
			(var info, var metadata) = _parts[i];
			PartInfo rotated = info.RotateAround(center, rotations);
			if (!info.Rules.IsRotateable)
			{
				// Only parts whose rules are not rotateable get their metadata adjusted. It
				// receives the old and the new info plus the pre-rotation bounds.
				metadata.Rotate(rotations, info, rotated, info.Rules.ShipRules, bounds);
			}

			_parts[i] = (rotated, metadata);
		}

		for (int i = 0; i < _doors.Count; i++)
		{
			DoorInfo door = _doors[i];
			door.Location = door.Location.RotateAround(center, rotations);
			// The modified copy is written back into the list.
			_doors[i] = door;
		}
		
		_updated = true;
		// The footprint has moved, so the cached bounds are cleared, and the next transform
		// recomputes them from the new positions.
		_bounds = null;
	}

	/// <summary>
	/// Mirrors every part and door across the bounds' X range. Unlike Rotate, every part's metadata
	/// is flipped, whether or not it can rotate.
	/// </summary>
	private void FlipX()
	{
		IntRect bounds = GetBounds();
		for (int i = 0; i < _parts.Count; i++)
		{
			(PartInfo info, var metadata) = _parts[i];
			PartInfo mirrored = info.MirrorX(bounds.XRange);
			metadata.FlipX(info, mirrored, info.Rules.ShipRules, bounds.XRange);

			_parts[i] = (mirrored, metadata);
		}
		
		for (int i = 0; i < _doors.Count; i++)
			_doors[i] = _doors[i].MirrorX(bounds.XRange);
		
		_updated = true;
		_bounds = null;
	}

	/// <summary>
	/// This is the same as FlipX, using the Y range.
	/// </summary>
	private void FlipY()
	{
		IntRect bounds = GetBounds();
		for (int i = 0; i < _parts.Count; i++)
		{
			(PartInfo info, var metadata) = _parts[i];
			PartInfo mirrored = info.MirrorY(bounds.YRange);
			metadata.FlipY(info, mirrored, info.Rules.ShipRules, bounds.YRange);

			_parts[i] = (mirrored, metadata);
		}
		
		for (int i = 0; i < _doors.Count; i++)
			_doors[i] = _doors[i].MirrorY(bounds.YRange);
		
		_updated = true;
		_bounds = null;
	}

	/// <summary>
	/// The group can only be placed on ships whose Rules equal the rules it was created with.
	/// </summary>
	protected override bool CanEdit(Ship ship)
	{
		return ship.Rules == _shipRules;
	}

	protected override bool SuppressExpensiveAlgorithms()
	{
		return true;
	}

	protected override bool ShowCrewPaths()
	{
		return false;
	}

	protected override bool ShowBuffs()
	{
		return false;
	}

	/// <summary>
	/// Returning true means placement runs on press only.
	/// </summary>
	protected override bool ExecuteOnPressOnly()
	{
		return true;
	}
}
