/*
 * Exposes whether blueprints are being edited and the current tile brush.
 */
using Garvetix.Game.Gui.Brushes;
using Garvetix.Ships;
using Halfling.Gui;

namespace Garvetix.Game.Gui.Build
{
    interface IBuildModeProvider
    {
        bool IsEditingBlueprints { get; }
        TileBrush Brush { get; }
    }
}
