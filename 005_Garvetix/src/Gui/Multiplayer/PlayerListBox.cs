/*
 * Shows a scrolling, top-to-bottom list of lobby players that mirrors an IDataSource of
 * LobbyPlayerInfo. Ranges that are added, updated or removed in the source are applied by index to
 * a parallel _playerItems list, so item i shows player i as long as every change arrives through
 * these events. Removed items fade out before they leave the widget tree. Each PlayerItem shows
 * the sanitized name, an in-game icon with the game name as its tooltip, and a hover menu whose
 * Mute and Ban toggles write the player's machine ID into the shared Settings sets.
 */
using System;
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Localization;
using Garvetix.Multiplayer;

namespace Garvetix.Gui.Multiplayer
{
    class PlayerListBox : ScrollBox
    {
        #region Instance Fields

        readonly IDataSource<LobbyPlayerInfo> _players;
        /// <summary>
        /// Kept index-aligned with _players; every handler uses the same index for both.
        /// </summary>
        readonly List<PlayerItem> _playerItems = new List<PlayerItem>();

        #endregion

        #region Constructors

        public PlayerListBox(IDataSource<LobbyPlayerInfo> players, bool registerEventSubscribers)
        {
            if(players == null)
                throw new ArgumentNullException( nameof(players) );

            _players = players;

            Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            Children.BorderPadding = new Borders( 10 );
            Children.WidgetPadding = new Vector2( 0, 10 );

            ScrollBarController.ShowVertical = ScrollBarShowMode.On;
            ScrollBarController.ShowHorizontal = ScrollBarShowMode.Off;

            // Items for players already in the source are built by replaying them as one added
            // range from 0 to Count. Passing false for registerEventSubscribers leaves the list
            // static until RegisterEventSubscribers is called.
            OnPlayersAdded( null, new DataRangeEventArgs( 0, _players.Count ) );

            if(registerEventSubscribers)
                RegisterEventSubscribers();
        }

        #endregion

        #region Instance Methods

        /// <summary>
        /// Each call adds the three handlers again, so calls should be paired with
        /// UnregisterEventSubscribers or every change is applied more than once.
        /// </summary>
        public void RegisterEventSubscribers()
        {
            _players.DataRangeAdded += OnPlayersAdded;
            _players.DataRangeUpdated += OnPlayersUpdated;
            _players.DataRangeRemoved += OnPlayersRemoved;
        }

        public void UnregisterEventSubscribers()
        {
            _players.DataRangeAdded -= OnPlayersAdded;
            _players.DataRangeUpdated -= OnPlayersUpdated;
            _players.DataRangeRemoved -= OnPlayersRemoved;
        }

        /// <summary>
        /// Re-reads the shared mute and ban settings for every item, for use after those settings
        /// change elsewhere.
        /// </summary>
        public void RefreshBannedAndMuted()
        {
            foreach(var item in _playerItems)
                item.RefreshBannedAndMuted();
        }

        #endregion

        #region Event Handlers

        void OnPlayersAdded( object sender, DataRangeEventArgs e )
        {
            for(var i = 0; i < e.Count; i++)
            {
                // Example: StartIndex 2 with Count 3 inserts new items at 2, 3 and 4, and older
                // items from index 2 onward shift down so that later indexes still match the
                // source.
                var index = i + e.StartIndex;
                var item = new PlayerItem( _players[index] );
                _playerItems.Insert( index, item );
                AddChild( item );
            }
        }

        void OnPlayersUpdated( object sender, DataRangeEventArgs e )
        {
            for(var i = 0; i < e.Count; i++)
            {
                var index = i + e.StartIndex;
                var item = _playerItems[index];
                item.Update( _players[index] );
            }
        }

        void OnPlayersRemoved( object sender, DataRangeEventArgs e )
        {
            for(var i = 0; i < e.Count; i++)
            {
                var index = i + e.StartIndex;
                var item = _playerItems[index];
                // The item is only hidden at this point. It leaves Children once its fade-out has
                // finished, through SelfRenderingDeactivated.
                item.SelfRenderingDeactivated += (a, b) => Children.Remove( item );
                item.SelfActive = false;
            }

            // The whole range is dropped at once, so following indexes match the source right
            // away; for example, StartIndex 1 with Count 2 removes entries 1 and 2.
            _playerItems.RemoveRange( e.StartIndex, e.Count );
        }

        #endregion

        class PlayerItem : LayoutBox
        {
            #region Instance Fields

            /// <summary>
            /// Taken from the latest Update, so the toggle handlers and RefreshBannedAndMuted act
            /// on the current player.
            /// </summary>
            Halfling.Platforms.MachineID _machineID;
            readonly Label _nameLbl;
            readonly Image _inGameImg;
            readonly MenuCategory _menu;
            readonly MenuToggleItem _muteBtn;
            readonly MenuToggleItem _banBtn;

            #endregion

            #region Constructors

