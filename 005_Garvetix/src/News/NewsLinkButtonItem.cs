/*
 * Article item that becomes an okay-styled button labelled with the serialized text; clicking the
 * button opens the serialized link.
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
	[SerialDerivedType(TypeName = "LinkButton")]
	class NewsLinkButtonItem : NewsItem
    {
		[Serialize]
		public string Text;

		[Serialize]
		public string Link;

		[Serialize(Optional = true)]
		public bool OpenStorePage;


		public override Widget CreateWidget()
		{
			// The button's height follows its label, with 20 extra units of padding.
			var btn = new Button(WidgetRules.Instance.OkayButton)
			{
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.Content,
					HeightPadding = 20,
				},
			};

			btn.Text = Text;

			// Each click passes Link to Paths.OpenUrl with true as the second argument, unlike the
			// link alert, which passes false.
			btn.Clicked += (_, _) =>
			{
				Paths.OpenUrl(Link, true);
			};

			return btn;
		}
	}
}
