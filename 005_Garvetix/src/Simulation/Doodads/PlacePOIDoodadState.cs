/*
 * Places a point-of-interest doodad where the player releases the tool button. The click does not
 * change the simulation directly: Input packs the rules ID and the world mouse position into a
 * serializable MPInput and queues it on the net manager. Execute later builds the doodad from
 * those values and adds it to the simulation. The issuing player then gets the new doodad
 * selected, unless they held the append-selection input.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.SelectionStates;
using Garvetix.Modes.Career.Missions.Objectives;
using Garvetix.Modes.Creative;
using Garvetix.Generators.Simulation;
using Halfling.Serialization;
using Halfling.Geometry;
using System;
using Garvetix.Input;
using Halfling.Input;
using Halfling.Network;
using Halfling.Graphics;

namespace Garvetix.Simulation.Doodads
{
    class PlacePOIDoodadState : BaseSelectionState
    {
        /// <summary>
        /// Rules whose ID is sent with each placement; the constructor rejects null.
        /// </summary>
        public POIDoodadRules Rules { get; }

        public PlacePOIDoodadState(GameRoot game, POIDoodadRules rules)
            : base(game)
        {
            if (rules == null)
            {
                throw new ArgumentNullException(nameof(rules));
            }

            Rules = rules;
        }

        public override void Input()
        {
            if (Inputs.Game.UseTool.WasReleased)
            {
                // The doodad is created in Execute when this input is processed, not here. The
                // last argument is true unless append-selection is held.
                Game.NetManager.EnqueueInput(new MPPlacePOIDoodadInput(
                    Rules.ID,
                    Sim.WorldMouseLoc,
                    !Inputs.Game.AppendSelection));

                if (!Inputs.Game.AppendSelection)
                {
                    Game.Gui.StateSelectionManager.ClearSelected();
                }
            }
        }

        [SerialDerivedType(TypeName = "PlacePOIDoodad")]
        [ReflectiveSerialization(Explicit = true)]
        public class MPPlacePOIDoodadInput : MPInput
        {
            [Serialize]
            public ID<DoodadRules> DoodadID { get; private set; }

            [Serialize]
            public Vector2 Location { get; private set; }

            /// <summary>
            /// Not marked for serialization. It only takes effect when the player ID passed to
            /// Execute matches the local player.
            /// </summary>
            readonly bool _localSelect;

            public MPPlacePOIDoodadInput(ID<DoodadRules> doodadID, Vector2 loc, bool localSelect)
            {
                DoodadID = doodadID;
                Location = loc;
                _localSelect = localSelect;
            }

            public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
            {
                // The ID is resolved back to rules and cast, so it must name POIDoodadRules.
                POIDoodadRules rules = (POIDoodadRules)GameApp.Rules.GetDoodadRules(DoodadID);

                POIDoodad poiDoodad = new(
                    rules,
                    Location,
                    new POIDoodadRules.Parameters(),
                    default,
                    null,
                    null,
                    null);
                
                game.Sim.Doodads.Add(poiDoodad);

                if (_localSelect && playerID == game.NetManager.LocalPlayerID)
                {
                    // Selecting assumes creative mode; the cast throws for any other mode.
                    var mode = (CreativeGameModeManager)game.Mode;
                    game.Gui.ActivateSelectionState(mode.SelectObjectsState);
                    mode.SelectObjectsState.SelectObject(poiDoodad, false);
                }
            }
        }
    }
}
