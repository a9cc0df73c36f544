/*
 * Selectable sim object that can show a configuration window.
 */
namespace Garvetix.Simulation
{
	internal interface IConfigurableSimObject : ISelectableSimObject
	{
		void ShowConfigWindow();
	}
}
