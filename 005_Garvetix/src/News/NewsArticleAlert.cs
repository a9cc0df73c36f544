/*
 * Alert that, when opened, shows one embedded article in a news dialog pushed as a new state.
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

namespace Garvetix.News
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Article")]
	class NewsArticleAlert : NewsAlert
	{
		[Serialize]
		public NewsArticle Article;


		public override void OpenAlert()
		{
			// With a one-element array the dialog shows page 1 of 1, with previous and next
			// inactive and only the close button active.
			App.Director.PushState(new NewsDialog(new[] { Article }));
		}
	}
}
