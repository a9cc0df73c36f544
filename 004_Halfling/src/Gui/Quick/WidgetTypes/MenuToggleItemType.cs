using System.Collections.Generic;

namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// Toggle items of menus, of one style. Each style has its own type instance, so a widget is only reused
	/// for a declaration of the same style.
	/// </summary>
	public sealed class MenuToggleItemType : IQuickWidgetType<MenuToggleItem>
	{
		private static readonly Dictionary<ToggleButton.Style, MenuToggleItemType> s_instances = new Dictionary<ToggleButton.Style, MenuToggleItemType>();

		private readonly ToggleButton.Style _style;

		private MenuToggleItemType(ToggleButton.Style style)
		{
			_style = style;
		}

		/// <summary>
		/// Gets the shared type instance of a style.
		/// </summary>
		public static MenuToggleItemType GetTypeInstanceForStyle(ToggleButton.Style style)
		{
			lock (s_instances)
			{
				if (!s_instances.TryGetValue(style, out var type))
				{
					s_instances.Add(style, type = new MenuToggleItemType(style));
				}
				return type;
			}
		}

		public MenuToggleItem Create()
		{
			return new MenuToggleItem(_style);
		}
	}
}
