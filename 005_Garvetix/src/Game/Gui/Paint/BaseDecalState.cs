/*
 * Serves as the base class of the decal paint tools. Draw and input calls go to the subclass's
 * Impl methods, or to a RemoveDecalState while erase-cursor mode is held, so that tool can erase
 * without switching states. ApplyUpdate commits a paint update: it records the update in history,
 * queues it for multiplayer, marks the ship as unsaved, plays a throttled sound and raises
 * Executed.
 */
using System;
using System.Collections.Generic;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Timing;

namespace Garvetix.Game.Gui.Paint
{
	abstract class BaseDecalState : SelectionStates.BaseSelectionState
	{
		public PaintGuiRules Rules => GameApp.Rules.Game.GameGui.Paint;
		public virtual bool IsBrushCompatible => false;

		protected readonly IPaintModeProvider _paintModeProvider;
		private readonly RemoveDecalState _removeDecalState;
		protected readonly Func<DecalLayer> _getLayer;

		public event EventHandler<EventArgs> Executed;

		/// <summary>
		/// Starts at MinValue, so the first applied update always plays the sound.
		/// </summary>
		Time _lastSoundPlayTime = Time.MinValue;

		protected BaseDecalState(GameRoot game, IPaintModeProvider paintModeProvider, Func<DecalLayer> getLayer) : base(game)
		{
			if (paintModeProvider == null)
				throw new ArgumentNullException(nameof(paintModeProvider));
			if (getLayer == null)
				throw new ArgumentNullException(nameof(getLayer));

			_paintModeProvider = paintModeProvider;
			_getLayer = getLayer;
			// The check keeps a RemoveDecalState from building another remover in its own
			// constructor, which would repeat endlessly.
			if (!(this is RemoveDecalState))
			{
				_removeDecalState = new RemoveDecalState(game, paintModeProvider, getLayer);
			}
		}

		/// <summary>
		/// The base class only checks the argument; overrides add their own buttons.
		/// </summary>
		public virtual void GetContextButtons(List<Widget> btns)
		{
			if (btns == null)
				throw new ArgumentNullException(nameof(btns));
		}

		public sealed override void DrawUnderlay()
		{
			if (_removeDecalState != null && Inputs.Design.EraseCursorMode)
			{
				_removeDecalState.DrawUnderlay();
				return;
			}
			DrawUnderlayImpl();
		}
		public sealed override void DrawOverlay()
		{
			if (_removeDecalState != null && Inputs.Design.EraseCursorMode)
			{
				_removeDecalState.DrawOverlay();
				return;
			}
			DrawOverlayImpl();
		}
		public sealed override void Input()
		{
			if (_removeDecalState != null && Inputs.Design.EraseCursorMode)
			{
				_removeDecalState.Input();
				return;
			}
			InputImpl();
		}

		protected virtual void DrawUnderlayImpl()
		{ }
		protected virtual void DrawOverlayImpl()
		{ }
		protected virtual void InputImpl()
		{ }

		protected void OnExecuted()
		{
			Executed?.Invoke(this, EventArgs.Empty);
		}

		protected void ApplyUpdate(PaintUpdateInfo pui)
		{
			if (pui == null)
				throw new ArgumentNullException(nameof(pui));
			// An update with no modifications is neither recorded nor sent, but Executed still
			// fires.
			if (pui.HasModifications)
			{
				pui.Ship.PaintHistory.RegisterUpdate(pui);
				Game.NetManager.EnqueueInput(new Multiplayer.MPInputs.MPUpdatePaintInput(pui));
				pui.Ship.Metadata.HasUnsavedChanges = true;
				// The sound plays at most once per 0.05 of clock time. For example, during a drag,
				// applies at 1.00 and 1.03 give a single sound.
				if (App.Clock.Time > _lastSoundPlayTime + 0.05f)
				{
					App.Audio.Play(Rules.PaintSound, AudioGroups.Effects);
					_lastSoundPlayTime = App.Clock.Time;
				}
			}
			Executed?.Invoke(this, EventArgs.Empty);
		}

		protected IEnumerable<Decal> GetMirroredDecals(Ship ship, Decal decal, bool exactMirror = false)
		{
			return ship.DecalLayers[_getLayer()].GetMirroredDecals(decal, exactMirror);
		}

		protected void DrawRemoveDecalXRect(Rect rect)
		{
			// The X is drawn inside the rect, shrunk by the rules' deflate value. The last
			// argument follows the square root of the camera scale, so a scale of 4 gives 2.
			rect = rect.Inflate(-Rules.RemoveDecalXLineRectDeflate);
			Rules.RemoveDecalXLine.Draw(
				rect.TopLeftCorner, rect.BottomRightCorner,
				Color.White,
				Mathx.Sqrt(Sim.Camera.UniformScale)
			);
			Rules.RemoveDecalXLine.Draw(
				rect.TopRightCorner, rect.BottomLeftCorner,
				Color.White,
				Mathx.Sqrt(Sim.Camera.UniformScale)
			);
		}
	}
}
