/*
 * Builds the title screen: a menu background, a logo ship drawn from a private simulation, a
 * bottom row of new, load and exit buttons, a top row of tool buttons with a community drop-down,
 * and two corner text labels. The constructor creates a muted SimRoot holding one wrecked ship
 * cloned from the menu rules. Update advances that simulation, and OnRenderLogo draws the ship
 * scaled to fit the layout area. Activated and Deactivated resume and pause the simulation's audio
 * group. The button handlers push dialogs or a loaded game onto the Director, and exit pops this
 * menu itself.
 */
using System;
using System.Linq;
using Garvetix.Backgrounds;
using Garvetix.Game;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling.Application;
using static Halfling.App;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Rects;
using Halfling;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Dialogs;

namespace Garvetix.Menus
{
	class MainMenu : GuiRoot
	{
		/// <summary>
		/// A simulation that exists only to host the logo ship; OnRenderLogo reads its clock,
		/// rendering pre-pass and viewport, so it must keep advancing through Update.
		/// </summary>
		readonly SimRoot _sim;
		/// <summary>
		/// The logo ship; the bounding rect of its parts sets both the logo's scale and its
		/// centering in OnRenderLogo.
		/// </summary>
		readonly Ship _logoShip;

		public MainMenu() :
			base(null, true)
		{
			AutoClear = false;

			_sim = new SimRoot(null, null);
			// Volume zero keeps the logo ship's simulation silent, even though Activated and
			// Deactivated still resume and pause the same group.
			_sim.DefaultAudioGroup.Volume = 0;

			// The ship is cloned as a wreck with turret rotation forced from the blueprint, so the
			// logo keeps the blueprint's turret orientation.
			_logoShip = Ship.CloneFromBlueprints(GameApp.Rules.Menus.LogoShip, 0, wreck: true, captureUnassigned: false, forceTurretBlueprintRotation: true);
			_sim.Ships.Add(_logoShip);

			var backgroundKey = GameApp.Rules.Menus.MainMenuBackgroundID;
			var menuBackground = new MenuBackground(
				GameApp.Rules.Game.Backgrounds.GetStyleByID(backgroundKey),
				GameApp.Rules.Menus.MenuBackgroundLensSize,
				GameApp.Rules.Menus.MainMenuPlanet
			);
			AddChild(menuBackground);

			// Docked children take strips from the top and bottom edges, while children added with
			// AddChild and Fill anchors (the logo and both labels) cover the whole layout.
			var layout = new LayoutBox
				{
					AnchorRect = AnchorPresets.Fill,
					NineSlice = {Flags = NineSliceFlags.None},
				};
			AddChild(layout);

			// An empty widget whose only job is to hand its rect to OnRenderLogo each frame,
			// letting the ship be drawn inside the GUI layout.
			var logoDelegate = new Widget()
			{
				AnchorRect = AnchorPresets.Fill,
			};
			logoDelegate.Components.Add(new WidgetDelegatedRenderer(OnRenderLogo, logoDelegate));
			layout.AddChild(logoDelegate);

			// A 50-unit strip along the bottom edge holding the main actions.
			var bottomLayout = new LayoutBox()
				{
					DockMode = DockMode.Bottom,
					Height = 50,
					AnchorRect = AnchorPresets.TopStretch,
					NineSlice = { Flags = NineSliceFlags.Top | NineSliceFlags.Bottom },
				};
			layout.DockedChildren.Add(bottomLayout);

			// New Game uses its own widget style; every other button here uses MainMenuButton.
			var startButton = new Button(WidgetRules.Instance.NewGameButton)
				{
					AutoSize = { AutoWidthMode = AutoSizeMode.Expand },
					DockMode = DockMode.None,
					TextProvider = Strings.KeyString("MainMenu/NewGame"),
				};
			bottomLayout.DockedChildren.Add(startButton);
			startButton.Clicked += OnNewGameClicked;
			var loadButton = new Button(WidgetRules.Instance.MainMenuButton)
				{
					AutoSize = {AutoWidthMode = AutoSizeMode.Expand},
					DockMode = DockMode.None,
					TextProvider = Strings.KeyString("MainMenu/LoadGame"),
				};
			bottomLayout.DockedChildren.Add(loadButton);
			loadButton.Clicked += OnLoadGameClicked;
			// Docked right, so Exit sits at the far end of the row, apart from New Game and Load,
			// which use DockMode.None.
			var exitButton = new Button(WidgetRules.Instance.MainMenuButton)
				{
					AutoSize = {AutoWidthMode = AutoSizeMode.Expand},
					DockMode = DockMode.Right,
					TextProvider = Strings.KeyString("MainMenu/Exit"),
				};
			bottomLayout.DockedChildren.Add(exitButton);
			exitButton.Clicked += OnExitClicked;

			// A 40-unit strip along the top edge for secondary tools and links.
			var toolsLayout = new LayoutBox()
				{
					DockMode = DockMode.Top,
					Height = 40,
					NineSlice = { Flags = NineSliceFlags.Left | NineSliceFlags.Top },
				};
			layout.DockedChildren.Add(toolsLayout);
			var settingsButton = new Button(WidgetRules.Instance.MainMenuButton)
				{
					DockMode = DockMode.None,
					AutoSize = { AutoWidthMode = AutoSizeMode.Expand },
					TextProvider = Strings.KeyString("MainMenu/Settings"),
				};
			settingsButton.Clicked += OnSettingsClicked;
			toolsLayout.DockedChildren.Add(settingsButton);
			var modsButton = new Button(WidgetRules.Instance.MainMenuButton)
				{
					DockMode = DockMode.None,
					AutoSize = { AutoWidthMode = AutoSizeMode.Expand },
					TextProvider = Strings.KeyString("MainMenu/Mods"),
				};
			// Size 18 is set on all four state renderers, so the text keeps one size when
			// hovering, pressing or disabling switches the active renderer.
			modsButton.StateNormalTextRenderer.FontSize = 18;
			modsButton.StateHighlightedTextRenderer.FontSize = 18;
			modsButton.StatePressedTextRenderer.FontSize = 18;
			modsButton.StateDisabledTextRenderer.FontSize = 18;
			modsButton.Clicked += OnModsClicked;
			toolsLayout.DockedChildren.Add(modsButton);
			var shipsButton = new Button(WidgetRules.Instance.MainMenuButton)
				{
					DockMode = DockMode.None,
					AutoSize = { AutoWidthMode = AutoSizeMode.Expand },
					TextProvider = Strings.KeyString("MainMenu/ShipLibrary"),
				};
			shipsButton.StateNormalTextRenderer.FontSize = 18;
			shipsButton.StateHighlightedTextRenderer.FontSize = 18;
			shipsButton.StatePressedTextRenderer.FontSize = 18;
			shipsButton.StateDisabledTextRenderer.FontSize = 18;
			shipsButton.Clicked += OnShipsClicked;
			toolsLayout.DockedChildren.Add(shipsButton);
			// A drop-down category rather than a button; the MenuItems added to its MenuBox below
			// form its entries.
			var communityButton = new MenuCategory(WidgetRules.Instance.MainMenuCategory)
				{
					DockMode = DockMode.None,
					AutoSize = { AutoWidthMode = AutoSizeMode.Expand },
					TextProvider = Strings.KeyString("MainMenu/Community"),
				};
			communityButton.StateNormalTextRenderer.FontSize = 18;
			communityButton.StateHighlightedTextRenderer.FontSize = 18;
			communityButton.StatePressedTextRenderer.FontSize = 18;
			communityButton.StateDisabledTextRenderer.FontSize = 18;
			toolsLayout.DockedChildren.Add(communityButton);
			// Each community entry follows the same pattern: copy an icon sprite, make the icon
			// active, and open an external page through Paths.OpenUrl on click.
			var forumButton = new MenuItem(WidgetRules.Instance.MainMenuItem)
				{
					TextProvider = Strings.KeyString("MainMenu/Forum"),
				};
			forumButton.IconSprite.CopySpriteFrom(WidgetRules.Instance.ForumIcon);
			forumButton.IconSprite.SelfActive = true;
		    forumButton.Clicked += (a, b) =>
		    {
                Paths.OpenUrl("https://forum.examplegame.example");
		    };
			communityButton.MenuBox.AddChild(forumButton);
			var discordButton = new MenuItem(WidgetRules.Instance.MainMenuItem) {
                TextProvider = Strings.KeyString("MainMenu/Discord"),
            };
            discordButton.IconSprite.CopySpriteFrom(WidgetRules.Instance.DiscordIcon);
            discordButton.IconSprite.SelfActive = true;
            discordButton.Clicked += (a, b) =>
            {
                Paths.OpenUrl("http://discord.examplegame.example");
            };
			communityButton.MenuBox.AddChild(discordButton);
            var wikiButton = new MenuItem(WidgetRules.Instance.MainMenuItem) {
                TextProvider = Strings.KeyString("MainMenu/Wiki"),
            };
            wikiButton.IconSprite.CopySpriteFrom(WidgetRules.Instance.WikiIcon);
            wikiButton.IconSprite.SelfActive = true;
            wikiButton.Clicked += (a, b) =>
            {
                Paths.OpenUrl("https://wiki.examplegame.example");
            };
			communityButton.MenuBox.AddChild(wikiButton);
		    var roadmapButton = new MenuItem(WidgetRules.Instance.MainMenuItem) {
                TextProvider = Strings.KeyString("MainMenu/Roadmap"),
            };
            roadmapButton.IconSprite.CopySpriteFrom(WidgetRules.Instance.RoadmapIcon);
            roadmapButton.IconSprite.SelfActive = true;
            roadmapButton.Clicked += (a, b) =>
            {
                Paths.OpenUrl("https://trello.com/examplegame");
            };
			communityButton.MenuBox.AddChild(roadmapButton);
		    var redditButton = new MenuItem(WidgetRules.Instance.MainMenuItem) {
                TextProvider = Strings.KeyString("MainMenu/Reddit"),
            };
            redditButton.IconSprite.CopySpriteFrom(WidgetRules.Instance.RedditIcon);
            redditButton.IconSprite.SelfActive = true;
            redditButton.Clicked += (a, b) =>
            {
                Paths.OpenUrl("https://www.reddit.com/r/ExampleGame/");
            };
			communityButton.MenuBox.AddChild(redditButton);
		    var facebookButton = new MenuItem(WidgetRules.Instance.MainMenuItem) {
                TextProvider = Strings.KeyString("MainMenu/Facebook"),
            };
            facebookButton.IconSprite.CopySpriteFrom(WidgetRules.Instance.FacebookIcon);
            facebookButton.IconSprite.SelfActive = true;
		    facebookButton.Clicked += (a, b) =>
		    {
                Paths.OpenUrl("https://www.facebook.com/ExampleGame/");
            };
			communityButton.MenuBox.AddChild(facebookButton);
		    var twitterButton = new MenuItem(WidgetRules.Instance.MainMenuItem) {
                TextProvider = Strings.KeyString("MainMenu/Twitter"),
            };
            twitterButton.IconSprite.CopySpriteFrom(WidgetRules.Instance.TwitterIcon);
            twitterButton.IconSprite.SelfActive = true;
		    twitterButton.Clicked += (a, b) =>
		    {
                Paths.OpenUrl("https://twitter.com/ExampleGameDev");
            };
			communityButton.MenuBox.AddChild(twitterButton);
		    var itchButton = new MenuItem(WidgetRules.Instance.MainMenuItem) {
                TextProvider = Strings.KeyString("MainMenu/Itch"),
            };
            itchButton.IconSprite.CopySpriteFrom(WidgetRules.Instance.ItchIcon);
            itchButton.IconSprite.SelfActive = true;
		    itchButton.Clicked += (a, b) =>
		    {
                Paths.OpenUrl("https://exampledev.itch.io/examplegame");
		    };
			communityButton.MenuBox.AddChild(itchButton);
		    var indieDBButton = new MenuItem(WidgetRules.Instance.MainMenuItem) {
                TextProvider = Strings.KeyString("MainMenu/IndieDB"),
            };
            indieDBButton.IconSprite.CopySpriteFrom(WidgetRules.Instance.IndieDbIcon);
            indieDBButton.IconSprite.SelfActive = true;
		    indieDBButton.Clicked += (a, b) =>
		    {
                Paths.OpenUrl("http://www.indiedb.com/games/examplegame");
		    };
            communityButton.MenuBox.AddChild(indieDBButton);

            // Feedback and Credits dock right, so they group at the far end of the top row, away
            // from the tool buttons.
            var feedbackButton = new Button(WidgetRules.Instance.MainMenuButton)
                {
                    DockMode = DockMode.Right,
                    AutoSize = { AutoWidthMode = AutoSizeMode.Expand },
                    TextProvider = Strings.KeyString("MainMenu/Feedback"),
                };
            feedbackButton.StateNormalTextRenderer.FontSize = 18;
            feedbackButton.StateHighlightedTextRenderer.FontSize = 18;
            feedbackButton.StatePressedTextRenderer.FontSize = 18;
            feedbackButton.StateDisabledTextRenderer.FontSize = 18;
            feedbackButton.Clicked += OnFeedbackClicked;
            toolsLayout.DockedChildren.Add(feedbackButton);
            var creditsButton = new Button(WidgetRules.Instance.MainMenuButton)
            {
                DockMode = DockMode.Right,
                AutoSize = { AutoWidthMode = AutoSizeMode.Expand },
                TextProvider = Strings.KeyString("MainMenu/Credits"),
            };
            creditsButton.StateNormalTextRenderer.FontSize = 18;
            creditsButton.StateHighlightedTextRenderer.FontSize = 18;
            creditsButton.StatePressedTextRenderer.FontSize = 18;
            creditsButton.StateDisabledTextRenderer.FontSize = 18;
            creditsButton.Clicked += OnCreditsClicked;
            toolsLayout.DockedChildren.Add(creditsButton);

			// Drawn in the bottom-right corner over the whole layout, with 4 units of padding.
			var versionLabel = new Label
            {
				Text = "0.12.12",
                AnchorRect = AnchorPresets.Fill,
                TextRenderer =
                {
                    Font = WidgetRules.Instance.ShadowFont,
                    HAlignment = HAlignment.Right,
                    VAlignment = VAlignment.Bottom,
                    OversizeMode = OversizeMode.None,
                    Padding = new Borders(4),
                }
            };
            // Multiplying by (1, 1, 1, 0.75) keeps the hue and cuts only alpha; white (1, 1, 1, 1)
            // becomes (1, 1, 1, 0.75).
            versionLabel.TextRenderer.Color *= new Color(1f, 1f, 1f, 0.75f);
            versionLabel.TextRenderer.FontSize = 16;
			layout.AddChild(versionLabel);
            // Uses the same font, fade and padding as the label above, but sits in the top-right
            // corner.
            var copyrightLabel = new Label
            {
                Text = "Garvetix™ Copyright © 2017 Jane Example. All Rights Reserved.",
                AnchorRect = AnchorPresets.Fill,
                TextRenderer =
                {
                    Font = WidgetRules.Instance.ShadowFont,
                    HAlignment = HAlignment.Right,
                    VAlignment = VAlignment.Top,
                    OversizeMode = OversizeMode.None,
                    Padding = new Borders(4),
                }
            };
            copyrightLabel.TextRenderer.Color *= new Color(1f, 1f, 1f, 0.75f);
            copyrightLabel.TextRenderer.FontSize = 16;
            layout.AddChild(copyrightLabel);
		}

