/*
 * Pages through a fixed list of news articles one at a time and rebuilds the window's contents on
 * each page change. Showing an article marks it read through NewsChecker. The bottom bar's next
 * and close buttons are toggled so exactly one of them is active. Closing, by button or by the
 * window's own close control, pops the dialog's state.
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
using System.Linq;
using Halfling.Serialization;
using NV = Halfling.Geometry.Vector2;
using Halfling.ObjectText;
using Garvetix.Gui;
using Halfling.Serialization.ObjectText;
using Garvetix.Input;

namespace Garvetix.News
{
	class NewsDialog : DialogBase
	{
		const int DEFAULT_WIDTH = 600;
		const int DEFAULT_HEIGHT = 700;


		readonly List<NewsArticle> _articles;
		int _curArticle;

		readonly WindowBox _window;
		readonly Button _prevBtn, _nextBtn, _closeBtn;


		public NewsDialog(IEnumerable<NewsArticle> articles)
		{
			if (articles == null) throw new ArgumentNullException(nameof(articles));

			// The articles are copied into a private list, so later changes to the caller's
			// sequence do not affect paging.
			_articles = new List<NewsArticle>(articles);

			_window = new WindowBox
			{
				Size = new IntVector2(DEFAULT_WIDTH, DEFAULT_HEIGHT),
			};

			// The minimum size equals the starting 600 by 700, so resizing can only enlarge the
			// window.
			_window.ResizeController.MinSize =_window.Size;
	
			_window.CloseButton.Hotkey = Inputs.General.Cancel;
			_window.AutoClose = false;

			_window.Children.BorderPadding = new Borders(10);
			_window.Children.WidgetPadding = new NV(10);
			_window.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			// The window's close control goes through OnCloseClicked, which pops this dialog's
			// state.
			_window.CloseButton.Clicked += OnCloseClicked;
			
			AddChild(_window);

			var bar = new LayoutBox
			{
				NineSlice = { Flags = NineSliceFlags.Left | NineSliceFlags.Right },
				Height = 60,
				DockMode = DockMode.Bottom,
			};

			bar.DockedChildren.BorderPadding = new Borders(10);
			_window.DockedChildren.Add(bar);

			_prevBtn = new Button
			{
				TextProvider = Strings.KeyString("News/Previous"),
				DockMode = DockMode.Left,
				AutoSize = { AutoWidthMode = AutoSizeMode.Content, WidthPadding = 40 },
			};

			_prevBtn.Clicked += OnPrevClicked;
			bar.DockedChildren.Add(_prevBtn);

			_nextBtn = new Button(WidgetRules.Instance.OkayButton)
			{
				TextProvider = Strings.KeyString("News/Next"),
				DockMode = DockMode.Right,
				AutoSize = { AutoWidthMode = AutoSizeMode.Content, WidthPadding = 40 },
				Hotkey = Inputs.General.Confirm,
			};

			_nextBtn.Clicked += OnNextClicked;
			bar.DockedChildren.Add(_nextBtn);

			_closeBtn = new Button(WidgetRules.Instance.OkayButton)
			{
				TextProvider = Strings.KeyString("Misc/Close"),
				DockMode = DockMode.Right,
				AutoSize = { AutoWidthMode = AutoSizeMode.Content, WidthPadding = 40 },
			};

			_closeBtn.Clicked += OnCloseClicked;
			bar.DockedChildren.Add(_closeBtn);

			// Requires at least one article, because index 0 is read immediately.
			DisplayArticle(0);

			WidgetRules.AddDialogTweens(this);
		}


		void DisplayArticle(int index)
		{
			// Widgets of the previous article are removed before the new article's items are
			// added.
			_window.Children.Clear();

			_curArticle = index;

			var article = _articles[_curArticle];
			// An article counts as read as soon as it is displayed, even if the reader moves on at
			// once.
			NewsChecker.MarkArticleAsRead(article);

			foreach (var item in article.Items)
			{
				_window.AddChild(item.CreateWidget());
			}

			// The page number is one-based: showing the third of five articles passes 3 and 5.
			_window.TitleTextProvider = Strings.KeyStringFmt("News/TitleFmt", _curArticle + 1, _articles.Count);

			// With three articles, index 0 enables only next, index 1 enables previous and next,
			// and index 2 enables previous and close.
			_prevBtn.SelfActive = _curArticle > 0;
			_nextBtn.SelfActive = _curArticle < _articles.Count - 1;
			_closeBtn.SelfActive = _curArticle >= _articles.Count - 1;
		}


		void OnPrevClicked(object sender, EventArgs e)
		{
			DisplayArticle(_curArticle - 1);
		}

		void OnNextClicked(object sender, EventArgs e)
		{
			DisplayArticle(_curArticle + 1);
		}

		void OnCloseClicked(object sender, EventArgs e)
		{
			App.Director.PopState(this);
		}
	}
}
