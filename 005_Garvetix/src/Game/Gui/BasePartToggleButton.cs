/*
 * Implements a command-card button that shows and changes one mode toggle shared by the selected
 * parts or ships. Each input tick while the card is active, OnUpdatingUIState collects the
 * matching PartUIToggle instances, picks which mode the button shows, and handles mode hotkeys.
 * Mode changes never write the toggles directly: SetMode and RevertMode queue an
 * MPSetUITogglesInput through the net manager. The button's own Mode then follows the toggles'
 * reported modes on a later tick.
 */
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Halfling;
using Halfling.Gui;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Input;
using Garvetix.Simulation;
using Halfling.Collections;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Input;

namespace Garvetix.Game.Gui
{
	/// <summary>
	/// Concrete subclasses come from Create, chosen by Rules.Style; subclasses may override
	/// UpdateDisplayedToggleValues to draw per-mode state.
	/// </summary>
	abstract class BasePartToggleButton : ImageButton
	{
		/// <summary>
		/// Starting at int.MinValue makes the constructor's first Mode assignment differ, so the
		/// sprite and text of the first choice get applied.
		/// </summary>
		int p_mode = int.MinValue;

		public GameRoot Game { get; }
		public SimRoot Sim => Game.Sim;

		public PartToggleGuiRules Rules { get; }
		public int Mode
		{
			get { return p_mode; }
			private set
			{
				// OnUpdatingUIState assigns Mode on every tick, so this guard limits sprite and
				// text copying to real changes.
				if (value != p_mode)
				{
					p_mode = value;
					// First throws if no choice has this ModeNum, so Mode can only hold numbers
					// listed in Rules.Choices.
					PartToggleChoice choice = Rules.Choices.First(c => c.ModeNum == value);
					ImageSprite.CopySpriteFrom(choice.ButtonSprite);
					TextProvider = choice.ButtonTextKey;
					if (TextProvider == null)
						Text = "";
					ToolTips.TextProvider = choice.ButtonToolTipKey;
					if (ToolTips.TextProvider == null)
						Text = "";
				}
			}
		}


		protected BasePartToggleButton(BaseCommandCard commandCard, PartToggleGuiRules rules)
			: base(ShipGui.SHIP_BUTTON)
		{
			if (commandCard == null) throw new ArgumentNullException(nameof(commandCard));
			if (rules == null) throw new ArgumentNullException(nameof(rules));
			Game = commandCard.Game;
			Rules = rules;
			UserData = rules.SortOrder;
			ClickController.HotkeyMode = ClickMode.Invocation;

			StateNormalTextRenderer.XmlFormatting = true;
			StateHighlightedTextRenderer.XmlFormatting = true;
			StatePressedTextRenderer.XmlFormatting = true;
			StateDisabledTextRenderer.XmlFormatting = true;

			// Shows the first choice until a selection is evaluated; rules.Choices must not be
			// empty or this throws.
			Mode = rules.Choices[0].ModeNum;

			// Registers the per-tick refresh that drives visibility, the displayed mode and
			// hotkeys.
			commandCard.BeforeInputWhileActive(OnUpdatingUIState);
		}

		public static BasePartToggleButton Create(BaseCommandCard commandCard, GameGui gameGui,
			PartToggleGuiRules rules)
		{
			return rules.Style switch
			{
				PartToggleGuiStyle.CycledButton => new PartCycledToggleButton(commandCard, rules),
				PartToggleGuiStyle.Popout => new PartPopoutToggleButton(commandCard, gameGui, rules),
				var _ => throw new ArgumentOutOfRangeException()
			};
		}