	    /// <summary>
	    /// Runs the optional bounty generation and the GPU driver warning when the menu is pushed;
	    /// each one shows its result in a one-button dialog.
	    /// </summary>
	    protected override void Pushed()
		{
			base.Pushed();
			if (GameApp.Instance.CommandLineArgs.Contains("--gen-bounties"))
			{
				// A generation failure shows the exception message instead of propagating it out
				// of Pushed.
				try
				{
					GameApp.Rules.BountyMode.GenerateBounties();
					OneButtonDialog.Show("Bounties generated!");
				}
				catch (Exception ex)
				{
					OneButtonDialog.Show(ex.Message);
				}
			}
			if (Settings.WarnOutOfDateGpuDrivers && GameApp.Instance.HasOutOfDateGpuDrivers)
			{
				// No dialog appears when the adapter date is unknown, even if the drivers are
				// flagged as out of date.
				if (GameApp.Instance.SystemInfo.VideoAdapterDate.HasValue)
				{
					var timeSpan = DateTime.Now - GameApp.Instance.SystemInfo.VideoAdapterDate.Value;
					// Months are counted as whole 30-day blocks, truncated; 95 days gives 3, and
					// 29 days gives 0.
					var reportMonths = (int)(timeSpan.TotalDays / 30);
					OneButtonDialog.Show(Strings.FormatText("Misc/GpuDriversOutOfDateFmt", reportMonths));
				}
			}
		}
		protected override void Activated()
		{
			base.Activated();
			_sim.DefaultAudioGroup.ResumeAll();
		}
		protected override void Deactivated()
		{
			base.Deactivated();
			_sim.DefaultAudioGroup.PauseAll();
		}

