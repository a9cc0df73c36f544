/*
 * Declares a three-level setting for indicator interactions and a callback type that is told
 * whether ship buttons should show.
 */
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Input;
using Halfling;
using Garvetix.Game;
using System.Runtime.CompilerServices;
using Garvetix.Localization;
using Garvetix.Simulation;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Garvetix.Ships;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Commands;
using Garvetix.Crew;
using Halfling.Graphics;
using Garvetix.Gui;

namespace Garvetix.Game.Gui
{
    internal enum IndicatorInteractionsMode
    {
        /// <summary>
        /// Full has the value zero, so an unset field means full interaction.
        /// </summary>
        Full,
        Partial,
        None,
    }

    internal delegate void ToolboxButtonsUpdater(bool showShipButtons);
}
