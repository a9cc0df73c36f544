using System.Collections.Generic;
using Halfling.Gui.Components.Children;

namespace Halfling.Gui.Layout
{
	public partial class LayoutCenterAlgorithm : ILayoutAlgorithm
	{
		private readonly LayoutArrangement _arrangement;
		private readonly bool _wrap;

		private partial class RowOrColumn
		{
			/// <summary>The widgets of this row or column, in placing order.</summary>
			public List<Widget> Widgets { get; }

			/// <summary>The extent of the group across its widgets, padding included.</summary>
			public float Width { get; private set; }

			/// <summary>The extent of the group across its widgets, padding included.</summary>
			public float Height { get; private set; }
		}
	}
}