            public PlayerItem(LobbyPlayerInfo info)
            {
                AutoSize.AutoHeightMode = AutoSizeMode.Maximum;
                NineSlice.Flags = NineSliceFlags.None;

                _nameLbl = new Label();
                _nameLbl.AnchorRect = AnchorPresets.TopStretch;
                _nameLbl.TextRenderer.HAlignment = HAlignment.Left;
                _nameLbl.TextRenderer.OversizeMode = OversizeMode.WrapWords;
                _nameLbl.AutoSize.AutoHeightMode = AutoSizeMode.Maximum;
                AddChild( _nameLbl );

                _inGameImg = new Image( GameApp.Rules.Menus.PlayerInGameSprite );
                _inGameImg.DockMode = DockMode.None;
                _inGameImg.Sprite.ScaleMode = SpriteScaleMode.Contain;
                _inGameImg.Width = 20;
                DockedChildren.Add( _inGameImg );

                // The menu stays hidden until the item is hovered or its drop-down is shown; all
                // four events re-run RefreshMenu to work that out again.
                _menu = new MenuCategory( WidgetRules.Instance.HamburgerButton );
                _menu.AnchorRect = AnchorPresets.TopRight;
                // Moved left by its own width from the top-right anchor, and left out of auto-size
                // so it does not change the item's height.
                _menu.X = -_menu.Width;
                _menu.AutoSize.IgnoreForParentAutoSize = true;
                _menu.SelfActive = false;
                MouseEntered += RefreshMenu;
                MouseLeft += RefreshMenu;
                _menu.DropTargetController.TargetShown += RefreshMenu;
                _menu.DropTargetController.TargetHidden += RefreshMenu;
                AddChild( _menu );

                _muteBtn = _menu.AddToggleItem( ToggleButton.Style.Invisible, Strings.KeyString( "LobbyScreen/Mute" ), false, null, null );
                _muteBtn.ToolTips.TextProvider = Strings.KeyString( "LobbyScreen/MuteTip" );
                // The starting state is set before Selected and Deselected are subscribed, so
                // reading the settings here does not write them back.
                _muteBtn.IsSelected = Settings.MutedPlayers.Contains( info.MachineID );
                _muteBtn.Selected += OnMuted;
                _muteBtn.Deselected += OnUnmuted;
                _muteBtn.CloseWhenClicked = false;

                _banBtn = _menu.AddToggleItem( ToggleButton.Style.Invisible, Strings.KeyString( "LobbyScreen/Ban" ), false, null, null );
                _banBtn.ToolTips.TextProvider = Strings.KeyString( "LobbyScreen/BanTip" );
                _banBtn.IsSelected = Settings.BannedPlayers.Contains( info.MachineID );
                _banBtn.Selected += OnBanned;
                _banBtn.Deselected += OnUnbanned;
                _banBtn.CloseWhenClicked = false;

                WidgetRules.AddWidgetLocationTweens(this, 0.2f);
                // Both influencers are weighted by 1 - weightFunc(): they have no effect at full
                // weight and full effect at zero, where the item is tinted toward transparent
                // white and moved 100 units left. Fading in and out take 0.2 each.
                Triggers.Add( new WidgetSelfActiveTweenTrigger( (widget, weightFunc) =>
                {
                    widget.Animator.AddActiveInfluencer( new ColorInfluencer( Color.TransparentWhite, () => 1 - weightFunc(), true ) );
                    widget.Animator.AddActiveInfluencer( new OffsetInfluencer( new Vector2(-100, 0), () => 1 - weightFunc(), true ) );
                } ) { InTime = 0.2f, OutTime = 0.2f, DontAnimateAtFull = true } );

                Update( info );
            }

            #endregion

            #region Instance Methods

            public void Update(LobbyPlayerInfo info)
            {
                _machineID = info.MachineID;
                _nameLbl.Text = TextUtils.SanitizePlayerName( info.PlayerName );
                // A 4-unit left text padding is applied only while the player is in a game, which
                // is also when the in-game icon is shown.
                _nameLbl.TextRenderer.Padding = new Borders( info.GameName != null ? 4 : 0, 0, 0, 0 );
                _inGameImg.SelfActive = info.GameName != null;
                // The game name is escaped for XML before it becomes tooltip text.
                _inGameImg.ToolTips.Text = info.GameName != null ? Halfling.StringTools.EscapeForXml( info.GameName ) : null;
                // On the local player's own row the toggles take no input, so no one can mute or
                // ban themselves.
                _muteBtn.SelfInputActive = !info.IsLocalPlayer;
                _banBtn.SelfInputActive = !info.IsLocalPlayer;
            }

            public void RefreshBannedAndMuted()
            {
                _muteBtn.IsSelected = Settings.MutedPlayers.Contains( _machineID );
                _banBtn.IsSelected = Settings.BannedPlayers.Contains( _machineID );
            }

            #endregion

            #region Event Handlers

            void RefreshMenu( object sender, EventArgs eventArgs )
            {
                // The menu stays open while the drop-down is shown, so moving the mouse into the
                // drop-down does not hide it.
                _menu.SelfActive = IsMouseOver || _menu.DropTargetController.IsTargetShown;
            }

            void OnMuted( object sender, EventArgs e )
            {
                Settings.MutedPlayers.Add( _machineID );
            }

            void OnUnmuted( object sender, EventArgs e )
            {
                Settings.MutedPlayers.Remove( _machineID );
            }

            void OnBanned( object sender, EventArgs e )
            {
                Settings.BannedPlayers.Add( _machineID );
            }

            void OnUnbanned( object sender, EventArgs e )
            {
                Settings.BannedPlayers.Remove( _machineID );
            }

            #endregion
        }
    }
}
