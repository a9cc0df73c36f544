/*
 * Alert that, when opened, passes its serialized link to Paths.OpenUrl with false as the second
 * argument, unlike the link button item, which passes true.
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
	[SerialDerivedType(TypeName = "Link")]
	class NewsLinkAlert : NewsAlert
	{
		[Serialize]
		public string Link;


		public override void OpenAlert()
		{
			Paths.OpenUrl(Link, false);
		}
	}
}
