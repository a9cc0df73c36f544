using System.Collections.Generic;

namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// Toggle buttons of one style. Each style has its own type instance, so a widget is only reused
	/// for a declaration of the same style.
	/// </summary>
	public sealed class ToggleButtonType : IQuickWidgetType<ToggleButton>
	{
		private static readonly Dictionary<ToggleButton.Style, ToggleButtonType> s_instances = new Dictionary<ToggleButton.Style, ToggleButtonType>();

		private readonly ToggleButton.Style _style;

		private ToggleButtonType(ToggleButton.Style style)
		{
			_style = style;
		}

		/// <summary>
		/// Gets the shared type instance of a style.
		/// </summary>
		public static ToggleButtonType GetTypeInstanceForStyle(ToggleButton.Style style)
		{
			lock (s_instances)
			{
				if (!s_instances.TryGetValue(style, out var type))
				{
					s_instances.Add(style, type = new ToggleButtonType(style));
				}
				return type;
			}
		}

		public ToggleButton Create()
		{
			return new ToggleButton(_style);
		}
	}
}
