/*
 * Holds the serialized GUI assets for the comms tool, plus a selection state that asks the toolbox
 * each input pass for a target ship and a ship able to call it. It then sets the cursor and starts
 * a call when the tool button is pressed. Rules and SimMode are read fresh from the global game
 * rules and the current sim mode on every access, never cached.
 */
using System;
using Garvetix.Game.SelectionStates;
using Garvetix.Ships.Parts;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Serialization;
using Halfling.Windows;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Game;
using Halfling.Audio;

namespace Garvetix.Modes.Career.Comms
{
	/// <summary>
	/// Because serialization is explicit, only members marked Serialize are loaded.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class CommsGuiRules
	{
		[Serialize] public ISprite ToolIcon;
		[Serialize] public ISprite HailIcon;
		[Serialize] public ISprite AcceptHailIcon;
		[Serialize] public ISprite DeclineHailIcon;
		[Serialize] public ISprite HailingIcon;
		[Serialize] public ISprite AIHailingIcon;
		[Serialize] public ISprite HailingFailedIcon;
		[Serialize] public ISoundEffect HailingSound;
		[Serialize] public ISoundEffect HailAnsweredSound;
		[Serialize] public ISoundEffect HailFailedSound;
		[Serialize] public Cursor CursorValid;
		[Serialize] public Cursor CursorInvalid;
		[Serialize] public IMaterial RadioUnderlayUntargetedMaterial;
		[Serialize] public IMaterial RadioUnderlayTargetedMaterial;
		[Serialize] public IMaterial HailUnderlayUntargetedMaterial;
		[Serialize] public IMaterial HailUnderlayTargetedMaterial;
		[Serialize] public IMaterial HailUnderlayDecliningMaterial;

		// Icons for the Comms Panel
		[Serialize] public ISprite MissionsTabIcon;
		[Serialize] public ISprite HireTabIcon;
		[Serialize] public ISprite TradeTabIcon;
		[Serialize] public ISprite TechsTabIcon;
		[Serialize] public ISprite DialogueTabIcon;
	}

	class CommsState : BaseSelectionState
	{
		readonly CommsToolbox _toolbox;

		public CommsGuiRules Rules
		{
			get
			{
				return GameApp.Rules.CareerMode.Gui.Comms;
			}
		}

		public CareerSimModeManager SimMode
		{
			get
			{
				// The cast throws if the current sim mode is some other type.
				return (CareerSimModeManager)Sim.Mode;
			}
		}

		public override bool ClearOnEscape
		{
			get
			{
				return false;
			}
		}

		public override bool DisableSelectionOverlays
		{
			get
			{
				return true;
			}
		}

		public CommsState(CommsToolbox toolbox)
			: base(toolbox.Game)
		{
			if (toolbox == null)
				throw new ArgumentNullException("toolbox");

			_toolbox = toolbox;
		}

		public override void Input()
		{
			var targetShip = _toolbox.GetTargetShip();
			// With no target, or no ship able to call it, nothing happens and the cursor keeps its
			// previous value.
			if (targetShip != null && _toolbox.GetBestCallerShip(targetShip) != null)
			{
				// The cursor is only changed while the toolbox has no override target set.
				if (_toolbox.OverrideTargetShip == null)
				{
					Game.Cursor = targetShip != null ? Rules.CursorValid : Rules.CursorInvalid;
				}

				if (Inputs.Game.UseTool.WasPressed && targetShip != null)
				{
					// The second argument tells the call whether the target belongs to the local
					// player.
					_toolbox.DoShipCall(targetShip, targetShip.IsLocalPlayerShip);
				}
			}
		}
	}
}
