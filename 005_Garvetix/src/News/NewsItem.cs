/*
 * Base of every article item. The serialized type name selects the derived item, and each derived
 * item builds its own widget when NewsDialog shows the article.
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
	[SerialBaseType(Explicit = true, ValueFieldName = "")]
	abstract class NewsItem
    {
		public abstract Widget CreateWidget();
	}
}
