using System.Collections.Generic;

namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// Text edit fields of one style. Each style has its own type instance, so a widget is only reused
	/// for a declaration of the same style.
	/// </summary>
	public sealed class TextEditFieldType : IQuickWidgetType<TextEditField>
	{
		private static readonly Dictionary<TextEditField.Style, TextEditFieldType> s_instances = new Dictionary<TextEditField.Style, TextEditFieldType>();

		private readonly TextEditField.Style _style;

		private TextEditFieldType(TextEditField.Style style)
		{
			_style = style;
		}

		/// <summary>
		/// Gets the shared type instance of a style.
		/// </summary>
		public static TextEditFieldType GetTypeInstanceForStyle(TextEditField.Style style)
		{
			lock (s_instances)
			{
				if (!s_instances.TryGetValue(style, out var type))
				{
					s_instances.Add(style, type = new TextEditFieldType(style));
				}
				return type;
			}
		}

		public TextEditField Create()
		{
			return new TextEditField(_style switch
			{
				TextEditField.Style.SingleLinePassword => TextEditField.DefaultSingleLinePassword,
				TextEditField.Style.MultiLine => TextEditField.DefaultMultiLine,
				TextEditField.Style.MultiLineWrapped => TextEditField.DefaultMultiLineWrapped,
				_ => TextEditField.DefaultSingleLine,
			});
		}
	}
}
