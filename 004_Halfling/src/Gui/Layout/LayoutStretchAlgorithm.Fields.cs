/*
 * Stores the direction in which LayoutStretchAlgorithm places children, set once when the instance
 * is built.
 */
using Halfling.Gui.Components.Children;

namespace Halfling.Gui.Layout
{
	public partial class LayoutStretchAlgorithm : ILayoutAlgorithm
	{
		/// <summary>
		/// Readonly, so a shared instance keeps the same direction for every container.
		/// </summary>
		private readonly LayoutDirection _direction;
	}
}
