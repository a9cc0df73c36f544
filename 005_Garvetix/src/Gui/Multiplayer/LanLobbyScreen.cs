/*
 * Shows the shared lobby screen in LAN mode, connecting it straight away to a lobby provider built
 * on the messenger's broadcaster.
 */
using Garvetix.Multiplayer;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;

namespace Garvetix.Gui.Multiplayer {
	class LanLobbyScreen : LobbyScreen {
		public LanLobbyScreen(MenuBackground background, ListDataSource<ChatRecord> chatMessages = null) : base(background, true) {
			OnConnected(new BroadcastLobbyProvider(GameApp.Messenger.Broadcaster), chatMessages);
		}
	}
}
