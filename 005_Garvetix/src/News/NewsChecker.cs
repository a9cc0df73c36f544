/*
 * Downloads an object-text news file, replaces the cached article and alert lists with the
 * unexpired entries it contains, and raises NewsUpdated for listeners. Callers read the caches
 * through the read-only views. Marking an article read also raises NewsUpdated, but only when its
 * ID was not already recorded.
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
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Halfling.Serialization;
using NV = Halfling.Geometry.Vector2;
using Halfling.ObjectText;
using Garvetix.Gui;
using Halfling.Serialization.ObjectText;
using System.Threading.Tasks;
using Halfling.Logging;
using System.Collections.ObjectModel;

namespace Garvetix.News
{
	static class NewsChecker
	{
		static readonly List<NewsArticle> s_articles = new List<NewsArticle>();
		static readonly List<NewsAlert> s_alerts = new List<NewsAlert>();


		/// <summary>
		/// These are live read-only views of the lists, so readers see each refresh but cannot
		/// change the caches.
		/// </summary>
		public static ReadOnlyCollection<NewsArticle> Articles { get; } = s_articles.AsReadOnly();
		public static ReadOnlyCollection<NewsAlert> Alerts { get; } = s_alerts.AsReadOnly();


		public static event EventHandler<EventArgs> NewsUpdated;


		public static async Task<bool> CheckForNews(string newsFileUrl)
		{
			try
			{
				var otinStream = await Util.DownloadFileAsync(newsFileUrl);
				using var otinStr = new StreamReader(otinStream);
				var otf = new OTFile(otinStr);

				// Each section is cleared before it is read, so a file without an Articles or
				// Alerts section leaves that list empty.
				s_articles.Clear();

				if (otf.ExistsAtPath("Articles"))
				{
					var articles = App.ObjectTextSerializer.ReadFromPath<NewsArticle[]>(otf, "Articles");

					// Entries without an expiry are kept; an entry whose expiry is equal to or
					// before now is dropped.
					s_articles.AddRange(articles.Where(a => !a.ExpiresAfter.HasValue || DateTime.Now < a.ExpiresAfter.Value));
				}

				s_alerts.Clear();

				if (otf.ExistsAtPath("Alerts"))
				{
					var alerts = App.ObjectTextSerializer.ReadFromPath<NewsAlert[]>(otf, "Alerts");

					s_alerts.AddRange(alerts.Where(a => !a.ExpiresAfter.HasValue || DateTime.Now < a.ExpiresAfter.Value));
				}

				NewsUpdated?.Invoke(null, EventArgs.Empty);

				// Returns true only when some kept article is still unread, for example when a new
				// article ID appears.
				return s_articles.Any(a => a.IsUnread);
			}
			catch (Exception e)
			{
				// Any download or parse failure is logged and reported as false, and NewsUpdated
				// is not raised.
				Logger.Log(e.ToString());
				return false;
			}
		}

		public static void MarkArticleAsRead(NewsArticle article)
		{
			if (article == null) throw new ArgumentNullException(nameof(article));

			// The event fires only when Add reports that the ID was newly recorded, so showing an
			// article again stays silent.
			if (Settings.ReadNewsArticles.Add(article.ID))
			{
				NewsUpdated?.Invoke(null, EventArgs.Empty);
			}
		}
	}
}