		void OnUpdatingUIState(object sender, EventArgs e)
		{
			bool anyObjectSelected = false;
			bool canActiveObjectsBeToggled = false;
			using (var selectedToggles = TempList<PartUIToggle>.Alloc())
			{
				// Selected parts take priority; the selected ships are scanned only when no part
				// is selected.
				if (Sim.PlayerInput.SelectedParts.Count > 0)
				{
					foreach (var part in Sim.PlayerInput.SelectedParts)
					{
						if (PartUIToggle.GetOnPart(part, Rules.ToggleID) is PartUIToggle toggle)
							selectedToggles.Add(toggle);
					}
				}
				else
				{
					foreach (var ship in Sim.PlayerInput.SelectedShips)
						PartUIToggle.GetAllOnShip(ship, Rules.ToggleID, selectedToggles);
				}

				if (selectedToggles.Count > 0)
				{
					using var activeModes = TempHashSet<int>.Alloc();
					using var inactiveModes = TempHashSet<int>.Alloc();
					using var allAvailableModes = TempHashSet<int>.Alloc();
					foreach (var toggle in selectedToggles)
					{
						// Toggles on ships the local player cannot command are skipped entirely
						// and keep the button hidden if they are all there is.
						if (toggle.Ship.Commands.IsCommandableByLocalPlayer)
						{
							anyObjectSelected = true;
							// A toggle counts as changeable only when it is operational and either
							// needs no command or the local player can currently issue commands to
							// its ship.
							if (toggle.IsOperational &&
								(!toggle.Rules.RequiresCommand || toggle.Ship.Commands.CanExecuteCommandsFromLocalPlayer))
							{
								canActiveObjectsBeToggled = true;
								activeModes.Add(toggle.Mode);
							}
							else
								inactiveModes.Add(toggle.Mode);

							// A null AvailableChoices means the toggle accepts every choice in
							// Rules.Choices.
							if (toggle.Rules.AvailableChoices != null)
							{
								for (int j = 0; j < toggle.Rules.AvailableChoices.Count; j++)
									allAvailableModes.Add(toggle.Rules.AvailableChoices[j]);
							}
							else
							{
								for (int j = 0; j < Rules.Choices.Length; j++)
									allAvailableModes.Add(Rules.Choices[j].ModeNum);
							}
						}
					}

					if (activeModes.Count == 0)
					{
						// No controllable toggles, consider their modes for display purposes only
						foreach (int mode in inactiveModes)
							activeModes.Add(mode);
					}

					if (anyObjectSelected)
					{
						PartToggleDisplayOrder modeOrder = Rules.MultipleModesDisplayOrder;
						switch (modeOrder)
						{
							// Picks the earliest choice in Rules order that some toggle is in;
							// with choices [A, B, C] and active modes {C, B}, the button shows B.
							case PartToggleDisplayOrder.First:
								for (int i = 0; i < Rules.Choices.Length; i++)
								{
									var choice = Rules.Choices[i];
									var mode = choice.ModeNum;
									if (activeModes.Contains(mode))
									{
										Mode = mode;
										break;
									}
								}

								break;
							// Same scan from the end; with choices [A, B, C] and active modes {C,
							// B}, the button shows C.
							case PartToggleDisplayOrder.Last:
								for (int i = Rules.Choices.Length - 1; i >= 0; i--)
								{
									var choice = Rules.Choices[i];
									var mode = choice.ModeNum;
									if (activeModes.Contains(mode))
									{
										Mode = mode;
										break;
									}
								}

								break;
							default:
								throw new ArgumentOutOfRangeException();
						}

						if (canActiveObjectsBeToggled)
						{
							using var pressedChoices = TempHashSet<int>.Alloc();
							for (int i = 0; i < Rules.Choices.Length; i++)
							{
								var choice = Rules.Choices[i];
								// A hotkey counts only if at least one commandable selected toggle
								// offers that mode.
								if (Inputs.GetPartToggleHotkey(choice).WasPressed &&
									allAvailableModes.Contains(choice.ModeNum))
								{
									pressedChoices.Add(choice.ModeNum);
								}
							}

							if (pressedChoices.Count > 0)
							{
								// CycleMode moves to the next pressed mode after the current one.
								// If only the current mode's hotkey was pressed, it returns false,
								// and the current mode is either reverted to each toggle's
								// previous mode or re-sent to all toggles.
								if (!CycleMode(pressedChoices))
								{
									if (Rules.Choices.First(c => c.ModeNum == Mode).AllowHotkeyRevert)
										RevertMode(Mode);
									else
										SetMode(Mode);
								}
							}
						}
					}
					else
					{
						// Toggles exist, but none is commandable by the local player, so the
						// display falls back to the first choice.
						Mode = Rules.Choices[0].ModeNum;
					}

					UpdateDisplayedToggleValues(activeModes, allAvailableModes);
				}
			}

			// The button is visible when any commandable toggle is selected and takes input only
			// when at least one can be changed.
			SelfActive = anyObjectSelected;
			SelfInputActive = canActiveObjectsBeToggled;
		}

		protected virtual void UpdateDisplayedToggleValues(HashSet<int> activeModes, HashSet<int> availableModes)
		{ }

