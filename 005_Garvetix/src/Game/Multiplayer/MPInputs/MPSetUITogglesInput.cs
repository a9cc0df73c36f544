/*
 * Applies a batch of UI toggle modes to ship parts for multiplayer play. Execute works in two
 * passes. The first pass copies each allowed pair into a pooled temporary list. The second sets
 * each toggle's Mode and notifies the part's matching blueprint part, if there is one. Unless
 * force is set, a toggle is dropped if it has no ship, is not operational, its ship is not in the
 * sim, or its part is destroyed. It is also dropped when the rules require a command and the
 * player cannot execute commands, except in the build-mode case described below.
 */
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts.UI;
using Halfling;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization;
using System;
using System.Collections.Generic;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetUIToggle")]
    internal class MPSetUITogglesInput : MPInput
    {
        /// <summary>
        /// When true, toggles whose rules set AlwaysAllowInBuildMode skip the command-permission
        /// check while the ship's construction is legal.
        /// </summary>
        [Serialize(Optional = false)]
        public bool IsBuildMode { get; set; }

        public override bool IsEmpty
        {
            get
            {
                return ToggleValues.Count == 0;
            }
        }

        [Serialize(ReadContentOnly = true)]
        public List<(PartUIToggle Toggle, int Value)> ToggleValues { get; } = new List<(PartUIToggle, int)>();

        public MPSetUITogglesInput()
        {
        }

        public MPSetUITogglesInput(PartUIToggle toggle, int value)
        {
            if (toggle == null)
            {
                throw new ArgumentNullException("toggle");
            }
            ToggleValues.Add((toggle, value));
        }

        public MPSetUITogglesInput(IDictionary<PartUIToggle, int> toggleValues)
        {
            if (toggleValues == null)
            {
                throw new ArgumentNullException("toggleValues");
            }
            foreach(KeyValuePair<PartUIToggle, int> kvp in toggleValues)
            {
                ToggleValues.Add((kvp.Key, kvp.Value));
            }
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            using TempList<(PartUIToggle Toggle, int Value)> toggleValues = TempList<(PartUIToggle, int)>.Alloc();
            // The accepted pairs go into a pooled TempList that the using declaration releases at
            // the end of the method.
            foreach (var (toggle, value) in ToggleValues)
            {
                var partUiToggle = toggle;
                int mode = value;
                if (!force)
                {
                    // Example: with IsBuildMode true, AlwaysAllowInBuildMode true and legal
                    // construction, the bracketed clause is false, so the toggle passes without
                    // command rights. If any of those three is false, RequiresCommand decides
                    // whether CanExecuteCommandsFrom must pass.
                    if (partUiToggle?.Ship == null || !partUiToggle.IsOperational
                        || !partUiToggle.Ship.ExistsInSim(game.Sim) || partUiToggle.Part.IsDestroyed
                        || ((!IsBuildMode || !partUiToggle.Rules.AlwaysAllowInBuildMode || !partUiToggle.Ship.IsConstructionLegal) && partUiToggle.Rules.RequiresCommand && !partUiToggle.Ship.Commands.CanExecuteCommandsFrom(playerIndex)))
                    {
                        continue;
                    }
                }
                ((List<(PartUIToggle, int)>)toggleValues).Add((partUiToggle, mode));
            }
            // Because changes are applied only after filtering, every check in the first pass sees
            // the state before this batch changed any toggle.
            foreach ((PartUIToggle, int) toggleValue in (List<(PartUIToggle, int)>)toggleValues)
            {
                (PartUIToggle, int) entry = toggleValue;
                var partUiToggle = entry.Item1;
                int newMode = entry.Item2;
                partUiToggle.Mode = newMode;
                // Tells the part's matching blueprint part, if there is one, that its toggle
                // states changed.
                partUiToggle.Part.MatchingBlueprintPart?.OnPartUIToggleStatesChanged();
            }
        }
    }
}
