using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Gui.Quick.WidgetTypes;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Halfling.Gui.Quick.Components
{

	/// <summary>
	/// A widget component that can manage the widgets that are direct children of the widget it is
	/// attached to with a "quick" gui API.
	/// </summary>
	public partial class QuickWidgetManager : WidgetComponent
	{
		/// <summary>
		/// Gets the struct that represents a entry on the layout stack for the QuickGui.
		/// </summary>
		public readonly partial struct LayoutStackFrame
		{
			/// <summary>
			/// Children receives widgets declared without a dock mode modifier. DockedChildren may
			/// be null, and docked declarations then go to Children instead.
			/// </summary>
			public LayoutStackFrame(WidgetLayoutChildren<Widget> children,
				WidgetDockedChildren<Widget> dockedChildren)
			{
				Children = children;
				DockedChildren = dockedChildren;
			}
		}

		/// <summary>
		/// Gets the QuickGui implementation that is managed by the QuickWidgetManager.
		/// </summary>
		private partial class QuickGuiImpl : QuickGui
		{
			/// <summary>
			/// Initializes a new instance of the QuickWidgetManager.QuickGuiImpl class.
			/// </summary>
			/// <param name="manager">
			/// The QuickWidgetManager that the widget declaration operations will be performed on.
			/// </param>
			public QuickGuiImpl(QuickWidgetManager manager)
			{
				// _prevDeclaredWidgets holds the widgets kept from the last declaration pass, in
				// declaration order. _newDeclaredWidgets collects the current pass until
				// DoDeclarations moves it across.
				_prevDeclaredWidgets = new LinkedList<DeclaredWidget>();
				_newDeclaredWidgets = new LinkedList<DeclaredWidget>();
				_nextInsertionIndexes = new Dictionary<WidgetChildren<Widget>, int>();
				_variables = new Dictionary<(Type, string), object>();
				_layoutStack = new Stack<LayoutStackFrame>();
				_manager = manager;
			}

			/// <summary>
			/// Gets the root widget that the quick gui is operating with.
			/// </summary>
			public override IGuiRoot Root
			{
				get
				{
					return _manager.Root;
				}
			}

			/// <summary>
			/// Gets or sets the layout algorithm which should be used in the parent widget to compute
			/// where the children widgets will be placed.
			/// </summary>
			public override ILayoutAlgorithm LayoutAlgorithm
			{
				get
				{
					return _manager.Children.LayoutAlgorithm;
				}
				set
				{
					_manager.Children.LayoutAlgorithm = value;
				}
			}

			/// <summary>
			/// Performs declarations on the quick gui.
			/// </summary>
			public void DoDeclarations()
			{
				// The manager's own containers are pushed as the base layout frame, so the
				// callback's pushes and pops must balance around it. If the callback pops one time
				// too many, the PopLayout below throws.
				_phase = QuickGuiPhase.Declaration;

				PushLayout(_manager.Children, _manager.DockedChildren);

				_manager.Callback?.Invoke(this);

				PopLayout();
				if (_layoutStack.Count > 0)
				{
					throw new InvalidOperationException(
						"Not all calls to PushLayout() have been balanced by calls to PopLayout().");
				}
				if (GetModifierStackCount() > 0)
				{
					throw new InvalidOperationException(
						"Not all calls to PushModifiers() have been balanced by calls to PopModifiers().");
				}
				// Insertion indexes restart at zero every pass, so the first declaration under a
				// parent goes to child index 0.
				_nextInsertionIndexes.Clear();

				// Widgets reused in this pass were already taken out of _prevDeclaredWidgets, so
				// Clear only detaches the ones that were not declared again.
				Clear();
				// Nodes are moved rather than re-created, because a LinkedListNode must be removed
				// from one list before it can be added to another. Order is kept, and DoOutputs
				// walks this declaration order.
				while (_newDeclaredWidgets.Count > 0)
				{
					var node = _newDeclaredWidgets.First;
					_newDeclaredWidgets.RemoveFirst();
					_prevDeclaredWidgets.AddLast(node);
				}

				_phase = QuickGuiPhase.None;
			}

			/// <summary>
			/// Performs output retrieval from the quick gui.
			/// </summary>
			public void DoOutputs()
			{
				// Outputs come from the widgets kept by the last DoDeclarations, read one at a
				// time in declaration order. The callback must ask for them in the same order it
				// declared them. No layout frame is pushed in this phase.
				_phase = QuickGuiPhase.Output;

				_nextRetrievalNode = _prevDeclaredWidgets.First;
				_manager.Callback?.Invoke(this);

				if (GetModifierStackCount() > 0)
				{
					throw new InvalidOperationException(
						"Not all calls to PushModifiers() have been balanced by calls to PopModifiers().");
				}

				_phase = QuickGuiPhase.None;
			}


			/// <summary>
			/// Clears any widgets that had been declared in prior frames.  Used when either a call to
			/// GuiFrame was skipped or when a widget is removed from a stateful GUI.
			/// </summary>
			public void Clear()
			{
				// Widgets are removed from the back of the list. A widget whose Parent is not a
				// WidgetChildren<Widget> stops being tracked but is not detached here.
				while (_prevDeclaredWidgets.Count > 0)
				{
					var widget = _prevDeclaredWidgets.Last.Value.Instance;
					var parent = widget.Parent as WidgetChildren<Widget>;
					parent?.Remove(widget);
					_prevDeclaredWidgets.RemoveLast();
				}
			}

			/// <summary>
			/// Sets the value of a variable of the specified type.
			/// </summary>
			/// <param name="variableName">
			/// The name that the variable will be keyed as.
			/// </param>
			/// <param name="value">
			/// The value that will be set as the variable and any references to it.
			/// </param>
			/// <typeparam name="T">
			/// The type of the variable. This determines both the namespace and type of the variable
			/// being requested.
			/// </typeparam>
			public override void SetVariable<T>(string variableName, T value)
			{
				// Variables are keyed by both T and the name, so the same name used with another T
				// refers to a separate variable.
				var var = GetVariable<T>(variableName);
				var.Value = value;
			}

			/// <summary>
			/// Gets the current phase of the GUI.
			/// </summary>
			/// <returns>
			/// The current QuickGuiPhase of the GUI, or QuickGuiPhase.None if there is no operation
			/// being done with the GUI.
			/// </returns>
			protected override QuickGuiPhase GetPhase()
			{
				return _phase;
			}


			/// <summary>
			/// Declares a widget.
			/// </summary>
			/// <param name="widgetType">
			/// The type of widget that will be declared.
			/// </param>
			/// <param name="modifiers">
			/// The widget modifiers that will be applied to the declaration.
			/// </param>
			/// <typeparam name="TWidget">
			/// The specific widget type that the declared widget will be, which should correspond to
			/// the specified type in <paramref name="widgetType"/>.
			/// </typeparam>
			/// <returns>
			/// The widget instance that was declared.
			/// </returns>
			protected override TWidget DeclareWidget<TWidget>(IQuickWidgetType<TWidget> widgetType, params IQuickWidgetModifier<TWidget>[] modifiers)
			{
				if (widgetType is null)
				{
					throw new ArgumentNullException(nameof(widgetType));
				}
				if (_phase != QuickGuiPhase.Declaration)
				{
					throw new InvalidOperationException(
						$"{nameof(DeclareWidget)} may only be called while in the Declaration phase.");
				}

				var instance = default(TWidget);
				// Modifiers on the modifier stack come first, followed by the ones passed here.
				// Reuse compares this combined list position by position, so the same modifiers in
				// another order count as a different declaration.
				using var modifierList = TempList<IQuickWidgetModifier>.Alloc();
				AddModifierStackToList(modifierList);
				if (modifiers != null && modifiers.Length > 0)
				{
					modifierList.AddRange(modifiers);
				}
				// The parent is chosen before matching because a previous widget is only reused if
				// it sits under that same parent. A null parent (context menus) matches a widget
				// under any parent.
				var parent = GetParentFor(widgetType, modifierList);
				var node = RemoveNextCompatiblePrevDeclaredWidget(widgetType, modifierList, parent);
				var insertionIndex = 0;
				if (parent != null)
				{
					// A parent with no entry yet in this pass leaves insertionIndex at 0.
					_nextInsertionIndexes.TryGetValue(parent, out insertionIndex);
				}
				if (node != null)
				{
					// If the widget can be taken from a compatible widget that was declared in the last
					// cycle, then it will just be moved to the end of the children of the parent.
					instance = (TWidget)node.Value.Instance;
					// The reused widget moves to insertionIndex, right after the siblings already
					// declared in this pass. Modifiers are not applied again, which is why reuse
					// needs an exact modifier match.
					parent?.MoveChild(instance, insertionIndex);
					_newDeclaredWidgets.AddLast(node);
				}
				else
				{
					// Otherwise, there was not a compatible widget to use, so a new widget must be
					// instanciated with all the necessary modifiers applied.
					instance = widgetType.Create();
					// Null entries in the modifier list are skipped.
					for (int i = 0; i < modifierList.Count; i++)
					{
						modifierList[i]?.Modify(instance);
					}
					// DeclaredWidget copies the modifiers; modifierList is disposed when this
					// method exits.
					node = new LinkedListNode<DeclaredWidget>(new DeclaredWidget(instance, widgetType, modifierList));
					_newDeclaredWidgets.AddLast(node);
					parent?.Insert(insertionIndex, instance);
				}

				if (parent != null)
				{
					// Example: declaring A and then B under one parent puts A at index 0 and B at
					// index 1. Children left from the last pass that were not declared again end
					// up after them until Clear detaches them.
					_nextInsertionIndexes[parent] = insertionIndex + 1;
				}
				return instance;
			}

			/// <summary>
			/// Removes the next compatible DeclaredWidget in the list of last frame's DeclaredWidgets.
			/// </summary>
			/// <param name="widgetType">
			/// The widget type that the DeclaredWidget's widget type must be compatible with.
			/// </param>
			/// <param name="modifiers">
			/// A list of modifiers that the DeclaredWidget's modifiers must match.
			/// </param>
			/// <param name="parent">
			/// The parent that the DeclaredWidget's widget's parent must match, or null if the
			/// DeclaredWidget's widget's parent may be any.
			/// </param>
			/// <returns>
			/// The next DeclaredWidget that was removed, or null if none was found.
			/// </returns>
			private LinkedListNode<DeclaredWidget> RemoveNextCompatiblePrevDeclaredWidget<TWidget>(
				IQuickWidgetType<TWidget> widgetType, List<IQuickWidgetModifier> modifiers,
				IWidgetParent parent) where TWidget : Widget
			{
				// The earliest compatible match is taken, so repeated identical declarations reuse
				// last pass's widgets in the same order. Each call scans from the start of the
				// list.
				for (var node = _prevDeclaredWidgets.First; node != null; node = node.Next)
				{
					if (node.Value.IsCompatible(widgetType, modifiers, parent))
					{
						_prevDeclaredWidgets.Remove(node);
						return node;
					}
				}
				return null;
			}

			/// <summary>
			/// Attempts to retrieve a widget that is compatible with the specified widget type and
			/// modifiers from the quick gui loop.
			/// </summary>
			/// <param name="widgetType">
			/// The type of widget the retrieved widget must match.
			/// </param>
			/// <param name="widget">
			/// If the method returns true, this will contain an instance of the requested widget;
			/// alternatively, if the method returns false, this will be null. The instance of the
			/// widget may be the same across different calls to RetrieveWidget.
			/// </param>
			/// <param name="modifiers">
			/// The modifiers that the widget must match that was declared in the quick gui.
			/// </param>
			/// <typeparam name="TWidget">
			/// The specific widget type that the declared widget will be, which should correspond to
			/// the specified type in <paramref name="widgetType"/>.
			/// </typeparam>
			/// <returns>
			/// True if a matching widget was found, otherwise false.  If a matching widget cannot be
			/// found, then the state of future matches may also be inaccessible.  Furthermore, if this
			/// call returns false, calling it again without doing another match has undefined results.
			/// </returns>
			protected override bool TryRetrieveWidget<TWidget>(IQuickWidgetType<TWidget> widgetType,
				out TWidget widget, params IQuickWidgetModifier<TWidget>[] modifiers)
			{
				if (widgetType is null)
				{
					throw new ArgumentNullException(nameof(widgetType));
				}
				if (_phase != QuickGuiPhase.Output)
				{
					throw new InvalidOperationException(
						$"{nameof(TryRetrieveWidget)} may only be called while in the Output phase.");
				}

				using var modifierList = TempList<IQuickWidgetModifier>.Alloc();
				AddModifierStackToList(modifierList);
				if (modifiers != null && modifiers.Length > 0)
				{
					modifierList.AddRange(modifiers);
				}

				// Only the next widget in declaration order is checked, with no search, and any
				// parent is accepted. A mismatch means the callback is out of step with the
				// declarations, so every later retrieval in this phase is made to fail.
				if (_nextRetrievalNode != null &&
					_nextRetrievalNode.Value.IsCompatible(widgetType, modifierList, null))
				{
					widget = (TWidget)_nextRetrievalNode.Value.Instance;
					_nextRetrievalNode = _nextRetrievalNode.Next;
				}
				else
				{
					widget = null;
					InvalidateFutureRetrievals();
				}
				return widget != null;
			}

			/// <summary>
			/// Causes any remaining widget retrievals in the output phase to fail.
			/// </summary>
			protected override void InvalidateFutureRetrievals()
			{
				if (_phase != QuickGuiPhase.Output)
				{
					throw new InvalidOperationException(
						$"{nameof(InvalidateFutureRetrievals)} may only be called while in the " +
						"Output phase.");
				}
				// With no next node, every later TryRetrieveWidget in this phase returns false
				// until DoOutputs starts again.
				_nextRetrievalNode = null;
			}


			/// <summary>
			/// Pushes a layout onto the declaration stack.
			/// </summary>
			/// <param name="children">
			/// The widget layout children that will receive any widgets that are declared until the
			/// layout is popped.
			/// </param>
			/// <param name="dockedChildren">
			/// The widget docked children that will receive any widgets declared with a dock mode
			/// modifier until the layout is popped.
			/// </param>
			protected override void PushLayout(WidgetLayoutChildren<Widget> children,
				WidgetDockedChildren<Widget> dockedChildren)
			{
				if (_phase != QuickGuiPhase.Declaration)
				{
					throw new InvalidOperationException(
						$"{nameof(PushLayout)} may only be called while in the Declaration phase.");
				}
				if (children == null)
				{
					throw new ArgumentNullException(nameof(children));
				}
				// dockedChildren may be null; docked declarations then go to children.
				_layoutStack.Push(new LayoutStackFrame(children, dockedChildren));
			}

			/// <summary>
			/// Pops a layout off of the declaration stack.  The top layout on the stack when widgets are
			/// declared.
			/// </summary>
			protected override void PopLayout()
			{
				if (_phase != QuickGuiPhase.Declaration)
				{
					throw new InvalidOperationException(
						$"{nameof(PopLayout)} may only be called while in the Declaration phase.");
				}
				if (_layoutStack.Count == 0)
				{
					throw new InvalidOperationException(
						$"Too many calls to {nameof(PopLayout)}() for the number of calls that were " +
						$"made to {nameof(PushLayout)}().");
				}
				_layoutStack.Pop();
			}


			/// <summary>
			/// Gets a variable of the specified type and name.
			/// </summary>
			/// <param name="variableName">
			/// The name of the variable to retrieve.
			/// </param>
			/// <param name="initializer">
			/// A function to invoke on the first retrieval of the variable if the variable was not
			/// declared and did not have its initial value set.
			/// </param>
			/// <param name="defaultValue">
			/// The default value to give the variable when it is first retreived if the variable was
			/// not declared and did not have its initial value set.
			/// </param>
			/// <typeparam name="T">
			/// The type of the variable. This determines both the namespace and type of the variable
			/// being requested.
			/// </typeparam>
			/// <returns>
			/// The requested variable, which may already exist from prior calls or which may be
			/// created upon this request and be given an initial value.
			/// </returns>
			protected override QuickVar<T> GetVariable<T>(string variableName, Func<T> initializer, T defaultValue)
			{
				// The key pairs typeof(T) with the name, so the cast below matches the type that
				// was stored under it.
				var key = (typeof(T), variableName);
				if (_variables.TryGetValue(key, out var obj))
				{
					return (QuickVar<T>)obj;
				}
				// When an initializer is given it takes precedence over defaultValue, and it only
				// runs the first time this key is requested.
				var var = new QuickVar<T>(initializer != null ? initializer() : defaultValue);
				_variables.Add(key, var);
				return var;
			}


			private WidgetChildren<Widget> GetParentFor<TWidget>(IQuickWidgetType<TWidget> widgetType,
				IEnumerable<IQuickWidgetModifier> modifiers)
				where TWidget : Widget
			{
				// Context menus are compared by identity with the shared instance and get no
				// parent, so this manager never inserts them into its containers.
				if (widgetType == ContextMenuType.Instance)
				{
					return null;
				}
				// Peek throws InvalidOperationException if the callback has popped the base frame
				// that DoDeclarations pushed.
				var layoutFrame = _layoutStack.Peek();
				// Any dock mode modifier sends the widget to the top frame's docked children. If
				// that frame has none, it falls back to the frame's layout children.
				if (modifiers.Any(m => m is WidgetDockModeModifier))
				{
					WidgetChildren<Widget> dockedChildren = layoutFrame.DockedChildren;
					return dockedChildren ?? layoutFrame.Children;
				}
				return layoutFrame.Children;
			}
		}

		/// <summary>
		/// Gets the representation of a widget that was declared in last frame, matched with data about
		/// how it was declared.
		/// </summary>
		private partial class DeclaredWidget
		{
			public DeclaredWidget(Widget instance, object type, IEnumerable<IQuickWidgetModifier> modifiers)
			{
				Instance = instance;
				_type = type;
				_modifiers = new List<IQuickWidgetModifier>(modifiers);
			}

			public bool IsCompatible(object type, List<IQuickWidgetModifier> modifiers,
				IWidgetParent parent)
			{
				// Widget types are compared by reference, not with Equals, so a widget is only
				// reused when the same type object is passed in each pass.
				if (_type != type)
				{
					return false;
				}
				// A null parent accepts a widget under any parent.
				if (parent != null && parent != Instance.Parent)
				{
					return false;
				}
				if (_modifiers.Count != modifiers.Count)
				{
					return false;
				}
				// The static object.Equals treats two null entries as equal.
				for (int i = 0; i < modifiers.Count; i++)
				{
					if (!Equals(_modifiers[i], modifiers[i]))
					{
						return false;
					}
				}
				return true;
			}
		}


		/// <summary>
		/// Gets or sets the layout children that widgets will be placed in as they are declared.
		/// </summary>
		/// <exception cref="ArgumentNullException">
		/// Value is null.
		/// </exception>
		public WidgetLayoutChildren<Widget> Children
		{
			get
			{
				return p_children;
			}
			set
			{
				// Changing the container detaches every tracked widget, since reuse needs a widget
				// to still sit under the parent it is declared into. Assigning the same container
				// keeps them.
				if (value == null)
				{
					throw new ArgumentNullException(nameof(value));
				}
				if (!(value is null) && value != p_children)
				{
					p_children = value;
					_quickGui.Clear();
				}
			}
		}

		/// <summary>
		/// Gets or sets the layout children that widgets will be placed in as they are declared that
		/// also have a dock mode modifier attached.
		/// </summary>
		public WidgetDockedChildren<Widget> DockedChildren
		{
			get
			{
				return p_dockedChildren;
			}
			set
			{
				// Null is allowed, and docked declarations then fall back to Children. A change
				// detaches all tracked widgets.
				if (value != p_dockedChildren)
				{
					p_dockedChildren = value;
					_quickGui.Clear();
				}
			}
		}


		/// <summary>
		/// Initializes a new instance of the QuickWidgetManager class.
		/// </summary>
		/// <param name="callback">
		/// The callback method that will be called each frame to perform widget declarations with the
		/// quick gui until the widget is disposed.
		/// </param>
		/// <param name="children">
		/// The layout box that will contain the widgets that are declared.
		/// </param>
		/// <param name="dockedChildren">
		/// The widget docked children that will receive any widgets declared with a dock mode
		/// modifier.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="children"/> is null.
		/// </exception>
		public QuickWidgetManager(QuickGuiCallback callback, WidgetLayoutChildren<Widget> children,
			WidgetDockedChildren<Widget> dockedChildren)
		{
			if (children is null)
			{
				throw new ArgumentNullException(nameof(children));
			}

			// _quickGui must exist before Children and DockedChildren are assigned, because their
			// setters call _quickGui.Clear().
			_quickGui = new QuickGuiImpl(this);
			Callback = callback;
			Children = children;
			DockedChildren = dockedChildren;
		}

		/// <summary>
		/// Initializes a new instance of the QuickWidgetManager class.
		/// </summary>
		/// <param name="callback">
		/// The callback method that will be called each frame to perform widget declarations with the
		/// quick gui until the widget is disposed.
		/// </param>
		/// <param name="layoutBox">
		/// The layout box that will contain the widgets that are declared.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="layoutBox"/> is null.
		/// </exception>
		public QuickWidgetManager(QuickGuiCallback callback, LayoutBox<Widget, Widget> layoutBox)
			: this(callback, layoutBox.Children, layoutBox.DockedChildren)
		{
		}


		/// <summary>
		/// Called by SetComponent and RemoveComponent after the _widget variable has been set to null.
		/// Subclasses that need to perform any operations when they are detached from an IWidget
		/// should do so here.
		/// </summary>
		protected override void OnComponentDetached(Widget widget)
		{
			// Detaching removes every widget this manager declared from its parent.
			_quickGui.Clear();
		}

		/// <summary>
		/// Called by SetComponent after the _widget variable has been set. Subclasses that need to
		/// perform any operations when they are attached to an IWidget should do so here.
		/// </summary>
		protected override void OnComponentActivated()
		{
			// Declarations run on whichever of these two events comes first. OnBeforeFrameDraw is
			// removed either way, so after the first frame only BeforeFrameInput drives them.
			Widget.BeforeFrameInput += OnBeforeInput;
			Widget.BeforeFrameDraw += OnBeforeFrameDraw;
		}

		/// <summary>
		/// Called by OnDisposed. Subclasses that need to perform any operations when they are detached
		/// from an IWidget should do so here.
		/// </summary>
		protected override void OnComponentDeactivated()
		{
			Widget.BeforeFrameInput -= OnBeforeInput;
			Widget.BeforeFrameDraw -= OnBeforeFrameDraw;
		}


		private void OnBeforeInput(object sender, EventArgs e)
		{
			Widget.BeforeFrameDraw -= OnBeforeFrameDraw;
			_quickGui.DoDeclarations();
			// OnOutputRetrievable unsubscribes itself after running outputs, so the handler has to
			// be added again on each pass.
			Widget.Root.OutputRetrievable += OnOutputRetrievable;
		}

		private void OnBeforeFrameDraw(object sender, EventArgs e)
		{
			Widget.BeforeFrameDraw -= OnBeforeFrameDraw;
			_quickGui.DoDeclarations();
		}

		private void OnOutputRetrievable(object sender, EventArgs e)
		{
			// The handler is removed from the root that raised the event, taken from sender.
			_quickGui.DoOutputs();
			((IGuiRoot)sender).OutputRetrievable -= OnOutputRetrievable;
		}
	}
}
