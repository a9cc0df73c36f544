/*
 * Exposes the tile brush currently used for painting.
 */
using Garvetix.Game.Gui.Brushes;
using Halfling.Gui;

namespace Garvetix.Game.Gui.Paint
{
    interface IPaintModeProvider
    {
        TileBrush Brush { get; }
    }
}