		/// <summary>
		/// Builds the legal modes from toggles the player may change: toggles that require a
		/// command need CanExecuteCommandsFromLocalPlayer, and others only need
		/// IsCommandableByLocalPlayer.
		/// </summary>
		protected void CycleMode()
		{
			using var selectedToggles = TempList<PartUIToggle>.Alloc();
			if (Sim.PlayerInput.SelectedParts.Count > 0)
			{
				foreach (var part in Sim.PlayerInput.SelectedParts)
				{
					if (PartUIToggle.GetOnPart(part, Rules.ToggleID) is PartUIToggle toggle)
						selectedToggles.Add(toggle);
				}
			}
			else
			{
				foreach (var ship in Sim.PlayerInput.SelectedShips)
					PartUIToggle.GetAllOnShip(ship, Rules.ToggleID, selectedToggles);
			}

			using var allAvailableModes = TempHashSet<int>.Alloc();
			foreach (var toggle in selectedToggles)
			{
				if (toggle.Rules.RequiresCommand
					? toggle.Ship.Commands.CanExecuteCommandsFromLocalPlayer
					: toggle.Ship.Commands.IsCommandableByLocalPlayer)
				{
					if (toggle.Rules.AvailableChoices != null)
					{
						for (int j = 0; j < toggle.Rules.AvailableChoices.Count; j++)
							allAvailableModes.Add(toggle.Rules.AvailableChoices[j]);
					}
					else
					{
						for (int j = 0; j < Rules.Choices.Length; j++)
							allAvailableModes.Add(Rules.Choices[j].ModeNum);
					}
				}
			}

			CycleMode(allAvailableModes);
		}

		protected bool CycleMode(ICollection<int> legalModes)
		{
			if (legalModes == null) throw new ArgumentNullException(nameof(legalModes));
			int curModeIndex = Algorithms.FindIndex(Rules.Choices, c => c.ModeNum == Mode);
			// Starts at offset 1 so the current mode is never picked; with 3 choices and the
			// current index 2, it tries index 0, then index 1.
			for (int i = 1; i < Rules.Choices.Length; i++)
			{
				int wrappedModeIndex = (curModeIndex + i) % Rules.Choices.Length;
				int mode = Rules.Choices[wrappedModeIndex].ModeNum;
				if (legalModes.Contains(mode))
				{
					SetMode(mode);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Only toggles still in modeToRevert whose PrevMode differs from it are sent back to their
		/// PrevMode.
		/// </summary>
		protected void RevertMode(int modeToRevert)
		{
			using var selectedToggles = TempList<PartUIToggle>.Alloc();
			if (Sim.PlayerInput.SelectedParts.Count > 0)
			{
				foreach (var part in Sim.PlayerInput.SelectedParts)
				{
					if (PartUIToggle.GetOnPart(part, Rules.ToggleID) is PartUIToggle toggle)
						selectedToggles.Add(toggle);
				}
			}
			else
			{
				foreach (var ship in Sim.PlayerInput.SelectedShips)
					PartUIToggle.GetAllOnShip(ship, Rules.ToggleID, selectedToggles);		
			}

			if (selectedToggles.Count > 0)
			{
				// Send command to change it
				MPSetUITogglesInput input = new MPSetUITogglesInput();
				foreach (var toggle in selectedToggles)
				{
					if (toggle.Mode == modeToRevert && toggle.PrevMode != toggle.Mode)
					{
						if (!toggle.Rules.RequiresCommand ||
							toggle.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
						{
							input.ToggleValues.Add((toggle, toggle.PrevMode));
						}
					}
				}	
				Game.NetManager.EnqueueInput(input);
			}
		}

		protected void SetMode(int mode)
		{
			using var selectedToggles = TempList<PartUIToggle>.Alloc();
			if (Sim.PlayerInput.SelectedParts.Count > 0)
			{
				foreach (var part in Sim.PlayerInput.SelectedParts)
				{
					if (PartUIToggle.GetOnPart(part, Rules.ToggleID) is PartUIToggle toggle)
						selectedToggles.Add(toggle);
				}
			}
			else
			{
				foreach (var ship in Sim.PlayerInput.SelectedShips)
					PartUIToggle.GetAllOnShip(ship, Rules.ToggleID, selectedToggles);
			}

			if (selectedToggles.Count > 0)
			{
				// Send command to change it
				MPSetUITogglesInput input = new MPSetUITogglesInput();
				foreach (var toggle in selectedToggles)
				{
					// Same permission rule as the hotkey path: uncommanded toggles always qualify,
					// and toggles that need a command need the local player's command rights.
					if (!toggle.Rules.RequiresCommand ||
							toggle.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
					{
						// Toggles that do not offer the requested mode are left unchanged rather
						// than forced into it.
						if (toggle.Rules.AvailableChoices == null || toggle.Rules.AvailableChoices.Contains(mode))
							input.ToggleValues.Add((toggle, mode));
					}
				}
				// Mode is not assigned here; the button picks up the new mode once the toggles
				// report it on a later tick.
				Game.NetManager.EnqueueInput(input);
			}
		}
	}
}
