using System;
using System.Collections.Generic;
using Garvetix.Codex;
using Garvetix.Gui;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Pooling;

namespace Garvetix.Game.Gui
{
	/// <summary>
	/// The list of codex pages the game has brought up, at the top left of the HUD. Each page's
	/// conditions are run before every input frame; a visible page gets a button that opens it (which
	/// marks it seen and hidden), and a close button that hides it. The list hides itself when no page
	/// is visible.
	/// </summary>
	internal class CodexHudGui : LayoutBox
	{
		private readonly GameRoot _game;
		private readonly Dictionary<CodexPageRules, LayoutBox> _pageItems = new Dictionary<CodexPageRules, LayoutBox>();

		public CodexRules Rules => GameApp.Rules.Codex;

		public CodexHudGui(GameRoot game, GameGui gameGui)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));
			if (gameGui == null)
				throw new ArgumentNullException(nameof(gameGui));

			_game = game;
			Name = nameof(CodexHudGui);
			Location = new Vector2(10, 50);
			NineSlice.Flags = NineSliceFlags.None;
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.WidgetPadding = new Vector2(5, 5);
			AutoSize.AutoWidthMode = AutoSizeMode.Enable;
			AutoSize.AutoHeightMode = AutoSizeMode.Enable;
			SelfActive = false;

			gameGui.IndicatorBlockers.Add(this);
			gameGui.BeforeFrameInput += OnUpdatingUIState;
		}

		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			foreach (var page in Rules.CodexPages)
			{
				page.UpdateState(_game);
				if (page.IsVisible && !_pageItems.ContainsKey(page))
				{
					var item = CreatePageItem(page);
					AddChild(item);
					_pageItems.Add(page, item);
				}
			}

			// Removals are collected first, since the dictionary cannot change while it is walked.
			using (var removing = TempList<CodexPageRules>.Alloc())
			{
				foreach (var page in _pageItems.Keys)
				{
					if (!page.IsVisible)
						removing.Add(page);
				}
				foreach (var page in removing)
				{
					Children.Remove(_pageItems[page]);
					_pageItems.Remove(page);
				}
			}
			SelfActive = _pageItems.Count > 0;
		}

		private static LayoutBox CreatePageItem(CodexPageRules page)
		{
			var item = new LayoutBox
			{
				NineSlice = { Flags = NineSliceFlags.None },
				Height = 28,
				AutoSize = { AutoWidthMode = AutoSizeMode.Enable },
				Children = { LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight },
			};

			var openBtn = new Button
			{
				TextProvider = page.TabNameKey ?? page.TitleKey,
				AutoSize = { AutoWidthMode = AutoSizeMode.Enable, WidthPadding = 16 },
			};
			// The dialog shows the page, which marks it seen and hidden, so its item goes away.
			openBtn.Clicked += async (_, _) => await App.Director.PushState(new TipsDialog(page));
			item.AddChild(openBtn);

			var closeBtn = new Button(WidgetRules.Instance.WindowBox.CloseButton) { DockMode = DockMode.Right };
			closeBtn.Clicked += (_, _) => page.IsHidden = true;
			item.DockedChildren.Add(closeBtn);
			return item;
		}
	}
}
