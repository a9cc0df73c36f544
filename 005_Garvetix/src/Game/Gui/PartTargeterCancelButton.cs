/*
 * Shows a cancel button for one part-targeter kind and, when clicked, asks the network layer to
 * clear explicit targets on the matching weapons of the local player's selection. Both the click
 * handler and the per-input update gather targeters the same way. They use the selected parts if
 * any part is selected, and otherwise every targeter on the selected ships. The update pass,
 * registered with the command card in the constructor, decides whether the button is shown and
 * clickable, and turns a hotkey press into a click.
 */
using Garvetix.Data;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Halfling.Gui;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Text;
using Halfling.Pooling;
using System;
using System.Linq;

namespace Garvetix.Game.Gui
{
    class PartTargeterCancelButton : ImageButton
    {
        public GameRoot Game { get; }
        public SimRoot Sim => Game.Sim;
        public PartTargeterGuiRules Rules { get; }

        //===

        public PartTargeterCancelButton(BaseCommandCard commandCard, PartTargeterGuiRules rules)
            : base(rules.CancelButtonSprite, ShipGui.SHIP_COMMAND_BUTTON)
        {
            if (commandCard == null)
                throw new ArgumentNullException(nameof(commandCard));
            if (rules == null)
                throw new ArgumentNullException(nameof(rules));
            Game = commandCard.Game;
            Rules = rules;

            // Every state renderer gets XmlFormatting, so markup in the label text renders the
            // same whether the button is normal, highlighted, pressed or disabled.
            TextProvider = rules.CancelButtonTextKey;
            StateNormalTextRenderer.XmlFormatting = true;
            StateHighlightedTextRenderer.XmlFormatting = true;
            StatePressedTextRenderer.XmlFormatting = true;
            StateDisabledTextRenderer.XmlFormatting = true;
            ToolTips.TextProvider = rules.CancelButtonToolTipKey;
            UserData = rules.SortOrder;
            ClickController.HotkeyMode = ClickMode.Press;
            Clicked += OnClicked;
            // OnUpdatingUIState runs before input while the command card is active; it is the only
            // place the hotkey is polled.
            commandCard.BeforeInputWhileActive(OnUpdatingUIState);
        }

        //===

        private void OnClicked(object sender, EventArgs e)
        {
            using (var tempTargeters = TempList<PartUITargeter>.Alloc())
            {
                // A part selection takes precedence: ships are consulted only when no part is
                // selected, and selected parts lacking a targeter with this ID are skipped.
                if (Sim.PlayerInput.SelectedParts.Count > 0)
                {
                    foreach (var part in Sim.PlayerInput.SelectedParts)
                    {
                        var partTargeter = PartUITargeter.GetOnPart(part, Rules.TargeterID);
                        if (partTargeter != null)
                            tempTargeters.Add(partTargeter);
                    }
                }
                else
                {
                    foreach (var ship in Sim.PlayerInput.SelectedShips)
                        PartUITargeter.GetAllOnShip(ship, Rules.TargeterID, tempTargeters);
                }

                var input = new MPClearTargetsInput();
                foreach (var partTargeter in tempTargeters)
                {
                    // These three checks match the clickability test in OnUpdatingUIState, so a
                    // click only clears weapons the update pass counted; a targeter that does not
                    // RequiresCommand skips the CanExecuteCommandsFromLocalPlayer check.
                    if (partTargeter.Ship.Commands.IsCommandableByLocalPlayer &&
                        partTargeter.IsOperational &&
                        (!partTargeter.Rules.RequiresCommand || partTargeter.Ship.Commands.CanExecuteCommandsFromLocalPlayer))
                    {
                        foreach (var weaponID in partTargeter.Rules.Weapons)
                        {
                            var weapon = partTargeter.Part.GetComponent<Weapon>(weaponID);
                            // Only weapons currently showing at least one explicit target are
                            // added to the clear request.
                            if (weapon.ExplicitTargets.DisplayedCount > 0)
                                input.Weapons.Add(weapon);
                        }
                    }
                }
                // The clear is enqueued as a single MPClearTargetsInput covering every qualifying
                // weapon across the selection.
                Game.NetManager.EnqueueInput(input);
            }
        }

        private void OnUpdatingUIState(object sender, EventArgs e)
        {
            // hotkeyEnabled means the button is visible; hotkeyInputEnabled means it also accepts
            // input.
            var hotkeyEnabled = false;
            var hotkeyInputEnabled = false;
            using (var tempTargeters = TempList<PartUITargeter>.Alloc())
            {
                if (Sim.PlayerInput.SelectedParts.Count > 0)
                {
                    foreach (var part in Sim.PlayerInput.SelectedParts)
                    {
                        var partTargeter = PartUITargeter.GetOnPart(part, Rules.TargeterID);
                        if (partTargeter != null)
                            tempTargeters.Add(partTargeter);
                    }
                }
                else
                {
                    foreach (var ship in Sim.PlayerInput.SelectedShips)
                        PartUITargeter.GetAllOnShip(ship, Rules.TargeterID, tempTargeters);
                }

                foreach (var uiTargeter in tempTargeters)
                {
                    // Any commandable targeter makes the button visible, even if nothing on it can
                    // be cleared, e.g. one own ship with no displayed targets gives a visible but
                    // inactive button.
                    if (uiTargeter.Ship.Commands.IsCommandableByLocalPlayer)
                    {
                        hotkeyEnabled = true;
                        if (uiTargeter.IsOperational &&
                            (!uiTargeter.Rules.RequiresCommand || uiTargeter.Ship.Commands.CanExecuteCommandsFromLocalPlayer) &&
                            uiTargeter.Rules.Weapons.Any(delegate (ID<PartComponentRules> id) {
                                return uiTargeter.Part.GetComponent<Weapon>(id).ExplicitTargets.DisplayedCount > 0;
                            }))
                        {
                            hotkeyInputEnabled = true;
                            // Once one targeter is clickable both flags are settled, so the rest
                            // need not be checked.
                            break;
                        }
                    }
                }

                // A hotkey press acts only when the button would accept a mouse click, and it goes
                // through the click controller so OnClicked runs the same path.
                if (hotkeyEnabled && hotkeyInputEnabled && Inputs.GetPartTargeterCancelHotkey(Rules).WasPressed)
                    ClickController.InvokeClicked();

                SelfActive = hotkeyEnabled;
                SelfInputActive = hotkeyInputEnabled;
            }
        }
    }
}
