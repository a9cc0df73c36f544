/*
 * Holds a copied set of decals to paste onto ships built from one set of ship rules, with context
 * buttons that rotate or flip the whole set. Flips mirror each decal within the range of the set's
 * combined bounds, so the group is mirrored as one piece rather than each decal in place. Each
 * flip marks the set as updated and drops the cached bounds, which are rebuilt from the changed
 * decals on their next use.
 */
using System;
using System.Collections.Generic;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Layouts;
using Halfling.Input;

namespace Garvetix.Game.SelectionStates;

internal partial class PasteDecalsState : BaseAddDecalsState
{
	private readonly ShipRules _shipRules;

	private readonly Vector2 _mouseLocOffset;

	private readonly List<Decal> _decals = new List<Decal>();

	/// <summary>
	/// Union of all decal rects, computed on demand and cleared after each flip.
	/// </summary>
	private IntRect? _bounds;

	/// <summary>
	/// True on construction and set again after each flip, to mark that the decals changed.
	/// </summary>
	private bool _updated = true;

	private IntVector2 _prevOffset;

	private readonly ImageButton _rotateLeftBtn;

	private readonly ImageButton _rotateRightBtn;

	private readonly ImageButton _flipXBtn;

	private readonly ImageButton _flipYBtn;

	public PasteDecalsState(GameRoot game, ShipRules shipRules, IPaintModeProvider paintModeProvider, Func<Ship, Color> getDecalColor, Func<DecalLayer> getLayer, IEnumerable<Decal> decals, Vector2 mouseLocOffset = default(Vector2))
		: base(game, paintModeProvider, getDecalColor, getLayer)
	{
		if (shipRules == null)
		{
			throw new ArgumentNullException("shipRules");
		}
		if (decals == null)
		{
			throw new ArgumentNullException("decals");
		}
		if (getDecalColor == null)
		{
			throw new ArgumentNullException("getDecalColor");
		}
		_shipRules = shipRules;
		// The decals are copied into a list this state owns, and the flips replace its elements
		// one by one.
		_decals.AddRange(decals);
		_mouseLocOffset = mouseLocOffset;
		ImageButton imageButton = new ImageButton(Rules.RotateLeftSprite, WidgetRules.Instance.HudImageButton);
		IntVector2 size = new IntVector2(50, 50);
		imageButton.Size = size;
		((Widget)imageButton).ToolTips.TextProvider = Strings.KeyString("PaintBox/RotateLeftTip");
		((Button)imageButton).Hotkey = (IInputButton)(object)Inputs.Design.RotateLeft;
		((Button)imageButton).Clicked += delegate
		{
			Rotate(-1);
		};
		_rotateLeftBtn = imageButton;
		ImageButton imageButton2 = new ImageButton(Rules.RotateRightSprite, WidgetRules.Instance.HudImageButton);
		size = new IntVector2(50, 50);
		imageButton2.Size = size;
		((Widget)imageButton2).ToolTips.TextProvider = Strings.KeyString("PaintBox/RotateRightTip");
		((Button)imageButton2).Hotkey = (IInputButton)(object)Inputs.Design.RotateRight;
		((Button)imageButton2).Clicked += delegate
		{
			Rotate(1);
		};
		_rotateRightBtn = imageButton2;
		ImageButton imageButton3 = new ImageButton(Rules.FlipHorizontalSprite, WidgetRules.Instance.HudImageButton);
		size = new IntVector2(50, 50);
		imageButton3.Size = size;
		((Widget)imageButton3).ToolTips.TextProvider = Strings.KeyString("PaintBox/FlipXTip");
		((Button)imageButton3).Hotkey = (IInputButton)(object)Inputs.Design.FlipX;
		((Button)imageButton3).Clicked += delegate
		{
			FlipX();
		};
		_flipXBtn = imageButton3;
		ImageButton imageButton4 = new ImageButton(Rules.FlipVerticalSprite, WidgetRules.Instance.HudImageButton);
		size = new IntVector2(50, 50);
		imageButton4.Size = size;
		((Widget)imageButton4).ToolTips.TextProvider = Strings.KeyString("PaintBox/FlipYTip");
		((Button)imageButton4).Hotkey = (IInputButton)(object)Inputs.Design.FlipY;
		((Button)imageButton4).Clicked += delegate
		{
			FlipY();
		};
		_flipYBtn = imageButton4;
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
		// The loop starts from the first decal's rect and grows it with each later one. With an
		// empty list, _bounds stays null and reading Value throws InvalidOperationException, so
		// callers need at least one decal.
		for (int num = 0; num < _decals.Count; num++)
		{
			Decal decal = _decals[num];
			IntRect rect = decal.GetRect(_shipRules);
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

	private void FlipX()
	{
		// The bounds are taken once before the loop, so every decal mirrors across the same range
		// even as the list changes.
		IntRect bounds = GetBounds();
		for (int i = 0; i < _decals.Count; i++)
		{
			_decals[i] = _decals[i].MirrorX(_shipRules, bounds.XRange);
		}
		// Flags the change and drops the cached bounds, so GetBounds recomputes them from the
		// mirrored decals.
		_updated = true;
		_bounds = null;
	}

	private void FlipY()
	{
		IntRect bounds = GetBounds();
		for (int i = 0; i < _decals.Count; i++)
		{
			_decals[i] = _decals[i].MirrorY(_shipRules, bounds.YRange);
		}
		_updated = true;
		_bounds = null;
	}

	/// <summary>
	/// Only ships built from the ship rules given at construction can take the paste.
	/// </summary>
	protected override bool CanEdit(Ship ship)
	{
		return ship.Rules == _shipRules;
	}

	protected override bool ExecuteOnPressOnly()
	{
		return true;
	}
}
