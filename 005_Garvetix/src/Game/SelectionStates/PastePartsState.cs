/*
 * Holds a copied group of parts and doors for pasting onto ships built from one set of ship rules.
 * Each update moves the whole group so its bounds sit centred on the cursor, and fills the
 * caller's sets with shifted copies. It skips that work when the offset has not changed since the
 * last fill. Rotate and flip buttons turn or mirror every part, its metadata and every door about
 * the group's combined bounds, then mark the group as changed and drop the cached bounds. Pasting
 * runs with expensive algorithms suppressed and with crew paths and buffs hidden.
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
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Input;

namespace Garvetix.Game.SelectionStates;

internal partial class PastePartsState : BaseAddPartsState
{
	private readonly ShipRules _shipRules;

	private readonly Vector2 _mouseLocOffset;

	private readonly List<(PartInfo, PartMetadata)> _parts = new List<(PartInfo, PartMetadata)>();

	private readonly List<DoorInfo> _doors = new List<DoorInfo>();

	/// <summary>
	/// Union of all part rects, without the doors; it is cleared after each rotate or flip.
	/// </summary>
	private IntRect? _bounds;

	/// <summary>
	/// Forces the next update to rebuild; it is true at construction and set again after each
	/// rotate or flip.
	/// </summary>
	private bool _updated = true;

	/// <summary>
	/// The offset used by the last rebuild, compared so that no rebuild happens while the cursor
	/// stays within the same rounded offset.
	/// </summary>
	private IntVector2 _prevOffset;

	private readonly ImageButton _rotateLeftBtn;

	private readonly ImageButton _rotateRightBtn;

	private readonly ImageButton _flipXBtn;

	private readonly ImageButton _flipYBtn;

	public PastePartsState(GameRoot game, IBuildModeProvider buildModeProvider, ShipRules shipRules, IEnumerable<(PartInfo, PartMetadata)> parts, IEnumerable<DoorInfo> doors, Vector2 mouseLocOffset = default(Vector2))
		: base(game, buildModeProvider)
	{
		if (shipRules == null)
		{
			throw new ArgumentNullException("shipRules");
		}
		if (parts == null)
		{
			throw new ArgumentNullException("parts");
		}
		if (doors == null)
		{
			throw new ArgumentNullException("doors");
		}
		_shipRules = shipRules;
		// Metadata is cloned because rotates and flips change it in place, so those changes do not
		// reach the metadata objects the caller passed in.
		_parts.AddRange(parts.Select(((PartInfo, PartMetadata) tuple) => (Item1: tuple.Item1, Item2: tuple.Item2.Clone())));
		_doors.AddRange(doors);
		_mouseLocOffset = mouseLocOffset;
		ImageButton rotateLeftBtn = new ImageButton(Rules.RotateLeftSprite, WidgetRules.Instance.HudImageButton);
		IntVector2 size = new IntVector2(50, 50);
		rotateLeftBtn.Size = size;
		rotateLeftBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/RotateLeftTip");
		rotateLeftBtn.Hotkey = (IInputButton)(object)Inputs.Design.RotateLeft;
		rotateLeftBtn.Clicked += delegate
		{
			Rotate(-1);
		};
		_rotateLeftBtn = rotateLeftBtn;
		ImageButton rotateRightBtn = new ImageButton(Rules.RotateRightSprite, WidgetRules.Instance.HudImageButton);
		size = new IntVector2(50, 50);
		rotateRightBtn.Size = size;
		rotateRightBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/RotateRightTip");
		rotateRightBtn.Hotkey = (IInputButton)(object)Inputs.Design.RotateRight;
		rotateRightBtn.Clicked += delegate
		{
			Rotate(1);
		};
		_rotateRightBtn = rotateRightBtn;
		ImageButton flipXBtn = new ImageButton(Rules.FlipHorizontalSprite, WidgetRules.Instance.HudImageButton);
		size = new IntVector2(50, 50);
		flipXBtn.Size = size;
		flipXBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/FlipXTip");
		flipXBtn.Hotkey = (IInputButton)(object)Inputs.Design.FlipX;
		flipXBtn.Clicked += delegate
		{
			FlipX();
		};
		_flipXBtn = flipXBtn;
		ImageButton flipYBtn = new ImageButton(Rules.FlipVerticalSprite, WidgetRules.Instance.HudImageButton);
		size = new IntVector2(50, 50);
		flipYBtn.Size = size;
		flipYBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/FlipYTip");
		flipYBtn.Hotkey = (IInputButton)(object)Inputs.Design.FlipY;
		flipYBtn.Clicked += delegate
		{
			FlipY();
		};
		_flipYBtn = flipYBtn;
	}

	public override void GetContextButtons(List<Widget> btns)
	{
		base.GetContextButtons(btns);
		btns.Add(_rotateLeftBtn);
		btns.Add(_rotateRightBtn);
		btns.Add(_flipXBtn);
		btns.Add(_flipYBtn);
	}

	private IntRect GetBounds()
	{
		if (_bounds.HasValue)
		{
			return _bounds.Value;
		}
		// Needs at least one part: with none, _bounds stays null and reading Value throws
		// InvalidOperationException. UpdateAddedParts checks for that case before calling.
		foreach (var part in _parts)
		{
			var (partInfo, _) = part;
			IntRect rect = partInfo.Rules.GetRect(partInfo.Location, partInfo.Rotation);
			if (!_bounds.HasValue)
			{
				_bounds = rect;
			}
			else
			{
				_bounds = IntRect.BoundRects(_bounds.Value, rect);
			}
		}
		return _bounds.Value;
	}

	/// <summary>
	/// Turns every part and door about the centre of the group, so the pasted set keeps its layout.
	/// </summary>
	private void Rotate(int rotations)
	{
		IntRect bounds = GetBounds();
		// The left and right buttons pass rotations of -1 and 1.
		IntVector2 center = bounds.IntCenter;
		for (int i = 0; i < _parts.Count; i++)
		{
			var (info, metadata) = _parts[i];
			PartInfo rotated = info.RotateAround(center, rotations);
			// Parts that cannot rotate themselves carry the turn in their metadata instead.
			if (!info.Rules.IsRotateable)
			{
				metadata.Rotate(rotations, info, rotated, info.Rules.ShipRules, bounds);
			}
			_parts[i] = (rotated, metadata);
		}
		for (int i = 0; i < _doors.Count; i++)
		{
			DoorInfo door = _doors[i];
			// Doors only move their location; each one is read, changed and stored back into the
			// list.
			door.Location = door.Location.RotateAround(center, rotations);
			_doors[i] = door;
		}
		_updated = true;
		_bounds = null;
	}

	/// <summary>
	/// Moves the group so its bounds are centred on the cursor (plus the offset it was grabbed
	/// with); the sets are rebuilt only when that moves it, or after a turn or flip.
	/// </summary>
	protected override bool UpdateAddedParts(Ship ship, Vector2 shipMouseLoc, HashSet<(PartInfo Part, PartMetadata Metadata)> parts, HashSet<DoorInfo> doors, bool force, out string cursorText)
	{
		cursorText = null;
		if (_parts.Count == 0)
		{
			return false;
		}
		IntRect bounds = GetBounds();
		// Example: bounds at (4, 6) sized 4 by 2, no offset and the mouse at (20.3, 10.2) give loc
		// (18.3, 9.2), which rounds to (18, 9). The offset is then (14, 3), and every part and
		// door shifts by that.
		Vector2 loc = shipMouseLoc + _mouseLocOffset - (Vector2)bounds.Size / 2f;
		IntVector2 offset = new IntVector2((int)Mathx.Round(loc.X), (int)Mathx.Round(loc.Y)) - bounds.Location;
		// Returning true here leaves the sets from the last rebuild in place.
		if (!force && !_updated && offset == _prevOffset)
		{
			return true;
		}
		_updated = false;
		_prevOffset = offset;
		parts.Clear();
		doors.Clear();
		foreach (var (info, metadata) in _parts)
		{
			parts.Add((new PartInfo(info.Rules, info.Location + offset, info.Rotation), metadata));
		}
		foreach (DoorInfo door in _doors)
		{
			DoorInfo moved = door;
			// Only the cell moves; the door keeps its orientation.
			moved.Location = new DoorLocation(moved.Location.Cell + offset, moved.Location.Orientation);
			doors.Add(moved);
		}
		return true;
	}

	private void FlipX()
	{
		// The bounds are read once so every part and door mirrors across the same range. The
		// metadata gets both the old part and the mirrored one to adjust itself.
		IntRect bounds = GetBounds();
		for (int i = 0; i < _parts.Count; i++)
		{
			var (oldPartInfo, partMetadata) = _parts[i];
			PartInfo mirroredPartInfo = oldPartInfo.MirrorX(bounds.XRange);
			partMetadata.FlipX(oldPartInfo, mirroredPartInfo, oldPartInfo.Rules.ShipRules, bounds.XRange);
			_parts[i] = (Item1: mirroredPartInfo, Item2: partMetadata);
		}
		for (int j = 0; j < _doors.Count; j++)
		{
			_doors[j] = _doors[j].MirrorX(bounds.XRange);
		}
		_updated = true;
		_bounds = null;
	}

	private void FlipY()
	{
		// The same scheme as FlipX, mirroring within the group's vertical range.
		IntRect bounds = GetBounds();
		for (int i = 0; i < _parts.Count; i++)
		{
			var (oldPartInfo, partMetadata) = _parts[i];
			PartInfo mirroredPartInfo = oldPartInfo.MirrorY(bounds.YRange);
			partMetadata.FlipY(oldPartInfo, mirroredPartInfo, oldPartInfo.Rules.ShipRules, bounds.YRange);
			_parts[i] = (Item1: mirroredPartInfo, Item2: partMetadata);
		}
		for (int j = 0; j < _doors.Count; j++)
		{
			_doors[j] = _doors[j].MirrorY(bounds.YRange);
		}
		_updated = true;
		_bounds = null;
	}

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

	protected override bool ExecuteOnPressOnly()
	{
		return true;
	}
}
