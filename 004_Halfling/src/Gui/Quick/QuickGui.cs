using System;
using System.Collections.Generic;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Quick.WidgetTypes;

namespace Halfling.Gui.Quick
{
	/// <summary>
	/// An immediate-mode gui: a callback is run twice a frame, declaring its widgets and then
	/// reading their state back (see <see cref="QuickGuiPhase"/>). Widgets declared the same way as in
	/// the last frame are kept, so their state (focus, scrolling, text being typed) survives.
	/// </summary>
	public abstract class QuickGui : IQuickGui
	{
		private readonly List<IQuickWidgetModifier?[]> _modifierStack = new List<IQuickWidgetModifier?[]>();

		/// <summary>
		/// Gets the root widget that the quick gui is operating with.
		/// </summary>
		public abstract IGuiRoot Root { get; }

		/// <summary>
		/// Gets or sets the layout algorithm of the widget the quick gui declares into.
		/// </summary>
		public abstract ILayoutAlgorithm LayoutAlgorithm { get; set; }

		/// <summary>
		/// Gets the pass that is running.
		/// </summary>
		public QuickGuiPhase Phase
		{
			get
			{
				return GetPhase();
			}
		}

		/// <summary>
		/// Sets the value of a variable kept between frames.
		/// </summary>
		public abstract void SetVariable<T>(string variableName, T value);

		/// <summary>
		/// Gets a variable kept between frames, keyed by its type and name. The first request
		/// creates it with <paramref name="defaultValue"/>.
		/// </summary>
		public QuickVar<T> GetVariable<T>(string variableName, T defaultValue = default!)
		{
			return GetVariable(variableName, null, defaultValue);
		}

		/// <summary>
		/// Gets a variable kept between frames, keyed by its type and name. The first request
		/// creates it with the value <paramref name="initializer"/> returns.
		/// </summary>
		public QuickVar<T> GetVariable<T>(string variableName, Func<T> initializer)
		{
			return GetVariable(variableName, initializer, default!);
		}

		/// <summary>
		/// Applies the given modifiers to every widget declared (and retrieved) until the returned
		/// object is disposed. Modifiers meant for other kinds of widgets leave them unchanged.
		/// </summary>
		public IDisposable PushModifiers(params IQuickWidgetModifier?[] modifiers)
		{
			_modifierStack.Add(modifiers ?? Array.Empty<IQuickWidgetModifier?>());
			var depth = _modifierStack.Count;
			return new Scope(() =>
			{
				if (_modifierStack.Count != depth)
				{
					throw new InvalidOperationException("Modifier pushes and pops are not balanced.");
				}
				_modifierStack.RemoveAt(depth - 1);
			});
		}

		/// <summary>
		/// Gets the number of modifier groups pushed and not yet popped.
		/// </summary>
		protected int GetModifierStackCount()
		{
			return _modifierStack.Count;
		}

		/// <summary>
		/// Adds the pushed modifiers to a list, oldest first.
		/// </summary>
		protected void AddModifierStackToList(List<IQuickWidgetModifier> list)
		{
			foreach (var group in _modifierStack)
			{
				foreach (var modifier in group)
				{
					list.Add(modifier!);
				}
			}
		}

		protected abstract QuickGuiPhase GetPhase();

		protected abstract TWidget DeclareWidget<TWidget>(IQuickWidgetType<TWidget> widgetType, params IQuickWidgetModifier<TWidget>[] modifiers)
			where TWidget : Widget;

		protected abstract bool TryRetrieveWidget<TWidget>(IQuickWidgetType<TWidget> widgetType, out TWidget widget, params IQuickWidgetModifier<TWidget>[] modifiers)
			where TWidget : Widget;

		protected abstract void InvalidateFutureRetrievals();

		protected abstract void PushLayout(WidgetLayoutChildren<Widget> children, WidgetDockedChildren<Widget> dockedChildren);

		protected abstract void PopLayout();

		protected abstract QuickVar<T> GetVariable<T>(string variableName, Func<T>? initializer, T defaultValue);

		TWidget IQuickGui.DeclareWidget<TWidget>(IQuickWidgetType<TWidget> widgetType, params IQuickWidgetModifier<TWidget>[] modifiers)
		{
			return DeclareWidget(widgetType, modifiers);
		}

		bool IQuickGui.TryRetrieveWidget<TWidget>(IQuickWidgetType<TWidget> widgetType, out TWidget widget, params IQuickWidgetModifier<TWidget>[] modifiers)
		{
			return TryRetrieveWidget(widgetType, out widget, modifiers);
		}

		void IQuickGui.InvalidateFutureRetrievals()
		{
			InvalidateFutureRetrievals();
		}

		void IQuickGui.PushLayout(WidgetLayoutChildren<Widget> children, WidgetDockedChildren<Widget>? dockedChildren)
		{
			PushLayout(children, dockedChildren!);
		}

		void IQuickGui.PopLayout()
		{
			PopLayout();
		}

		/// <summary>
		/// Runs an action once, when disposed.
		/// </summary>
		internal sealed class Scope : IDisposable
		{
			/// <summary>
			/// A scope that does nothing, for passes with nothing to undo.
			/// </summary>
			public static readonly Scope Empty = new Scope(null);

			private Action? _onDispose;

			public Scope(Action? onDispose)
			{
				_onDispose = onDispose;
			}

			public void Dispose()
			{
				var action = _onDispose;
				_onDispose = null;
				action?.Invoke();
			}
		}
	}
}
