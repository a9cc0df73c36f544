using Halfling.Gui.Components.Children;
using Halfling.Gui.Quick.WidgetTypes;

namespace Halfling.Gui.Quick
{
	/// <summary>
	/// The operations the quick gui's widget extensions are built on. Each extension runs in both
	/// passes of a frame: in Declaration it declares its widget, in Output it retrieves the same
	/// widget, in the same order, and reads its state back.
	/// </summary>
	public interface IQuickGui
	{
		/// <summary>
		/// Gets the pass that is running.
		/// </summary>
		QuickGuiPhase Phase { get; }

		/// <summary>
		/// Gets the root of the widget tree the quick gui declares into.
		/// </summary>
		IGuiRoot Root { get; }

		/// <summary>
		/// Declares a widget: last frame's compatible widget, or a new one with the modifiers
		/// applied. Only in the Declaration phase.
		/// </summary>
		TWidget DeclareWidget<TWidget>(IQuickWidgetType<TWidget> widgetType, params IQuickWidgetModifier<TWidget>[] modifiers)
			where TWidget : Widget;

		/// <summary>
		/// Retrieves the next declared widget, if it matches the type and modifiers. Only in the
		/// Output phase.
		/// </summary>
		bool TryRetrieveWidget<TWidget>(IQuickWidgetType<TWidget> widgetType, out TWidget widget, params IQuickWidgetModifier<TWidget>[] modifiers)
			where TWidget : Widget;

		/// <summary>
		/// Makes the remaining retrievals of this Output pass fail.
		/// </summary>
		void InvalidateFutureRetrievals();

		/// <summary>
		/// Sends the following declarations into the given children, until PopLayout.
		/// </summary>
		void PushLayout(WidgetLayoutChildren<Widget> children, WidgetDockedChildren<Widget>? dockedChildren);

		/// <summary>
		/// Returns to the layout that was current before the last PushLayout.
		/// </summary>
		void PopLayout();

		/// <summary>
		/// Gets a value kept between frames under a name, created with its default value the first
		/// time.
		/// </summary>
		QuickVar<T> GetVariable<T>(string variableName, T defaultValue = default!);
	}
}
