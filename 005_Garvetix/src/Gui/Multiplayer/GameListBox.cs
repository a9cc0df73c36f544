/*
 * Mirrors the lobby provider's list of games as list items, keeping a parallel list of items so
 * each add, update or remove range event from the data source maps by index onto the matching
 * widget. Selecting a game, updating games or removing them recomputes whether Join is enabled.
 * Both the Join button and double-clicking an item go through one path that checks joinability
 * again before raising the join event. The list is filled with the games already present, then
 * follows the data source's events until the box is unparented.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Garvetix.Localization;
using Garvetix.Multiplayer;

namespace Garvetix.Gui.Multiplayer
{
    /// <summary>
    /// The games of a lobby, one item each, kept index-aligned with the lobby's game list, with
    /// Host and Join buttons below. A game can be joined only when it is open, has room, and runs
    /// the same game version and rules as this one.
    /// </summary>
    class GameListBox : LayoutBox
    {
        readonly IDataSource<LobbyGameInfo> _games;
        readonly ListBox<ListItem> _list;
        /// <summary>
        /// One item per game, at the same index as in _games, so a range event finds its widgets;
        /// an update edits the existing item rather than replacing it.
        /// </summary>
        readonly List<ListItem> _items = new List<ListItem>();
        readonly Button _joinBtn;

        /// <summary>
        /// Raised with the chosen game's end point, its peer-to-peer end points, and whether a
        /// password must be asked for.
        /// </summary>
        public event Action<IPEndPoint, IPEndPoint[], bool> JoinGameClicked;

        public event Action HostGameClicked;

        public GameListBox(ILobbyProvider lobbyProvider)
        {
            if(lobbyProvider == null)
                throw new ArgumentNullException( nameof(lobbyProvider) );
            _games = lobbyProvider.Games;

            var bottomBox = new LayoutBox();
            bottomBox.NineSlice.Flags = NineSliceFlags.None;
            bottomBox.DockMode = DockMode.Bottom;
            bottomBox.Height = 40;
            bottomBox.DockedChildren.BorderPadding = new Borders( 5 );
            bottomBox.DockedChildren.WidgetPadding = new Vector2( 10 );
            DockedChildren.Add( bottomBox );

            var hostBtn = new Button();
            hostBtn.TextProvider = Strings.KeyString( "LobbyScreen/HostGame" );
            hostBtn.DockMode = DockMode.Left;
            hostBtn.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
            hostBtn.AutoSize.WidthPadding = 40;
            hostBtn.Clicked += (a, b) => HostGameClicked?.Invoke();
            bottomBox.DockedChildren.Add( hostBtn );

            _joinBtn = new Button( WidgetRules.Instance.OkayButton );
            _joinBtn.TextProvider = Strings.KeyString( "LobbyScreen/JoinGame" );
            _joinBtn.DockMode = DockMode.Right;
            _joinBtn.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
            _joinBtn.AutoSize.WidthPadding = 40;
            // Join stays disabled until a joinable game is selected.
            _joinBtn.SelfInputActive = false;
            _joinBtn.Clicked += (a, b) => JoinSelected();
            bottomBox.DockedChildren.Add( _joinBtn );

            _list = new ListBox<ListItem>();
            _list.AnchorRect = AnchorPresets.Fill;
            _list.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            _list.Children.BorderPadding = new Borders( 10 );
            _list.Children.WidgetPadding = new Vector2( 0, 5 );
            _list.SelectionManager.WidgetSelected += (a, b) => RefreshJoinButton();
            _list.SelectionManager.WidgetDeselected += (a, b) => RefreshJoinButton();
            AddChild( _list );

            // Seeds the list with every game already known as one range starting at 0; with three
            // games, items are made for indexes 0, 1 and 2. Later changes arrive through the
            // handlers subscribed next.
            OnGamesAdded( null, new DataRangeEventArgs( 0, _games.Count ) );
            _games.DataRangeAdded += OnGamesAdded;
            _games.DataRangeUpdated += OnGamesUpdated;
            _games.DataRangeRemoved += OnGamesRemoved;
            Unparented += (a, b) =>
            {
                _games.DataRangeAdded -= OnGamesAdded;
                _games.DataRangeUpdated -= OnGamesUpdated;
                _games.DataRangeRemoved -= OnGamesRemoved;
            };
        }

        /// <summary>
        /// A game of another version, other rules or without room cannot be joined.
        /// </summary>
        static bool IsJoinable(LobbyGameInfo game)
        {
            // A game with 8 of 8 players fails the room check, since CurPlayers must be strictly
            // below MaxPlayers.
            return !game.IsClosed
                && game.CurPlayers < game.MaxPlayers
                && game.GameVersion == Versions.MPGameVersion
                && game.RulesHash == GameApp.Rules.RulesHash;
        }

        void RefreshJoinButton()
        {
            // With no selection, or a selected item whose UserData is not a game, Join is
            // disabled.
            _joinBtn.SelfInputActive = _list.SelectedWidget?.UserData is LobbyGameInfo game && IsJoinable( game );
        }

        void JoinSelected()
        {
            // Joinability is checked again here because a double-click on an item also calls this,
            // not only the Join button. A missing peer-to-peer list is passed on as an empty
            // array, never null.
            if(_list.SelectedWidget?.UserData is LobbyGameInfo game && IsJoinable( game ))
                JoinGameClicked?.Invoke( game.EndPoint, game.P2PEndPoints?.ToArray() ?? Array.Empty<IPEndPoint>(), game.HasPassword );
        }

        ListItem CreateItem(LobbyGameInfo game)
        {
            var item = new ListItem();
            item.Height = 48;
            // Every state's renderer reads XML, because the item text uses bold and size tags
            // around the escaped game values.
            item.StateNormalTextRenderer.XmlFormatting = true;
            item.StateHighlightedTextRenderer.XmlFormatting = true;
            item.StatePressedTextRenderer.XmlFormatting = true;
            item.StateDisabledTextRenderer.XmlFormatting = true;
            item.SelectedTextRenderer.XmlFormatting = true;
            item.DoubleClicked += (a, b) => JoinSelected();
            UpdateItem( item, game );
            return item;
        }

        static void UpdateItem(ListItem item, LobbyGameInfo game)
        {
            // UserData is replaced on each update, so selection and joining read the current game
            // info; items that cannot be joined are made input-inactive.
            item.UserData = game;
            item.SelfInputActive = IsJoinable( game );

            // The mode is listed by its ID; one this game does not have is unknown.
            string modeName = game.Mode != null && Modes.MPModes.ModesByID.TryGetValue( game.Mode, out var mode )
                ? mode.Metadata.NameKey.Text
                : Strings.GetText( "Misc/Unknown" );
            // A game in progress shows that state even if it is also closed; an open game not in
            // progress shows no state text.
            string state = game.IsInProgress
                ? Strings.GetText( "LobbyScreen/InProgress" )
                : game.IsClosed ? Strings.GetText( "LobbyScreen/Closed" ) : "";

            // For example, "Alpha", with a password, hosted by Bo with 2 of 4 players, becomes a
            // bold name with the password mark, then a smaller line reading "Bo - mode - 2/4 "
            // followed by the state.
            item.Text = $"<b>{StringTools.EscapeForXml( game.GameName )}</b>"
                + (game.HasPassword ? " " + Strings.GetText( "LobbyScreen/PasswordMark" ) : "")
                + $"\n<s14>{StringTools.EscapeForXml( game.HostName )} - {StringTools.EscapeForXml( modeName )}"
                + $" - {game.CurPlayers}/{game.MaxPlayers} {state}</s14>";
        }

        void OnGamesAdded(object sender, DataRangeEventArgs e)
        {
            for(var i = 0; i < e.Count; i++)
            {
                // With StartIndex 2 and Count 2, items go in at 2 and then 3, so the new games
                // keep their order and the later items shift down.
                var index = i + e.StartIndex;
                var item = CreateItem( _games[index] );
                _items.Insert( index, item );
                _list.Children.Insert( index, item );
            }
        }

        void OnGamesUpdated(object sender, DataRangeEventArgs e)
        {
            for(var i = 0; i < e.Count; i++)
            {
                var index = i + e.StartIndex;
                UpdateItem( _items[index], _games[index] );
            }
            // An update can change the selected game's joinability, so the Join button is
            // reevaluated.
            RefreshJoinButton();
        }

        void OnGamesRemoved(object sender, DataRangeEventArgs e)
        {
            // The widgets are taken out by reference before the range is cut from _items; with
            // StartIndex 1 and Count 2, the items at 1 and 2 are removed.
            for(var i = 0; i < e.Count; i++)
                _list.Children.Remove( _items[i + e.StartIndex] );
            _items.RemoveRange( e.StartIndex, e.Count );
            RefreshJoinButton();
        }
    }
}
