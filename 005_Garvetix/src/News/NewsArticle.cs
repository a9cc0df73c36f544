/*
 * Holds one downloaded article: an ID, an optional expiry that NewsChecker uses to drop it, and
 * the ordered items that NewsDialog turns into widgets.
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
using System;
using System.Linq;
using Halfling.Serialization;
using NV = Halfling.Geometry.Vector2;
using Halfling.ObjectText;
using Garvetix.Gui;
using Halfling.Serialization.ObjectText;
using Halfling.Logging;
using System.Collections.Concurrent;
using Garvetix.Input;

namespace Garvetix.News
{
	[ReflectiveSerialization(Explicit = true)]
	class NewsArticle
	{
		[Serialize]
		public string ID;

		[Serialize(Optional = true)]
		public DateTime? ExpiresAfter;

		[Serialize]
		public NewsItem[] Items;


		/// <summary>
		/// The article stays unread until NewsChecker.MarkArticleAsRead stores its ID in settings,
		/// which NewsDialog does whenever the article is shown.
		/// </summary>
		public bool IsUnread => !Settings.ReadNewsArticles.Contains(ID);
	}
}
