/*
 * Whether the save-game dialog loads or saves, valued 0 and 1.
 */
namespace Garvetix.Gui;

internal enum LoadSaveGameDialogMode : int
{
    Load = 0, Save = 1
}
