/*
 * Holds a copied set of decals and lets the player place them on a ship, turning them in quarter
 * turns or mirroring them as one group. The stored decals keep their own positions. Each update
 * shifts copies of them by an offset that centres their bounding rect on the cursor, and fills the
 * preview set passed in by the base state with those copies. A turn or flip clears the cached
 * bounds and marks the set as changed, so the next update re-centres and rebuilds it. Four context
 * buttons, each with a hotkey, drive the turns and flips.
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

namespace Garvetix.Game.Gui.Paint
{
	class PasteDecalsState : BaseAddDecalsState
	{
		readonly ShipRules _shipRules;
		/// <summary>
		/// Added to the ship-space cursor location before the set is centred on it; zero by
		/// default.
		/// </summary>
		readonly Vector2 _mouseLocOffset;
		readonly List<Decal> _decals = new List<Decal>();

		/// <summary>
		/// Cached union of every decal's rect, or null when it is not yet computed; a turn or flip
		/// resets it because both change the rects.
		/// </summary>
		IntRect? _bounds;
		/// <summary>
		/// True when the stored decals changed since the last preview rebuild; it starts true so
		/// the first update always fills the preview.
		/// </summary>
		bool _updated = true;
		/// <summary>
		/// Offset used by the last rebuild; if the new offset matches it, the cursor has not moved
		/// a whole cell.
		/// </summary>
		IntVector2 _prevOffset;

		readonly ImageButton _rotateLeftBtn;
		readonly ImageButton _rotateRightBtn;
		readonly ImageButton _flipXBtn;
		readonly ImageButton _flipYBtn;

		public PasteDecalsState(GameRoot game, ShipRules shipRules, IPaintModeProvider paintModeProvider, Func<Ship,Color> getDecalColor, Func<DecalLayer> getLayer, IEnumerable<Decal> decals, Vector2 mouseLocOffset = default(Vector2))
			: base(game, paintModeProvider, getDecalColor, getLayer)
		{
			if (shipRules == null) throw new ArgumentNullException("shipRules");
			if (decals == null) throw new ArgumentNullException("decals");
			if (getDecalColor == null) throw new ArgumentNullException("getDecalColor");

			_shipRules = shipRules;
			_decals.AddRange(decals);
			_mouseLocOffset = mouseLocOffset;

			_rotateLeftBtn = new ImageButton(Rules.RotateLeftSprite);
			_rotateLeftBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
			_rotateLeftBtn.Size = new IntVector2(50, 50);
			_rotateLeftBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/RotateLeftTip");
			_rotateLeftBtn.Hotkey = Inputs.Design.RotateLeft;
			_rotateLeftBtn.Clicked += delegate { Rotate(-1); };

			_rotateRightBtn = new ImageButton(Rules.RotateRightSprite);
			_rotateRightBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
			_rotateRightBtn.Size = new IntVector2(50, 50);
			_rotateRightBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/RotateRightTip");
			_rotateRightBtn.Hotkey = Inputs.Design.RotateRight;
			_rotateRightBtn.Clicked += delegate { Rotate(1); };

			_flipXBtn = new ImageButton(Rules.FlipHorizontalSprite);
			_flipXBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
			_flipXBtn.Size = new IntVector2(50, 50);
			_flipXBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/FlipXTip");
			_flipXBtn.Hotkey = Inputs.Design.FlipX;
			_flipXBtn.Clicked += delegate { FlipX(); };

			_flipYBtn = new ImageButton(Rules.FlipVerticalSprite);
			_flipYBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
			_flipYBtn.Size = new IntVector2(50, 50);
			_flipYBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/FlipYTip");
			_flipYBtn.Hotkey = Inputs.Design.FlipY;
			_flipYBtn.Clicked += delegate { FlipY(); };
		}

		/// <summary>
		/// The four turn and flip buttons come after whatever the base state supplies.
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
		/// Builds the union lazily and caches it. This needs at least one decal: with none, _bounds
		/// stays null and reading its Value throws.
		/// </summary>
		IntRect GetBounds()
		{
			if (_bounds != null)
				return _bounds.Value;

			foreach (var decal in _decals)
			{
				var r = decal.GetRect(_shipRules);
				if (_bounds == null) _bounds = r;
				else _bounds = IntRect.BoundRects(_bounds.Value, r);
			}

			return _bounds.Value;
		}

		void Rotate(int rotations)
		{
			// Every decal turns about the same centre, so the set keeps its layout.
			var center = GetBounds().IntCenter;
			for (int i = 0; i < _decals.Count; i++)
			{
				var d = _decals[i];
				var r = d.GetRect(_shipRules);
				// The rect reaches one past its last tile; turning it whole would move the decal
				// by an extra cell.
				r.Size -= IntVector2.One;
				// Quarter turns stay in 0..3: 3 + 1 gives 0, 0 - 1 gives 3.
				d.Rotation = Mathx.Wrap(d.Rotation + rotations, 0, 3);
				d.Location = r.Rotate90Around(center, rotations).Location;
				// d is a copy of the list entry, so the changed decal has to be stored back.
				_decals[i] = d;
			}
			_updated = true;
			_bounds = null;
		}

		/// <summary>
		/// Moves the set so its bounds are centred on the cursor (plus the offset it was grabbed
		/// with); the set is rebuilt only when that moves it, or after a turn or flip.
		/// </summary>
		protected override bool UpdateAddedDecals(Ship ship, Vector2 shipMouseLoc, HashSet<Decal> decals, bool force, out string cursorText)
		{
			cursorText = null;
			if (_decals.Count == 0)
				return false;

			var bounds = GetBounds();
			// Example: bounds size (4,2) at location (1,1) and cursor (10.3,5.8) with no offset
			// give loc (8.3,4.8), which rounds to (8,5), so offset is (7,4).
			var loc = shipMouseLoc + _mouseLocOffset - (Vector2)bounds.Size / 2f;
			var offset = new IntVector2((int)Mathx.Round(loc.X), (int)Mathx.Round(loc.Y)) - bounds.Location;
			// A rebuild is skipped only when nothing changed; force makes it happen anyway.
			if (!force && !_updated && offset == _prevOffset)
				return true;

			_updated = false;
			_prevOffset = offset;
			// The preview is refilled from scratch with moved copies, and the stored decals are
			// left where they were.
			decals.Clear();
			foreach (var decal in _decals)
			{
				var d = decal;
				d.Location += offset;
				decals.Add(d);
			}
			return true;
		}

		void FlipX()
		{
			// The bounds are read once before the loop, so every decal mirrors across the same
			// span and the set flips in place.
			var bounds = GetBounds();
			for (int i = 0; i < _decals.Count; i++)
				_decals[i] = _decals[i].MirrorX(_shipRules, bounds.XRange);
			_updated = true;
			_bounds = null;
		}

		void FlipY()
		{
			var bounds = GetBounds();
			for (int i = 0; i < _decals.Count; i++)
				_decals[i] = _decals[i].MirrorY(_shipRules, bounds.YRange);
			_updated = true;
			_bounds = null;
		}

		protected override bool CanEdit(Ship ship)
		{
			// Decal rects are measured with _shipRules, so the set can go only onto ships that
			// share that same rules object.
			return ship.Rules == _shipRules;
		}

		protected override bool ExecuteOnPressOnly()
		{
			return true;
		}
	}
}
