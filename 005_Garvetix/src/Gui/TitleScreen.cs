/*
 * Runs the main menu as a GUI root that stacks a background, a private sim showing the logo ship,
 * a full-screen layout holding top and bottom button rows, a news alerts box and an update
 * countdown label. Pushed and Popped subscribe to and unsubscribe from news updates, and Popped
 * disposes the background. Activation changes resume or pause the sim's audio. Update advances the
 * sim each frame, refreshes the countdown and handles hotkeys for background cycling, roofs, UI
 * hiding and loading. The button handlers open dialogs or push new states through App.Director.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using Garvetix.Gui.Multiplayer;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.News;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Application;
using Halfling.Audio;
using Halfling.Collections;
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Dialogs;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Graphics.Text;
using Halfling.Gui.Components.Scene;

namespace Garvetix.Gui
{
    partial class TitleScreen : GuiRoot
    {
        /// <summary>
        /// Advanced only from Update; its audio group is paused while another state covers this
        /// screen.
        /// </summary>
        private readonly SimRoot _sim;
        private readonly Ship _logoShip;

        /// <summary>
        /// Its visibility and caption are refreshed by OnNewsUpdated whenever the news changes.
        /// </summary>
        private readonly Button _newsBtn;
        /// <summary>
        /// Emptied and refilled from NewsChecker.Alerts by OnNewsUpdated; its visibility is reread
        /// from settings on every activation.
        /// </summary>
        private readonly LayoutBox _alertsBox;
        private readonly Label _nextUpdateLbl;
        /// <summary>
        /// Starts on; flipped by the ToggleUI input in Update.
        /// </summary>
        private readonly SimpleToggle _uiToggle;

        /// <summary>
        /// Disposed in Popped, so the lobby screens are handed Background.Clone() rather than this
        /// instance.
        /// </summary>
        public MenuBackground Background { get; }

        /// <summary>
        /// Builds the menu over the background the settings pick (<see cref="Settings.MainMenuBackgroundIndex"/>)
        /// and a small sim that shows the logo ship. Its buttons hide and show together with the
        /// ToggleUI input.
        /// </summary>
        public TitleScreen() : base(null)
        {
            // The background covers the whole screen every frame, so nothing needs clearing.
            AutoClear = false;

            var menus = GameApp.Rules.Menus;
            // The saved index goes through Mathx.Wrap with the list length before it indexes the
            // list; Update uses the same call when stepping it.
            var backgroundRules = menus.MainMenuBackgrounds[Mathx.Wrap(Settings.MainMenuBackgroundIndex, menus.MainMenuBackgrounds.Length)];
            Background = new MenuBackground(GameApp.Rules.Game.Backgrounds.GetStyleByID(backgroundRules.BackgroundStyle), menus.MenuBackgroundLensSize, backgroundRules.Planet);
            AddChild(Background);

            // The logo ship floats in a sim of its own, drawn over the background.
            _sim = new SimRoot(null, null, null, null, App.Rand.UInt64(), false);
            _logoShip = Ship.CloneFromBlueprints(menus.LogoShip, 0, true, false, true);
            _logoShip.Location = menus.LogoShipOffset;
            _sim.Ships.Add(_logoShip);
            var simWidget = new Widget { AnchorRect = AnchorPresets.Fill };
            simWidget.Components.Add(new WidgetSceneViewportController(_sim.Viewport, simWidget));
            AddChild(simWidget);

            var toolTipLabel = new ToolTipLabel();
            AddDropTarget(toolTipLabel);
            ToolTipDisplay = toolTipLabel;

            var layout = new LayoutBox
            {
                AnchorRect = AnchorPresets.Fill,
                NineSlice = { Flags = NineSliceFlags.None },
            };
            // The toggle is keyed on the layout itself. The button rows, the alerts box and the
            // update label are all added under this layout.
            _uiToggle = new SimpleToggle(true);
            layout.ComponentToggles[layout] = _uiToggle;
            AddChild(layout);

            // The game's own actions along the bottom, the menus and links along the top.
            var bottomBox = new LayoutBox(WidgetRules.Instance.MainMenuBox)
            {
                DockMode = DockMode.Bottom,
                Height = 50f,
                AnchorRect = AnchorPresets.TopStretch,
                NineSlice = { Flags = NineSliceFlags.Left | NineSliceFlags.Right | NineSliceFlags.Bottom },
            };
            layout.DockedChildren.Add(bottomBox);
            // Only New Game uses its own button style; every other menu button shares
            // MainMenuButton.
            bottomBox.DockedChildren.Add(CreateButton(WidgetRules.Instance.NewGameButton, "TitleScreen/NewGame", DockMode.None, OnNewGameClicked));
            bottomBox.DockedChildren.Add(CreateButton(WidgetRules.Instance.MainMenuButton, "TitleScreen/LoadGame", DockMode.None, OnLoadGameClicked));
            bottomBox.DockedChildren.Add(CreateButton(WidgetRules.Instance.MainMenuButton, "TitleScreen/Multiplayer", DockMode.None, OnMultiplayerClicked));
            // Docked right, Exit sits apart from the other bottom actions at the right end of the
            // row.
            bottomBox.DockedChildren.Add(CreateButton(WidgetRules.Instance.MainMenuButton, "TitleScreen/Exit", DockMode.Right, OnExitClicked));

            var topBox = new LayoutBox(WidgetRules.Instance.MainMenuBox)
            {
                DockMode = DockMode.Top,
                Height = 40f,
                AnchorRect = AnchorPresets.TopStretch,
                NineSlice = { Flags = NineSliceFlags.Left | NineSliceFlags.Right | NineSliceFlags.Top },
            };
            layout.DockedChildren.Add(topBox);
            topBox.DockedChildren.Add(CreateButton(WidgetRules.Instance.MainMenuButton, "TitleScreen/Settings", DockMode.None, OnSettingsClicked));
            topBox.DockedChildren.Add(CreateButton(WidgetRules.Instance.MainMenuButton, "TitleScreen/Mods", DockMode.None, OnModsClicked));
            topBox.DockedChildren.Add(CreateButton(WidgetRules.Instance.MainMenuButton, "TitleScreen/Ships", DockMode.None, OnShipsClicked));
            // Right-docked buttons are placed from the right edge inward.
            topBox.DockedChildren.Add(CreateButton(WidgetRules.Instance.MainMenuButton, "TitleScreen/Feedback", DockMode.Right, OnFeedbackClicked));
            topBox.DockedChildren.Add(CreateButton(WidgetRules.Instance.MainMenuButton, "TitleScreen/Credits", DockMode.Right, OnCreditsClicked));
            // Shown by OnNewsUpdated once there are articles.
            _newsBtn = CreateButton(WidgetRules.Instance.MainMenuButton, "TitleScreen/News", DockMode.Right, OnNewsClicked);
            // OnNewsUpdated only fires for later updates, so articles that are already known set
            // the starting visibility here.
            _newsBtn.SelfActive = NewsChecker.Articles.Count > 0;
            topBox.DockedChildren.Add(_newsBtn);

            // With a top-right anchor, the box starts 400 units left of the right edge and 50
            // down, just below the 40-high top row. Its height grows with the number of alerts
            // stacked in it.
            _alertsBox = new LayoutBox
            {
                AnchorRect = AnchorPresets.TopRight,
                Left = -400f,
                Top = 50f,
                NineSlice = { Flags = NineSliceFlags.None },
                AutoSize = { AutoHeightMode = AutoSizeMode.ExpandToFit },
                Children = { LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom },
            };
            layout.AddChild(_alertsBox);

            // Filled by Update while an update is announced.
            _nextUpdateLbl = new Label
            {
                AnchorRect = AnchorPresets.Fill,
                TextRenderer =
                {
                    Font = WidgetRules.Instance.ShadowFont,
                    HAlignment = HAlignment.Center,
                    VAlignment = VAlignment.Top,
                    OversizeMode = OversizeMode.None,
                    Padding = new Borders(4f, 44f, 4f, 4f),
                },
            };
            layout.AddChild(_nextUpdateLbl);
        }

        /// <summary>
        /// Builds a menu button in the given style, captioned by a localization key, widened to fit
        /// its text and with its click handler wired.
        /// </summary>
        private static Button CreateButton(Button style, string textKey, DockMode dockMode, EventHandler<EventArgs> onClicked)
        {
            var button = new Button(style)
            {
                DockMode = dockMode,
                AutoSize = { AutoWidthMode = AutoSizeMode.ExpandToFit },
                TextProvider = Strings.KeyString(textKey),
            };
            button.Clicked += onClicked;
            return button;
        }

        /// <summary>
        /// The subscription is undone in Popped, so the static NewsChecker event does not keep
        /// calling into a screen that has been removed.
        /// </summary>
        protected override void Pushed()
        {
            NewsChecker.NewsUpdated += OnNewsUpdated;

            Strings.MaybeShowTranslationMessage();
        }

        protected override void Popped()
        {
            NewsChecker.NewsUpdated -= OnNewsUpdated;
            Background.Dispose();
        }

        /// <summary>
        /// Rereading ShowNewsAlerts on each activation lets a change made in the settings dialog
        /// take effect when the player returns here.
        /// </summary>
        protected override void ActivatedDelayed()
        {
            base.ActivatedDelayed();
            _sim.DefaultAudioGroup.ResumeAll();

            _alertsBox.SelfActive = Settings.ShowNewsAlerts;
        }

        /// <summary>
        /// Pauses the logo sim's sounds while another state is on top.
        /// </summary>
        protected override void DeactivatedDelayed()
        {
            base.DeactivatedDelayed();
            _sim.DefaultAudioGroup.PauseAll();
        }

        private static void OnNewGameClicked(object sender, EventArgs e)
        {
            App.Director.PushState(new NewGameDialog());
        }

        /// <summary>
        /// Also called from Update with null arguments, which is fine because neither argument is
        /// read. A null path means the dialog was cancelled, and a null root means the load did not
        /// succeed; in both cases the title screen stays as it is.
        /// </summary>
        private static async void OnLoadGameClicked(object sender, EventArgs e)
        {
            var path = await LoadSaveGameDialog.Show(LoadSaveGameDialogMode.Load);
            if (path == null)
                return;

            var root = await GameRoot.TryLoadAsync(path, g => new SPManager(g));
            if (root != null)
            {
                App.Director.PushState(root);
                // Resetting the frame's elapsed time keeps the time spent loading from being
                // handed to the new game's first frame.
                App.Clock.ResetThisFrameElapsedTime();
            }
        }

        private async void OnMultiplayerClicked(object sender, EventArgs e)
        {
            // On a CPU without SSE2, the player gets a message and networking is never
            // initialized.
            if(!System.Runtime.Intrinsics.X86.Sse2.IsSupported)
            {
                OneButtonDialog.Show(Strings.GetText("Multiplayer/CpuNotSupported"), null);
                return;
            }

            // The flag starts true, so a lobby opens only if InitializeNetworking returns without
            // throwing. An exception is logged and shown in a dialog instead.
            bool error = true;
            try
            {
                GameApp.InitializeNetworking();
                error = false;
            }
            catch (Exception ex)
            {
                Halfling.Logging.Logger.Log(ex.ToString());
                OneButtonDialog.Show(Strings.FormatText("Multiplayer/ErrorInitializingFmt", ex.Message),
                    null);
            }

            if (!error)
            {
                // PreferLAN picks the LAN lobby over the online one; each gets its own clone of
                // the background.
                if (Settings.PreferLAN)
                {
                    await App.Director.PushState(new LanLobbyScreen(Background.Clone()));
                }
                else
                {
                    await App.Director.PushState(new OnlineLobbyScreen(background: Background.Clone()));
                }
            }
        }

        private static void OnExitClicked(object sender, EventArgs e)
        {
            GameApp.UserExit();
        }

        private static void OnSettingsClicked(object sender, EventArgs e)
        {
            App.Director.PushState(new SettingsDialog());
        }

        private static void OnModsClicked(object sender, EventArgs e)
        {
            App.Director.PushState(new ModsDialog());
        }

        private static async void OnShipsClicked(object sender, EventArgs e)
        {
            // The dialog starts the play test itself; awaiting it lets its errors reach the main
            // loop.
            await ShipLibraryDialog.Show(ShipDialogMode.PlayTest, null);
        }

        private static void OnCreditsClicked(object sender, EventArgs e)
        {
            App.Director.PushState(new CreditsMenu());
        }

        private static void OnFeedbackClicked(object sender, EventArgs e)
        {
            App.Director.PushState(new FeedbackDialog());
        }

        /// <summary>
        /// If any article is unread, the dialog lists only the unread ones; otherwise it lists
        /// every article.
        /// </summary>
        private static void OnNewsClicked(object sender, EventArgs e)
        {
            if (NewsChecker.Articles.Any(a => a.IsUnread))
                App.Director.PushState(new NewsDialog(NewsChecker.Articles.Where(a => a.IsUnread)));
            else
                App.Director.PushState(new NewsDialog(NewsChecker.Articles));
        }

        /// <summary>
        /// Rebuilds the news button and alerts from NewsChecker's current state. For example, 3
        /// unread articles give a caption formatted from NewsFmt with 3, and 0 unread give the
        /// plain News caption. The alerts box is cleared first, so repeated updates never duplicate
        /// items, and hidden alerts are skipped.
        /// </summary>
        private void OnNewsUpdated(object sender, EventArgs e)
        {
            _newsBtn.SelfActive = NewsChecker.Articles.Count > 0;
            int numUnread = NewsChecker.Articles.Count(a => a.IsUnread);
            if (numUnread > 0)
                _newsBtn.TextProvider = Strings.KeyStringFmt("TitleScreen/NewsFmt", numUnread);
            else
                _newsBtn.TextProvider = Strings.KeyString("TitleScreen/News");

            _alertsBox.Children.Clear();
            foreach (var a in NewsChecker.Alerts)
            {
                if (!a.IsHidden)
                {
                    _alertsBox.AddChild(new NewsAlertItem(a));
                }
            }
        }

        partial class NewsAlertItem : LayoutBox
        {
            /// <summary>
            /// The alert this item shows; used when opening it and as the ID recorded when hiding
            /// it.
            /// </summary>
            readonly NewsAlert _alert;

            /// <summary>
            /// The alert's text, with a button that opens it and one that hides it for good.
            /// </summary>
            public NewsAlertItem(NewsAlert alert) : base(WidgetRules.Instance.MainMenuBox)
            {
                _alert = alert ?? throw new ArgumentNullException(nameof(alert));

                AutoSize.AutoHeightMode = AutoSizeMode.ExpandToFit;
                Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

                AddChild(new Label
                {
                    Text = alert.Text,
                    TextRenderer = { Font = WidgetRules.Instance.ShadowFont, Color = WidgetRules.Instance.AlertTextColor },
                });

                var buttons = new LayoutBox
                {
                    Height = 36f,
                    NineSlice = { Flags = NineSliceFlags.None },
                };
                AddChild(buttons);
                var linkBtn = new Button(WidgetRules.Instance.MainMenuButton)
                {
                    DockMode = DockMode.None,
                    AutoSize = { AutoWidthMode = AutoSizeMode.ExpandToFit },
                    TextProvider = Strings.KeyString("TitleScreen/OpenAlert"),
                };
                linkBtn.Clicked += OnLinkBtnClicked;
                buttons.DockedChildren.Add(linkBtn);
                var hideBtn = new Button(WidgetRules.Instance.MainMenuButton)
                {
                    DockMode = DockMode.Right,
                    AutoSize = { AutoWidthMode = AutoSizeMode.ExpandToFit },
                    TextProvider = Strings.KeyString("TitleScreen/HideAlert"),
                };
                hideBtn.Clicked += OnHideClicked;
                buttons.DockedChildren.Add(hideBtn);
            }

            void OnLinkBtnClicked(object sender, EventArgs e)
            {
                _alert.OpenAlert();
            }

            /// <summary>
            /// Only an Ok answer hides anything: the item is hidden at once and the alert's ID is
            /// added to the settings' hidden list. Any other answer leaves both unchanged.
            /// </summary>
            async void OnHideClicked(object sender, EventArgs e)
            {
                var response = await TwoButtonDialog.Show(Strings.GetText("TitleScreen/ConfirmHideAlert"), null, null);
                if (response == TwoButtonDialog.DialogResponse.Ok)
                {
                    SelfActive = false;
                    Settings.HiddenNewsAlerts.Add(_alert.ID);
                }
            }
        }

        protected override void Update(Action updateParent)
        {
            _sim.Update();

            if (AutoUpdater.NextUpdateAt != null)
            {
                // The countdown is measured against local time and clamped at zero, so an overdue
                // update shows zeros rather than negative parts. For example, 1 day 2 h 3 min 4 s
                // left passes 1, 2, 3, 4 to the format.
                var countdown = AutoUpdater.NextUpdateAt.Value - DateTime.Now;
                if (countdown < TimeSpan.Zero)
                    countdown = TimeSpan.Zero;
                _nextUpdateLbl.Text = Strings.FormatText("TitleScreen/NextUpdateFmt",
                    countdown.Days, countdown.Hours, countdown.Minutes, countdown.Seconds);
            }

            // The background is chosen only in the constructor, so stepping the index means
            // replacing this screen with a new TitleScreen. When both directions are pressed, left
            // wins because of the else-if.
            if (Inputs.View.PanLeft.WasPressed)
            {
                Settings.MainMenuBackgroundIndex = Mathx.Wrap(Settings.MainMenuBackgroundIndex - 1, GameApp.Rules.Menus.MainMenuBackgrounds.Length);
                App.Director.SwitchState(new TitleScreen());
            }
            else if (Inputs.View.PanRight.WasPressed)
            {
                Settings.MainMenuBackgroundIndex = Mathx.Wrap(Settings.MainMenuBackgroundIndex + 1, GameApp.Rules.Menus.MainMenuBackgrounds.Length);
                App.Director.SwitchState(new TitleScreen());
            }

            if (Inputs.View.ToggleInteriors.WasPressed)
            {
                // A null setting counts as true, so the first press turns roofs off: null becomes
                // false, false becomes true and true becomes false.
                _sim.Rendering.ForceShowRoofs = !(_sim.Rendering.ForceShowRoofs ?? true);
            }

            if (Inputs.Game.ToggleUI.WasPressed)
            {
                _uiToggle.IsOn = !_uiToggle.IsOn;
            }

            // Quick load takes priority; the Load input opens the file dialog only when quick load
            // was not pressed in the same frame.
            if (Inputs.Game.QuickLoad.WasPressed)
            {
                LoadLastSavedGame();
            }
            else if (Inputs.Game.Load)
            {
                OnLoadGameClicked(null, null);
            }
        }

        /// <summary>
        /// Works like OnLoadGameClicked but takes the most recent save instead of asking. A null
        /// path means there is no save to load, and nothing happens.
        /// </summary>
        private static async void LoadLastSavedGame()
        {
            var path = GameRoot.GetLastSavedGame(); 
            if (path == null)
                return;
            var root = await GameRoot.TryLoadAsync(path, g => new SPManager(g));
            if (root != null)
            {
                App.Director.PushState(root);
                App.Clock.ResetThisFrameElapsedTime();
            }
        }
    }
}
