/*
 * Runs the online lobby screen: a server picker docked to the left of the center column and, when
 * a server is chosen, a spinner overlay while ConnectToServer sends a join request carrying the
 * server password and machine ID. An accepted connection replaces the overlay, is published as
 * GameApp.VLanConnection and is handed to OnConnected; a denial, a timeout or a thrown error shows
 * a message in the overlay instead. Choosing, adding, editing or removing a server, and losing the
 * connection while the screen is on the director's stack, each pop this screen and push a fresh
 * one with a cloned background.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Dialogs;
using Halfling.Network;
using Halfling.Serialization.Binary;
using Garvetix.Localization;
using Garvetix.Multiplayer;

namespace Garvetix.Gui.Multiplayer
{
    partial class OnlineLobbyScreen : LobbyScreen
    {
        #region Instance Fields

        /// <summary>
        /// Overlay holding the spinner and the failure label while connecting; null when no server
        /// was given or once a connection is in place.
        /// </summary>
        SimpleBox     _connectingBox;
        Widget        _connectingWidget;
        Label         _connectionFailureLbl;
        readonly ServerInfo _serverInfo;
        /// <summary>
        /// Set only after an accepted or handed-over connection; cleared again when that connection
        /// closes.
        /// </summary>
        RemoteConnection _serverConnection;
        /// <summary>
        /// Set by OnTransitioningSameServer so that Popped leaves the server connection open.
        /// </summary>
        bool          _transitioningSameServer;
        /// <summary>
        /// Set when ConnectTo throws, so that Popped skips cancelling the connection request.
        /// </summary>
        bool          _hadConnectionException;
        /// <summary>
        /// Chat passed on to OnConnected on the first accepted connection and then cleared, so it
        /// is handed over only once.
        /// </summary>
        ListDataSource<ChatRecord> _chatMessages;

        #endregion

        #region Constructors

        /// <summary>
        /// Opens the online lobby for a chosen server and connects to it once pushed; with no server
        /// only the picker is shown.
        /// </summary>
        /// <param name="serverInfo">The server to connect to, or null.</param>
        /// <param name="bg">The menu background, owned by this screen.</param>
        /// <param name="chatMessages">Chat carried over from an earlier screen, or null.</param>
        public OnlineLobbyScreen( ServerInfo serverInfo, MenuBackground bg, ListDataSource<ChatRecord> chatMessages = null )
            : base( bg, false )
        {
            _serverInfo = serverInfo;
            _chatMessages = chatMessages;
            BuildServerPicker();

            // The overlay exists only when there is a server to connect to, so ConnectToServer and
            // the handed-over path both depend on it in that case.
            if(_serverInfo != null)
            {
                _connectingBox = new SimpleBox
                {
                    AnchorRect = AnchorPresets.Fill
                };
                _connectingWidget = new Spinner
                {
                    AnchorRect = AnchorPresets.Center,
                    Size = new Vector2( 48f, 48f )
                };
                _connectingBox.AddChild( _connectingWidget );
                // Starts hidden; a failure hides the spinner and shows this label in its place.
                _connectionFailureLbl = new Label
                {
                    AnchorRect = AnchorPresets.Fill,
                    SelfActive = false
                };
                _connectingBox.AddChild( _connectionFailureLbl );
                // Stands where the lobby's lists come once connected; ConnectToServer removes it.
                _centerColumn.AddChild( _connectingBox );
            }
        }

        /// <summary>
        /// Opens the online lobby on the default server. A connection to that server that is still
        /// open (coming back from a game) is used as it is; otherwise the screen connects once pushed.
        /// </summary>
        /// <param name="serverConnection">The open connection to the lobby server, or null.</param>
        /// <param name="background">The menu background, owned by this screen.</param>
        public OnlineLobbyScreen( RemoteConnection serverConnection, MenuBackground background )
            : this( ServerListManager.GetDefaultServer(), background )
        {
            // A connection that is already open skips connecting: the overlay from the chained
            // constructor is removed at once, and because _serverConnection is now set, Pushed
            // does not call ConnectToServer. No carried chat exists on this path, so OnConnected
            // gets null.
            if(serverConnection != null)
            {
                _centerColumn.Children.Remove( _connectingBox );
                _connectingBox = null;
                _connectingWidget = null;
                _connectionFailureLbl = null;
                _serverConnection = serverConnection;
                GameApp.VLanConnection = _serverConnection;
                _serverConnection.Closed += OnServerConnectionClosed;
                OnConnected( new ServerLobbyProvider( _serverConnection ), null );
            }
        }

        /// <summary>
        /// Opens the online lobby on the default server and connects to it once pushed.
        /// </summary>
        public OnlineLobbyScreen( MenuBackground background )
            : this( null, background )
        {
        }

        /// <summary>
        /// Lists the known servers, the chosen one selected, with the buttons that add a custom
        /// server and edit or remove the chosen one when it is custom.
        /// </summary>
        void BuildServerPicker()
        {
            var pickerBox = new LayoutBox
            {
                DockMode = DockMode.Left,
                Width = 220f,
                NineSlice = { Flags = NineSliceFlags.None }
            };
            _centerColumn.DockedChildren.Add( pickerBox );

            var buttonRow = new LayoutBox
            {
                DockMode = DockMode.Bottom,
                Height = 36f,
                NineSlice = { Flags = NineSliceFlags.None }
            };
            pickerBox.DockedChildren.Add( buttonRow );

            var addButton = new Button
            {
                DockMode = DockMode.Left,
                AutoSize = { AutoWidthMode = AutoSizeMode.Enable },
                Text = "+"
            };
            addButton.Clicked += OnAddCustomServerClicked;
            buttonRow.DockedChildren.Add( addButton );

            // Edit and remove buttons appear only when the chosen server is one of the custom
            // servers.
            bool isCustom = (_serverInfo != null) && ServerListManager.CustomServers.Contains( _serverInfo );
            if(isCustom)
            {
                var editButton = new Button
                {
                    DockMode = DockMode.Left,
                    AutoSize = { AutoWidthMode = AutoSizeMode.Enable },
                    Text = "..."
                };
                editButton.Clicked += OnEditCustomServerClicked;
                buttonRow.DockedChildren.Add( editButton );

                var removeButton = new Button
                {
                    DockMode = DockMode.Left,
                    AutoSize = { AutoWidthMode = AutoSizeMode.Enable },
                    Text = "-"
                };
                removeButton.Clicked += OnRemoveCustomServerClicked;
                buttonRow.DockedChildren.Add( removeButton );
            }

            // MinSelected 0 allows a list with nothing selected, which happens when _serverInfo is
            // null or matches no listed server.
            var serverList = new ListBox
            {
                AnchorRect = AnchorPresets.Fill,
                MinSelected = 0,
                MaxSelected = 1
            };
            pickerBox.AddChild( serverList );
            foreach(var server in ServerListManager.AllServers)
            {
                var item = new ListItem
                {
                    Text = server.Name ?? server.Address,
                    UserData = server
                };
                serverList.Children.Add( item );
                // Matching is by reference, so only the very ServerInfo object passed to this
                // screen is marked.
                item.IsSelected = ReferenceEquals( server, _serverInfo );
            }
            // Subscribed after the current server is marked, so only a new choice reopens the
            // screen.
            serverList.SelectionManager.WidgetSelected += OnServerSelected;
        }

        #endregion

        #region Virtuals

        protected override void Pushed()
        {
            base.Pushed();

            // Connects only when a server was given and no open connection was handed to the
            // constructor.
            if((_serverInfo != null) && (_serverConnection == null))
                ConnectToServer();
        }
        #endregion

        #region Instance Methods

        protected override void Popped()
        {
            base.Popped();

            // During a same-server transition the connection is left open for the next screen to
            // use.
            if(!_transitioningSameServer)
                _serverConnection?.Close();

            // Uses the same port fallback as ConnectToServer, so the cancel targets the address
            // and port that were requested.
            if((_serverInfo != null) && !_hadConnectionException)
                GameApp.Messenger.CancelConnectionRequest( _serverInfo.Address, _serverInfo.Port ?? 35872 );
        }

        protected override void OnTransitioningSameServer()
        {
            _transitioningSameServer = true;
        }

        /// <summary>
        /// Declared async void, so errors after the await are not returned to any caller. The
        /// pooled message data is disposed only when the method ends, after the connection result
        /// has arrived.
        /// </summary>
        async void ConnectToServer()
        {
            using var data = MessageData.Alloc();

            var joinRequestMsg = new ServerJoinRequestMessage(_serverInfo.Password, App.Platform.MachineID);
            App.BinarySerializer.Write(data.GetWriter(), joinRequestMsg);

            Task<ConnectionResult> connectionTask;
            // Only exceptions thrown while starting ConnectTo are caught here; the message is
            // shown in the overlay in place of the spinner.
            try
            {
                connectionTask = GameApp.Messenger.ConnectTo( _serverInfo.Address, data, _serverInfo.Port ?? 35872);
            }
            catch(Exception e)
            {
                _hadConnectionException = true;
                _connectingWidget.SelfActive = false;
                _connectionFailureLbl.Text = e.Message;
                _connectionFailureLbl.SelfActive = true;
                return;
            }

            var result = await connectionTask;
            switch(result.Response)
            {
                case ConnectionResponse.Accepted:
                {
                    // Once connected, the overlay is removed and its widget fields are cleared,
                    // because the lobby content takes its place in the center column.
                    _centerColumn.Children.Remove( _connectingBox );
                    _connectingBox = null;
                    _connectingWidget = null;
                    _connectionFailureLbl = null;
                    _serverConnection = result.Connection;
                    GameApp.VLanConnection = _serverConnection;
                    // Subscribing to Closed lets a dropped connection rebuild the screen in
                    // OnServerConnectionClosed.
                    _serverConnection.Closed += OnServerConnectionClosed;

                    OnConnected( new ServerLobbyProvider( _serverConnection ), _chatMessages );

                    _chatMessages = null;
                }
                break;
                case ConnectionResponse.Denied:
                {
                    ServerJoinDenyReason reasonEnum;
                    // An empty payload is read as Unknown. The enum name selects the localized
                    // text; for example Unknown gives the key
                    // LobbyScreen/ServerJoinDenyReason/Unknown.
                    if(result.Message.Data.Length > 0)
                        reasonEnum = App.BinarySerializer.Read<ServerJoinDenyReason>( result.Message.Data.GetReader() );
                    else
                        reasonEnum = ServerJoinDenyReason.Unknown;

                    _connectingWidget.SelfActive = false;
                    _connectionFailureLbl.TextProvider = Strings.KeyString( "LobbyScreen/ServerJoinDenyReason/" + reasonEnum );
                    _connectionFailureLbl.SelfActive = true;
                }
                break;
                case ConnectionResponse.TimedOut:
                {
                    _connectingWidget.SelfActive = false;
                    _connectionFailureLbl.TextProvider = Strings.KeyString( "LobbyScreen/ServerConnectionTimedOut" );
                    _connectionFailureLbl.SelfActive = true;
                }
                break;
                case ConnectionResponse.Canceled:
                {
                    // A cancelled request only hides the spinner, and no message is shown.
                    _connectingWidget.SelfActive = false;
                }
                break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        void OnServerConnectionClosed( object? sender, ConnectionClosedEventArgs<Connection> e )
        {
            // Clearing _serverConnection here means a later Popped has nothing left to close.
            GameApp.Messenger.CancelAllConnectionRequests();
            GameApp.VLanConnection = null;
            _serverConnection = null;

            // The screen is rebuilt only if it is still on the director's stack. It pops back to
            // this screen and pushes a new one for the same server, which tries to connect again
            // when pushed.
            if(App.Director.ContainsState( this ))
            {
                GameApp.Messenger.CloseAllConnections();
                App.Director.PopStatesUntil( this, true );
                App.Director.PushState( new OnlineLobbyScreen( bg: Background.Clone(), serverInfo: _serverInfo ) );
            }
        }

        #endregion

        #region Event Handlers

        void OnServerSelected( object sender, WidgetEventArgs e )
        {
            var serverInfo = (ServerInfo)e.Widget.UserData;
            // The choice is stored as the default index before the screen is replaced, so the new
            // screen and later screens start on it.
            ServerListManager.DefaultServerIndex = ServerListManager.GetServerIndex( serverInfo );

            App.Director.PopState( this );
            // The background is cloned because each screen takes ownership of the background it is
            // given.
            App.Director.PushState( new OnlineLobbyScreen( bg: Background.Clone(), serverInfo: serverInfo ) );
        }

        async void OnAddCustomServerClicked( object sender, System.EventArgs e )
        {
            // A null dialog result means the dialog was dismissed, and nothing changes.
            if(await CustomServerDialog.Show() is { } serverInfo)
            {
                ServerListManager.CustomServers.Add( serverInfo );
                // The list is sorted by name before the index is looked up, so DefaultServerIndex
                // points at the new server's place after sorting.
                ServerListManager.CustomServers.Sort( (si1, si2) => string.Compare( si1.Name, si2.Name, System.StringComparison.CurrentCulture ) );
                ServerListManager.DefaultServerIndex = ServerListManager.GetServerIndex( serverInfo );
                App.Director.PopState( this );
                App.Director.PushState( new OnlineLobbyScreen( bg: Background.Clone(), serverInfo: serverInfo ) );
            }
        }

        async void OnEditCustomServerClicked( object sender, System.EventArgs e )
        {
            if(await CustomServerDialog.Show( _serverInfo.Name, _serverInfo.Address, _serverInfo.Port, _serverInfo.Password ) is { } serverInfo)
            {
                // The edited server replaces the old entry at the same index, and then the list is
                // sorted again by name.
                var index = ServerListManager.CustomServers.IndexOf( _serverInfo );
                ServerListManager.CustomServers[index] = serverInfo;
                ServerListManager.CustomServers.Sort( (si1, si2) => string.Compare( si1.Name, si2.Name, System.StringComparison.CurrentCulture ) );
                ServerListManager.DefaultServerIndex = ServerListManager.GetServerIndex( serverInfo );
                App.Director.PopState( this );
                App.Director.PushState( new OnlineLobbyScreen( bg: Background.Clone(), serverInfo: serverInfo ) );
            }
        }

        async void OnRemoveCustomServerClicked( object sender, System.EventArgs e )
        {
            var deleteBlueprintDlgResponse = await TwoButtonDialog.Show( Strings.FormatText( "LobbyScreen/ConfirmRemoveCustomServerFmt", _serverInfo.Name ), null, null );
            if(deleteBlueprintDlgResponse == TwoButtonDialog.DialogResponse.Yes)
            {
                ServerListManager.CustomServers.Remove( _serverInfo );
                // After removal the default falls back to index 0, and the screen reopens on that
                // server.
                ServerListManager.DefaultServerIndex = 0;
                App.Director.PopState( this );
                App.Director.PushState( new OnlineLobbyScreen( bg: Background.Clone(), serverInfo: ServerListManager.GetDefaultServer() ) );
            }
        }

        #endregion
    }
}
