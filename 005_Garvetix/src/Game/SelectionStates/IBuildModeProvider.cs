/*
 * Exposes the tile brush and a blueprint-editing flag for build mode.
 */
using Garvetix.Game.Gui.Brushes;

namespace Garvetix.Game.SelectionStates;

internal interface IBuildModeProvider
{
    bool IsEditingBlueprints { get; }

    TileBrush Brush { get; }
}
