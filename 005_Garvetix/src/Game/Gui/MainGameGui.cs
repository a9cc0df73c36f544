using Halfling.Geometry;
using Halfling.Gui.Events;
using Halfling.Gui;
using Halfling.Input;
using Halfling;
using Garvetix.Game;
using System.Runtime.CompilerServices;
using Garvetix.Localization;
using Halfling.Gui.Components.Input.Actions;
using Halfling.Input.Commands;
using Garvetix.Campaigns;
using Garvetix.Simulation;
using Halfling.Commands;
using Garvetix.Game.Multiplayer;
using Garvetix.Campaigns.Chapter3;
using Garvetix.Player;
using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Garvetix.Ships;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Commands;
using Garvetix.Crew;
using Halfling.Scene2D.Components.Graphics;
using Halfling.Graphics;
using Halfling.SceneGraphs.Tween;
using Halfling.SceneGraphs;
using Garvetix.Gui.SceneGraphs;
using Garvetix.Gui;

namespace Garvetix.Game.Gui
{
    /// <summary>
    /// How much the player can interact with indicators, from all of it down to none.
    /// </summary>
    internal enum IndicatorInteractionsMode
    {
        Full,
        Partial,
        None,
    }

    /// <summary>
    /// Called with whether the ship buttons should appear in the toolbox.
    /// </summary>
    internal delegate void ToolboxButtonsUpdater(bool showShipButtons);
}