		static void OnNewGameClicked(object sender, EventArgs e)
		{
			Director.PushState(new NewGameDialog());
		}
		/// <summary>
		/// Nothing happens if the dialog returns no path (cancelled) or if TryLoad returns null;
		/// only a loaded game is pushed.
		/// </summary>
		static async void OnLoadGameClicked(object sender, EventArgs e)
		{
			var path = await LoadSaveGameDialog.Show(LoadSaveGameDialogMode.Load, null);

		    if (path == null) return;

		    var game = GameRoot.TryLoad(path);

		    if (game == null) return;

		    Director.PushState(game);
		}
		/// <summary>
		/// Unlike the other handlers this one is an instance method, because it pops this menu
		/// itself.
		/// </summary>
		void OnExitClicked(object sender, EventArgs e)
		{
			Director.PopState(this);
		}
		static void OnSettingsClicked(object sender, EventArgs e)
		{
			Director.PushState(new SettingsDialog());
		}
		static void OnModsClicked(object sender, EventArgs e)
		{
			Director.PushState(new ModsDialog());
		}
		static void OnShipsClicked(object sender, EventArgs e)
		{
			// The ship library opens through its own Show call, not through Director.PushState.
			ShipLibraryDialog.Show(ShipDialogMode.Playtest, null, int.MaxValue);
		}
		static void OnCreditsClicked(object sender, EventArgs e)
		{
			Director.PushState(new CreditsMenu());
		}
		static void OnFeedbackClicked(object sender, EventArgs e)
		{
			Director.PushState(new FeedbackDialog());
		}

