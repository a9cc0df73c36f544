/*
 * Serves as an abstract base for command-card layout boxes and holds the game root, from which the
 * sim and the GUI rules are read. CreatePartCommandButtons fills a box with buttons for the part
 * trigger, targetor and toggle rules, in that order. When requireShowWithShipCommands is set, it
 * skips rules not flagged ShowWithShipCommands.
 */
using Garvetix.Simulation;
using Halfling;
using Halfling.Gui;
using System;

namespace Garvetix.Game.Gui
{
    internal abstract class BaseCommandCard : LayoutBox
    {
        public GameRoot Game { get; }
        public SimRoot Sim => Game.Sim;
        public GameGuiRules Rules => Game.Rules.GameGui;

        protected BaseCommandCard(GameRoot game) : base()
        {
            if (game == null)
            {
                throw new ArgumentNullException(nameof(game));
            }
            Game = game;
        }

        protected void CreatePartCommandButtons(GameGui gameGui, LayoutBox commandsBox, bool requireShowWithShipCommands = false)
        {
            foreach (var triggerRule in Rules.PartTriggers)
            {
                if (!requireShowWithShipCommands || triggerRule.ShowWithShipCommands)
                {
                    commandsBox.AddChild(new PartTriggerButton(this, triggerRule));
                }
            }
            foreach (var targetRule in Rules.PartTargetors)
            {
                if (!requireShowWithShipCommands || targetRule.ShowWithShipCommands)
                {
                    // Targetor buttons join the GUI's shared state selection manager and are
                    // registered in its SelectionStates map under the button itself.
                    var commandButton = new PartTargetorButton(this, targetRule);
                    commandButton.SelectionController.SelectionManager = gameGui.StateSelectionManager;
                    commandsBox.AddChild(commandButton);
                    gameGui.SelectionStates.Add(commandButton, commandButton.SelectionState);
                    // The cancel button is added directly after its own targetor button, so the
                    // two sit next to each other in the box.
                    if (targetRule.HasCancelButton)
                    {
                        commandsBox.AddChild(new PartTargetorCancelButton(this, targetRule));
                    }
                }
            }
            foreach (var toggleRule in Rules.PartToggles)
            {
                if (!requireShowWithShipCommands || toggleRule.ShowWithShipCommands)
                {
                    // Toggle buttons come from a factory that receives both this card and the GUI.
                    commandsBox.AddChild(BasePartToggleButton.Create(this, gameGui, toggleRule));
                }
            }
        }
    }
}
