/*
 * Four GUI styles for a part toggle, with implicit values 0 through 3.
 */
namespace Garvetix.Game;

internal enum PartToggleGuiStyle : int
{
	CycledButton, Popout, Switch, OffAlertSwitch
}
