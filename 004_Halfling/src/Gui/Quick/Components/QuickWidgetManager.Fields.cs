using Halfling.Gui.Components.Children;
using System;
using System.Collections.Generic;

namespace Halfling.Gui.Quick.Components
{
	public partial class QuickWidgetManager
	{
		public readonly partial struct LayoutStackFrame
		{
			/// <summary>
			/// Gets the children that receive widgets declared without a dock mode modifier.
			/// </summary>
			public WidgetLayoutChildren<Widget> Children { get; }

			/// <summary>
			/// Gets the children that receive widgets declared with a dock mode modifier, or null.
			/// </summary>
			public WidgetDockedChildren<Widget> DockedChildren { get; }
		}

		private partial class QuickGuiImpl
		{
			private readonly LinkedList<DeclaredWidget> _prevDeclaredWidgets;
			private readonly LinkedList<DeclaredWidget> _newDeclaredWidgets;
			private readonly Dictionary<WidgetChildren<Widget>, int> _nextInsertionIndexes;
			private readonly Dictionary<(Type, string), object> _variables;
			private readonly Stack<LayoutStackFrame> _layoutStack;
			private readonly QuickWidgetManager _manager;
			private QuickGuiPhase _phase;
			private LinkedListNode<DeclaredWidget> _nextRetrievalNode;

		}

		private partial class DeclaredWidget
		{
			private readonly object _type;
			private readonly List<IQuickWidgetModifier> _modifiers;

			/// <summary>
			/// Gets the declared widget.
			/// </summary>
			public Widget Instance { get; }
		}

		private readonly QuickGuiImpl _quickGui;
		private WidgetLayoutChildren<Widget> p_children;
		private WidgetDockedChildren<Widget> p_dockedChildren;

		/// <summary>
		/// Gets or sets the method that declares the widgets, run in each pass of each frame.
		/// </summary>
		public QuickGuiCallback Callback { get; set; }

		/// <summary>
		/// Gets the root of the widget this manager is attached to.
		/// </summary>
		private IGuiRoot Root
		{
			get
			{
				return Widget?.Root;
			}
		}

	}
}
