/*
 * Places ringed point-of-interest doodads, adding a preview and a scale to the base placement
 * state. While the state is selected it owns a ring renderer, created in OnSelected and disposed
 * in OnDeselected. DrawOverlay uses that renderer to draw a half-transparent ring at the mouse at
 * the rules' default scale. Releasing the tool queues an input carrying the rules ID, the mouse
 * position and that default scale. Execute builds a RingedPOIDoodad from them, adds it to the
 * simulation and selects it for the issuing player, as the base state does.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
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
    class PlaceRingedPOIDoodadState : PlacePOIDoodadState
    {
        /// <summary>
        /// Hides the base Rules with the ringed type. Both refer to the same object passed to the
        /// constructor.
        /// </summary>
        public new RingedPOIDoodadRules Rules { get; }

        /// <summary>
        /// Null whenever the state is not selected, hence the null-conditional calls in DrawOverlay
        /// and OnDeselected.
        /// </summary>
        RingedPOIDoodad.RingRenderer _renderer;

        public PlaceRingedPOIDoodadState(GameRoot game, RingedPOIDoodadRules rules)
            : base(game, rules)
        {
            if (rules == null)
            {
                throw new ArgumentNullException(nameof(rules));
            }

            Rules = rules;
        }

        public override void OnSelected()
        {
            _renderer = new RingedPOIDoodad.RingRenderer(null, Rules, new POIDoodadRules.Parameters());
        }

        public override void OnDeselected()
        {
            // Releases the renderer made in OnSelected; the next selection makes a new one.
            _renderer?.Dispose();
            _renderer = null;
        }

        public override void DrawOverlay()
        {
            // Alpha 0.5 makes the preview semi-transparent. The scale is DefaultScale, the same
            // value Input sends, so the preview matches the size that gets placed.
            _renderer?.Draw(Sim.WorldMouseLoc, Rules.DefaultScale, Sim.Camera.WorldUniformScale, new Color(1f, 1f, 1f, 0.5f), 1f, false);
            base.DrawOverlay();
        }

        /// <summary>
        /// Replaces the base Input without calling it, so only the ringed input is queued.
        /// </summary>
        public override void Input()
        {
            if (Inputs.Game.UseTool.WasReleased)
            {
                Game.NetManager.EnqueueInput(new MPPlaceRingedPOIDoodadInput(
                    Rules.ID, 
                    Sim.WorldMouseLoc,
                    Rules.DefaultScale,
                    !Inputs.Game.AppendSelection));

                if (!Inputs.Game.AppendSelection)
                {
                    Game.Gui.StateSelectionManager.ClearSelected();
                }
            }
        }

        [SerialDerivedType(TypeName = "PlaceRingedPOIDoodad")]
        [ReflectiveSerialization(Explicit = true)]
        public class MPPlaceRingedPOIDoodadInput : MPInput
        {
            [Serialize]
            public ID<DoodadRules> DoodadID { get; private set; }

            [Serialize]
            public Vector2 Location { get; private set; }

            /// <summary>
            /// Serialized, so Execute uses the scale captured at click time rather than reading it
            /// from the rules again.
            /// </summary>
            [Serialize]
            public float Scale { get; private set; }

            readonly bool _localSelect;

            public MPPlaceRingedPOIDoodadInput(ID<DoodadRules> doodadID, Vector2 loc, float scale, bool localSelect)
            {
                DoodadID = doodadID;
                Location = loc;
                Scale = scale;
                _localSelect = localSelect;
            }

            public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
            {
                // The ID must name RingedPOIDoodadRules, or the cast throws.
                RingedPOIDoodadRules rules = (RingedPOIDoodadRules)GameApp.Rules.GetDoodadRules(DoodadID);

                RingedPOIDoodad poiDoodad = new(
                    rules,
                    Location,
                    Scale,
                    new POIDoodadRules.Parameters(),
                    default,
                    null,
                    null,
                    null);

                game.Sim.Doodads.Add(poiDoodad);

                if (_localSelect && playerID == game.NetManager.LocalPlayerID)
                {
                    var mode = (CreativeGameModeManager)game.Mode;
                    game.Gui.ActivateSelectionState(mode.SelectObjectsState);
                    mode.SelectObjectsState.SelectObject(poiDoodad, false);
                }
            }
        }
    }
}
