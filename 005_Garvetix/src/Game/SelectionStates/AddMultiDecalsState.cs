/*
 * Places a group of decals on the single selected ship whose rules match the given ship rules,
 * with the group following the mouse. Each frame DrawOverlay moves the stored decals so their
 * bounding box starts at the part location under the cursor. It then trial-adds them, plus
 * X-mirrored copies when mirroring applies, in an update it never applies, and tints the preview
 * by the result. Input repeats the same trial and applies it on interaction. Preview geometry is
 * rebuilt only when the shape changes; `_graphicsOffset` carries later moves. In erase cursor
 * mode, drawing and input go to an inner RemoveDecalState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships;
using Garvetix.Ships.Decals;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;

using R = Garvetix.Localization.Strings;
using I = Garvetix.Input.Inputs;

namespace Garvetix.Game.SelectionStates
{
	class AddMultiDecalsState : BaseDecalState
	{
		private GraphicsList<Quad> _bgQuads, _decalQuads;
		private GraphicsList<Seg> _borders;
		/// <summary>
		/// Exist only while PaintMirrorMode is on; DrawOverlay compares their nullness with the
		/// setting to notice a mode toggle.
		/// </summary>
		private GraphicsList<Quad> _mirrorBgQuads, _mirrorDecalQuads;
		private GraphicsList<Seg> _mirrorBorders;
		private readonly RemoveDecalState _removeDecalState;
		private readonly ShipRules _shipRules;
		/// <summary>
		/// Decals in ship-local coordinates; entries are read, changed and written back by index.
		/// </summary>
		private readonly List<Decal> _decals = new List<Decal>();
		private readonly Func<Ship, Color> _getDecalColor;
		private readonly ImageButton _rotateLeftBtn, _rotateRightBtn, _flipXBtn, _flipYBtn;
		/// <summary>
		/// Total movement of the decals since the quads were last built, so a pure move needs no
		/// rebuild.
		/// </summary>
		private IntVector2D _graphicsOffset;

		public AddMultiDecalsState(GameRoot game, ShipRules shipRules, Func<DecalLayer> getLayer, IEnumerable<Decal> decals,
			Func<Ship, Color> getDecalColor) : base(game, getLayer)
		{
			if (shipRules == null)
				throw new ArgumentNullException(nameof(shipRules));
			if (decals == null)
				throw new ArgumentNullException(nameof(decals));
			if (getDecalColor == null)
				throw new ArgumentNullException(nameof(getDecalColor));

			_removeDecalState = new RemoveDecalState(game, getLayer);
			_shipRules = shipRules;
			// Must not be empty: GetBounds reads the Value of a null bound otherwise.
			_decals.AddRange(decals);
			_getDecalColor = getDecalColor;

			_rotateLeftBtn = new ImageButton(Rules.RotateLeftSprite, WidgetRules.Instance.HudImageButton);
			_rotateLeftBtn.Size = new IntVector2D(50, 50);
			_rotateLeftBtn.ToolTips.TextProvider = R.KeyString("PaintBox/RotateLeftTip");
			_rotateLeftBtn.Hotkey = I.Design.RotateLeft;
			_rotateLeftBtn.Clicked += (a, b) => Rotate(-1);

			_rotateRightBtn = new ImageButton(Rules.RotateRightSprite, WidgetRules.Instance.HudImageButton);
			_rotateRightBtn.Size = new IntVector2D(50, 50);
			_rotateRightBtn.ToolTips.TextProvider = R.KeyString("PaintBox/RotateRightTip");
			_rotateRightBtn.Hotkey = I.Design.RotateRight;
			_rotateRightBtn.Clicked += (a, b) => Rotate(1);

			_flipXBtn = new ImageButton(Rules.FlipHorizontalSprite, WidgetRules.Instance.HudImageButton);
			_flipXBtn.Size = new IntVector2D(50, 50);
			_flipXBtn.ToolTips.TextProvider = R.KeyString("PaintBox/FlipXTip");
			_flipXBtn.Hotkey = I.Design.FlipX;
			_flipXBtn.Clicked += (a, b) => FlipX();

			_flipYBtn = new ImageButton(Rules.FlipVerticalSprite, WidgetRules.Instance.HudImageButton);
			_flipYBtn.Size = new IntVector2D(50, 50);
			_flipYBtn.ToolTips.TextProvider = R.KeyString("PaintBox/FlipYTip");
			_flipYBtn.Hotkey = I.Design.FlipY;
			_flipYBtn.Clicked += (a, b) => FlipY();
		}

		public override void OnSelected()
		{
			// Until this runs, RefreshGraphics returns early, so button presses only change the
			// decals.
			_decalQuads = new GraphicsList<Quad>(App.Graphics, PerformanceMode.Static);
			_bgQuads = new GraphicsList<Quad>(App.Graphics, PerformanceMode.Static);
			_borders = new GraphicsList<Seg>(App.Graphics, PerformanceMode.Static);
			RefreshGraphics();
		}

		public override void OnDeselected()
		{
			_decalQuads?.Dispose();
			_decalQuads = null;
			_bgQuads?.Dispose();
			_bgQuads = null;
			_borders?.Dispose();
			_borders = null;
			_mirrorDecalQuads?.Dispose();
			_mirrorDecalQuads = null;
			_mirrorBgQuads?.Dispose();
			_mirrorBgQuads = null;
			_mirrorBorders?.Dispose();
			_mirrorBorders = null;
		}

		public override void GetContextButtons(List<Widget> btns)
		{
			base.GetContextButtons(btns);
			btns.Add(_rotateLeftBtn);
			btns.Add(_rotateRightBtn);
			btns.Add(_flipXBtn);
			btns.Add(_flipYBtn);
		}

		public override void DrawUnderlay()
		{
			if (I.Design.EraseCursorMode)
				_removeDecalState.DrawUnderlay();
		}

		public override void DrawOverlay()
		{
			if (I.Design.EraseCursorMode)
			{
				_removeDecalState.DrawOverlay();
				return;
			}

			var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (ship == null || ship.Rules != _shipRules)
				return;

			// Mirror mode was toggled since the last build: rebuild so the mirror lists are
			// created or disposed to match.
			if (Settings.PaintMirrorMode != (_mirrorDecalQuads != null))
				RefreshGraphics();

			var bounds = GetBounds();
			var p = ship.TransformPointFromWorld(Sim.WorldMouseLoc);
			// The mouse-down location is in the upper-left corner of the rectangle we're placing
			var offset = GetPartLoc(p, bounds.Size) - bounds.Location;
			// Moves the stored decals for good, so the next frame's offset is zero unless the
			// cursor moved. Example: bounds at (3,4) and part location (5,4) give offset (2,0),
			// shifting every decal right by 2.
			AddOffset(offset);
			bounds.Location += offset;

			// Mirrors only when the mode is on and the mirrored group would not overlap the
			// original.
			var mirror = ShouldMirror(ship);
			var success = true;
			// Trial update used only to choose the preview colour.
			using (var update = ShipUpdateInfo.Alloc(ship))
			{
				foreach (var decal in GetDecalsToAdd(ship, mirror))
				{
					// A decal with no normal part under its rect grown by one is skipped as a
					// success. Otherwise TryAddDecal must succeed, and the first failure ends the
					// loop.
					if (
						!ship.Parts.HasPartAt(decal.GetRect(ship.Rules).Inflate(1, 1), PartRectType.Normal) ||
						update.TryAddDecal(_getLayer.Invoke(), decal, Settings.PaintAllowOverwrite, false, false)
					)
					{
						continue;
					}
					success = false;
					break;
				}
				// Counts as a failure when nothing would change, for instance when every decal
				// lies off the hull.
				if (!update.HasModifications)
					success = false;
			}

			// Quads sit where the decals were at the last rebuild; adding `_graphicsOffset` brings
			// them to the current location.
			var transform = ship.WorldTransform * Matrix.Translation(_graphicsOffset);
			using (App.Graphics.PushTransformMultiply(transform))
			{
				App.Graphics.SetToMaterial(null);
				App.Graphics.Color = success ? new Color(0, 0, 0, 0.5f) : new Color(1, 0, 0, 0.5f);
				App.Graphics.Draw(_bgQuads);
				App.Graphics.SetToMaterial(ship.Rules.Roofs.RoofDecalsAtlas);
				App.Graphics.Color = _getDecalColor(ship);
				App.Graphics.Draw(_decalQuads);
				App.Graphics.SetToMaterial(null);
				App.Graphics.Color = success ? Color.White : Color.Red;
				App.Graphics.Draw(_borders);

				if (mirror)
				{
					var mirBounds = GetMirroredBounds(ship);
					// Mirror quads were built mirrored across the group's own bounds and sit at
					// the group's location. Shifting them by the gap between the mirrored and the
					// current bounds puts them where the placed mirror copies go.
					var mirTransform = Matrix.Translation(mirBounds.Location - bounds.Location);
					using (App.Graphics.PushTransformMultiply(mirTransform))
					{
						App.Graphics.SetToMaterial(null);
						App.Graphics.Color = success ? new Color(0, 0, 0, 0.5f) : new Color(1, 0, 0, 0.5f);
						App.Graphics.Draw(_mirrorBgQuads);
						App.Graphics.SetToMaterial(ship.Rules.Roofs.RoofDecalsAtlas);
						App.Graphics.Color = _getDecalColor(ship);
						App.Graphics.Draw(_mirrorDecalQuads);
						App.Graphics.SetToMaterial(null);
						App.Graphics.Color = success ? Color.White : Color.Red;
						App.Graphics.Draw(_mirrorBorders);
					}
				}
			}
		}

		public override void Input()
		{
			if (I.Design.EraseCursorMode)
			{
				_removeDecalState.Input();
				return;
			}
			_removeDecalState.OnDeselected();

			var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (ship == null || ship.Rules != _shipRules)
				return;

			// Same move and trial as DrawOverlay. All decals and mirrors are committed together or
			// not at all, with an error sound on any failure or an empty update.
			if (ExecuteInteraction())
			{
				var bounds = GetBounds();
				var p = ship.TransformPointFromWorld(Sim.WorldMouseLoc);
				var offset = GetPartLoc(p, bounds.Size) - bounds.Location;
				AddOffset(offset);

				using (var update = ShipUpdateInfo.Alloc(ship))
				{
					var success = true;
					foreach (var decal in GetDecalsToAdd(ship, ShouldMirror(ship)))
					{
						if (
							!ship.Parts.HasPartAt(decal.GetRect(ship.Rules).Inflate(1, 1), PartRectType.Normal) ||
							update.TryAddDecal(_getLayer.Invoke(), decal, Settings.PaintAllowOverwrite, false, false)
						)
						{
							continue;
						}
						success = false;
						break;
					}

					if (success && update.HasModifications)
						ApplyUpdate(update);
					else
						PlayErrorSound();
				}
			}
		}

		#region Private stuff

		/// <summary>
		/// Union of every decal's rect.
		/// </summary>
		private IntRect GetBounds()
		{
			IntRect? bounds = null;
			foreach (var d in _decals)
			{
				var b = d.GetRect(_shipRules);
				bounds = bounds == null ? b : IntRect.BoundRects(bounds.Value, b);
			}
			return bounds.Value;
		}

		/// <summary>
		/// Mirrors across the ship's blueprint bounding rect. The rect uses `_shipRules`, which
		/// callers have checked equals `ship.Rules`.
		/// </summary>
		private IntRect GetMirroredBounds(Ship ship)
		{
			IntRect? bounds = null;
			foreach (var d in _decals)
			{
				var m = d.MirrorX(ship.Rules, ship.BlueprintParts.BoundingRect);
				var b = m.GetRect(_shipRules);
				bounds = bounds == null ? b : IntRect.BoundRects(bounds.Value, b);
			}
			return bounds.Value;
		}

		private bool ShouldMirror(Ship ship)
		{
			// Refuses mirroring when the group straddles the mirror line and its copy would
			// collide with it.
			return Settings.PaintMirrorMode && !GetBounds().IntersectsWith(GetMirroredBounds(ship));
		}

		/// <summary>
		/// Yields each decal followed by its mirror, so a failure on either one stops the callers'
		/// loops.
		/// </summary>
		private IEnumerable<Decal> GetDecalsToAdd(Ship ship, bool mirror)
		{
			foreach (var d in _decals)
			{
				yield return d;
				if (mirror)
					yield return d.MirrorX(ship.Rules, ship.BlueprintParts.BoundingRect);
			}
		}

		private void AddOffset(IntVector2D offset)
		{
			// A zero offset changes nothing, so the list is left untouched.
			if (offset == IntVector2D.Zero)
				return;
			for (var i = 0; i < _decals.Count; i++)
			{
				var d = _decals[i];
				d.Location += offset;
				_decals[i] = d;
			}
			_graphicsOffset += offset;
		}

		/// <summary>
		/// For each decal, builds a UV-mapped quad, a plain background quad and four border
		/// segments.
		/// </summary>
		private void RefreshGraphics()
		{
			if (_decalQuads == null)
				return;

			_decalQuads.Clear();
			_bgQuads.Clear();
			_borders.Clear();
			foreach (var d in _decals)
			{
				var dec = _shipRules.Roofs.RoofDecals[d.ID];
				var r = (Rect)new IntRect(d.Location, dec.GetSize(d.Rotation));
				var q = new Quad(r, dec.UVRect);
				d.FlipAndRotateUVs(ref q);
				_decalQuads.Add(q);
				var b = new Quad(r);
				_bgQuads.Add(b);

				_borders.Add(new Seg(r.LeftEdge));
				_borders.Add(new Seg(r.RightEdge));
				_borders.Add(new Seg(r.TopEdge));
				_borders.Add(new Seg(r.BottomEdge));
			}
			// The quads now match the decals' current locations, so the pending move is cleared.
			_graphicsOffset = IntVector2D.Zero;
			if (Settings.PaintMirrorMode)
			{
				if (_mirrorDecalQuads != null)
					_mirrorDecalQuads.Clear();
				else
					_mirrorDecalQuads = new GraphicsList<Quad>(App.Graphics, PerformanceMode.Static);

				if (_mirrorBgQuads != null)
					_mirrorBgQuads.Clear();
				else
					_mirrorBgQuads = new GraphicsList<Quad>(App.Graphics, PerformanceMode.Static);

				if (_mirrorBorders != null)
					_mirrorBorders.Clear();
				else
					_mirrorBorders = new GraphicsList<Seg>(App.Graphics, PerformanceMode.Static);

				var bounds = GetBounds();
				// Mirrored across the group's own bounds rather than the ship's; DrawOverlay adds
				// the translation to the ship mirror.
				foreach (var d in _decals.Select(d => d.MirrorX(_shipRules, bounds)))
				{
					var dec = _shipRules.Roofs.RoofDecals[d.ID];
					var r = (Rect)new IntRect(d.Location, dec.GetSize(d.Rotation));
					var q = new Quad(r, dec.UVRect);
					d.FlipAndRotateUVs(ref q);
					_mirrorDecalQuads.Add(q);
					var b = new Quad(r);
					_mirrorBgQuads.Add(b);

					_mirrorBorders.Add(new Seg(r.LeftEdge));
					_mirrorBorders.Add(new Seg(r.RightEdge));
					_mirrorBorders.Add(new Seg(r.TopEdge));
					_mirrorBorders.Add(new Seg(r.BottomEdge));
				}
			}
			else
			{
				// Disposed when the mode is off, so their nullness tracks the setting for
				// DrawOverlay.
				_mirrorDecalQuads?.Dispose();
				_mirrorDecalQuads = null;
				_mirrorBgQuads?.Dispose();
				_mirrorBgQuads = null;
				_mirrorBorders?.Dispose();
				_mirrorBorders = null;
			}
		}

		private void Rotate(int rotations)
		{
			// All decals turn around one shared point, so the group rotates as a whole instead of
			// each decal turning in place.
			var center = GetBounds().IntCenter;
			for (var i = 0; i < _decals.Count; i++)
			{
				var d = _decals[i];
				var r = d.GetRect(_shipRules);
				// The rect extends 1 overly far in the positive direction,
				// causing an extra 90 deg rotation in the rotations we're about to do
				r.Size -= IntVector2D.One;
				// Rotation counts quarter turns, wrapped between 0 and 3.
				d.Rotation = Mathx.Wrap(d.Rotation + rotations, 0, 3);
				// The rect is turned around the group centre and its new corner becomes the decal
				// location.
				r = r.Rotate90Around(center, rotations);
				d.Location = r.Location;
				_decals[i] = d;
			}
			RefreshGraphics();
		}

		private void FlipX()
		{
			// Flips across the group's bounds, so the group stays within the same box.
			var bounds = GetBounds();
			for (var i = 0; i < _decals.Count; i++)
				_decals[i] = _decals[i].MirrorX(_shipRules, bounds);
			RefreshGraphics();
		}

		private void FlipY()
		{
			var bounds = GetBounds();
			for (var i = 0; i < _decals.Count; i++)
				_decals[i] = _decals[i].MirrorY(_shipRules, bounds);
			RefreshGraphics();
		}

		#endregion
	}
}