		/// <summary>
		/// Fits the logo ship inside the widget rect minus a margin, then draws it through the
		/// simulation's normal ship renderer.
		/// </summary>
		void OnRenderLogo(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
		{
			// The margin is 50 UI units on each side, scaled by GlobalUIScale so it grows with the
			// interface.
			pixelRect = pixelRect.Inflate((int)(-50f * GuiRoot.GlobalUIScale), (int)(-50f * GuiRoot.GlobalUIScale));
			var logoCenter = (Vector2D)(pixelRect.IntCenter);
			var logoSize = (Vector2D)_logoShip.Parts.BoundingRect.Value.Size;
			var logoShipCenter = ((Rect)_logoShip.Parts.BoundingRect.Value).Center;
			// The smaller axis ratio keeps the whole ship visible. In an 800x400 rect, a 200x50
			// ship gives min(4, 8) = 4, so it fills the width.
			float scale = Mathx.Min(pixelRect.Width/ logoSize.X, pixelRect.Height / logoSize.Y);
			// Shaders that depend on time see the simulation clock, and PreSceneRender prepares
			// the scene before the ship draw calls below.
			App.Graphics.SetFloat(BuiltinShaderConstantIDs.GameTime, (float)_sim.Clock.Time);
			_sim.Rendering.PreSceneRender(_sim.Viewport);
			// The using block restores the previous transform when drawing ends, so the rest of
			// the GUI is unaffected.
			using (gfx.PushTransform())
			{
				// Read right to left: move the ship's center to the origin, scale it, move it to
				// the rect's center, then project to screen pixels.
				gfx.Transform = 
					Matrix.ProjectionOrthographic(gfx, 1.0f) *
					Matrix.Translation(logoCenter) *
					Matrix.Scaling(scale, scale) *
					Matrix.Translation(-logoShipCenter);

				// The lower stage is drawn before the upper stage, so upper-stage parts appear on
				// top.
				_logoShip.Renderer.OnWillRender();
				_logoShip.Renderer.DrawStage(ShipRenderStage.Lower);
				_logoShip.Renderer.DrawStage(ShipRenderStage.Upper);
			}
		}
		/// <summary>
		/// The logo simulation advances here every frame, which keeps its clock and audio moving
		/// while the menu is shown.
		/// </summary>
		protected override void Update(StateMethodInvoker updateParent)
		{
			_sim.Update();
		}
	}
}
