/*
 * Exposes the tile brush that painting uses.
 */
using Garvetix.Game.Gui.Brushes;

namespace Garvetix.Game.SelectionStates;

internal interface IPaintModeProvider
{
    TileBrush Brush { get; }
}
