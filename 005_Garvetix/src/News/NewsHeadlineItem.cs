/*
 * Serialized headline item that becomes a large, bold, top-left aligned label drawn in the
 * good-text colour.
 */
using Garvetix.Ships;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Input;
using Halfling.Serialization;
using NV = Halfling.Geometry.Vector2;
using Halfling.ObjectText;
using Garvetix.Gui;
using Halfling.Serialization.ObjectText;
using Halfling.Timing;

namespace Garvetix.News
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Headline")]
	class NewsHeadlineItem : NewsItem
    {
		[Serialize]
		public string Text;


		public override Widget CreateWidget()
		{
			// Markup in the text is interpreted, the height follows the content, and text that
			// does not fit is cut with an ellipsis.
			return new Label
			{
				Text = Text,
				TextRenderer =
				{
					FontSize = 32,
					FontStyle = FontStyle.Bold,
					HAlignment = HAlignment.Left,
					VAlignment = VAlignment.Top,
					XmlFormatting = true,
					OversizeMode = OversizeMode.Ellipsis,
					Color = WidgetRules.Instance.GoodTextColor,
				},
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.Content,
				},
			};
		}
	}
}
