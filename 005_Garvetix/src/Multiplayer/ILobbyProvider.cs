/*
 * Contract for a lobby connection: enable, update and disable calls, game and player lists as
 * bindable data sources, chat, a disconnect event, and a port-open request.
 */
using System;
using System.Net;
using Garvetix.Game;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;

namespace Garvetix.Multiplayer;

internal interface ILobbyProvider
{
    event EventHandler<EventArgs> Disconnected;

    bool IsConnected { get; }

    bool IsEnabled { get; }

    IDataSource<LobbyGameInfo> Games { get; }

    IDataSource<LobbyPlayerInfo> Players { get; }

    IChatProvider Chat { get; }

    /// <summary>
    /// Every argument is optional; by default the subscriptions are None and no local player or
    /// game info is passed.
    /// </summary>
    void Enable(LobbySubscriptions subscriptions = LobbySubscriptions.None, LobbyPlayerInfo localPlayerInfo = null,
        LobbyGameInfo localGameInfo = null);

    void DisableAndClear(bool clearEventSubscribers);

    void Update();

    void SetSubscriptions(LobbySubscriptions subscriptions);

    void SetLocalLobbyGameInfo(LobbyGameInfo gameInfo);

    void SetLocalLobbyPlayerInfo(LobbyPlayerInfo playerInfo);

    void RequestOpenPort(IPEndPoint mainEndPoint);
}
