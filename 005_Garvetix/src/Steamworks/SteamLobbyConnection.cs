/*
 * Wraps a Steam matchmaking lobby that the local user has entered. Static methods join a given
 * lobby, find or create a lobby that matches a type and a build segregation tag, or list public
 * lobbies, and a connection is returned only after Steam reports success. A lobby's display name
 * is built from its 64-bit ID by reseeding a pooled random generator, so the random part is stable
 * for that lobby. The lobby type is stored as lobby data and parsed back, giving null when it is
 * missing or unknown. An instance starts joined, and Leave works once and raises Closed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Halfling.Pooling;
using Halfling.Random;
using Steamworks;
using Garvetix.Multiplayer;
using Garvetix.Localization;

namespace Garvetix.Steamworks
{
	internal class SteamLobbyConnection
	{
		private const int MAX_MEMBERS = 250;
		/// <summary>
		/// 250 / 5 = 50, so auto-join only considers lobbies with at least 50 open slots.
		/// </summary>
		private const int AUTO_JOIN_SLOTS_AVAILABLE = MAX_MEMBERS / 5;
		private const int JOIN_ATTEMPTS = 10;

		private const string LOBBY_TYPE_KEY = "LobbyType";

		/// <summary>
		/// Developer builds use a different tag, so their searches and created lobbies never match
		/// those of regular builds.
		/// </summary>
		private static readonly string SEGREGATION = (GameApp.IsDeveloperMode ? "stable_dev" : "stable");

		public static SteamLobbyConnection? Current { get; set; }

		public event EventHandler<EventArgs>? Closed;

		public CSteamID LobbyID { get; }

		public string LobbyName
		{
			get
			{
				// The name is regenerated on every read, and the pooled generator is returned when
				// the getter exits.
				using var rand = TempFastRand.Alloc();
				return GetLobbyName(LobbyID, rand);
			}
		}

		public LobbyType? LobbyType => GetLobbyType(LobbyID);

		public bool IsJoined { get; private set; } = true;

		private SteamLobbyConnection(CSteamID lobbyID)
		{
			LobbyID = lobbyID;
		}

		public static async Task<SteamLobbyConnection?> JoinLobby(CSteamID lobbyID)
		{
			if (!Steam.IsInitialized)
				return null;
			// A null async result, or any enter response other than success, yields null.
			if (await Steam.GetAsyncResult<LobbyEnter_t>(SteamMatchmaking.JoinLobby(lobbyID)) is { } lobbyEnter &&
				lobbyEnter.m_EChatRoomEnterResponse == (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
			{
				return new SteamLobbyConnection(lobbyID);
			}
			return null;
		}

		public static async Task<SteamLobbyConnection?> JoinOrCreateBestLobby(LobbyType lobbyType)
		{
			if (!Steam.IsInitialized)
				return null;
			// Steam clears list filters after each RequestLobbyList, so they are re-added on every
			// pass. Only a failed join of a found lobby leads to another pass. A failed request, a
			// created lobby or a failed creation all end the loop at once.
			for (int i = 0; i < JOIN_ATTEMPTS; ++i)
			{
				SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
				SteamMatchmaking.AddRequestLobbyListFilterSlotsAvailable(AUTO_JOIN_SLOTS_AVAILABLE);
				SteamMatchmaking.AddRequestLobbyListStringFilter("Segregation", SEGREGATION, ELobbyComparison.k_ELobbyComparisonEqual);
				SteamMatchmaking.AddRequestLobbyListStringFilter(LOBBY_TYPE_KEY, lobbyType.ToString(), ELobbyComparison.k_ELobbyComparisonEqual);
				if (await Steam.GetAsyncResult<LobbyMatchList_t>(SteamMatchmaking.RequestLobbyList()) is not { } matchList)
					return null;
				if (matchList.m_nLobbiesMatching > 0)
				{
					// Only the first matching lobby is tried on each pass.
					var lobbyID = SteamMatchmaking.GetLobbyByIndex(0);
					if (await JoinLobby(lobbyID) is { } lobby)
						return lobby;
				}
				else
					if (await Steam.GetAsyncResult<LobbyCreated_t>(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePublic, MAX_MEMBERS)) is { } creation &&
						creation.m_eResult == EResult.k_EResultOK)
				{
					var lobbyID = new CSteamID(creation.m_ulSteamIDLobby);
					// Writing the tag and the type here lets later filtered searches by others
					// find this lobby.
					SteamMatchmaking.SetLobbyData(lobbyID, "Segregation", SEGREGATION);
					SteamMatchmaking.SetLobbyData(lobbyID, LOBBY_TYPE_KEY, lobbyType.ToString());
					return new SteamLobbyConnection(lobbyID);
				}
				else
					return null;
			}
			return null;
		}

		/// <summary>
		/// Returns an empty list when Steam is not initialized or the request fails, and otherwise
		/// returns one entry per match.
		/// </summary>
		public static async Task<List<PublicLobbyInfo>> GetAllPublicLobbies(CSteamID? curLobby, LobbyType lobbyType)
		{
			var results = new List<PublicLobbyInfo>();
			if (!Steam.IsInitialized)
				return results;
			SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
			SteamMatchmaking.AddRequestLobbyListStringFilter("Segregation", SEGREGATION, ELobbyComparison.k_ELobbyComparisonEqual);
			SteamMatchmaking.AddRequestLobbyListStringFilter(LOBBY_TYPE_KEY, lobbyType.ToString(), ELobbyComparison.k_ELobbyComparisonEqual);
			if (await Steam.GetAsyncResult<LobbyMatchList_t>(SteamMatchmaking.RequestLobbyList()) is not { } matchList)
				return results;
			// One generator serves every lobby, because GetLobbyName reseeds it each time.
			using var rand = TempFastRand.Alloc();
			bool containedSelf = false;
			for (int i = 0; i < matchList.m_nLobbiesMatching; ++i)
			{
				var lobbyID = SteamMatchmaking.GetLobbyByIndex(i);
				// When curLobby is null this comparison is always false, so no entry is inserted
				// below.
				containedSelf |= (lobbyID == curLobby);
				var info = new PublicLobbyInfo(lobbyID, GetLobbyName(lobbyID, rand), SteamMatchmaking.GetNumLobbyMembers(lobbyID), SteamMatchmaking.GetLobbyMemberLimit(lobbyID));
				results.Add(info);
			}
			// The caller's own lobby is put first when the search did not return it.
			if (curLobby is { } myLobby && !containedSelf)
			{
				var info = new PublicLobbyInfo(myLobby, GetLobbyName(myLobby, rand), SteamMatchmaking.GetNumLobbyMembers(myLobby), SteamMatchmaking.GetLobbyMemberLimit(myLobby));
				results.Insert(0, info);
			}
			return results;
		}

		public void Leave()
		{
			// Calling Leave a second time throws.
			if (!IsJoined)
				throw new InvalidOperationException("Already left lobby.");
			SteamMatchmaking.LeaveLobby(LobbyID);
			IsJoined = false;
			Closed?.Invoke(this, EventArgs.Empty);
		}

		private static string GetLobbyName(CSteamID lobbyID, FastRand rand)
		{
			// Reseeding with the ID makes the random part of the name depend only on the lobby ID.
			rand.Reseed(lobbyID.m_SteamID);
			string prefix = "";
			switch (GetLobbyType(lobbyID))
			{
				case Garvetix.Multiplayer.LobbyType.CoOp: prefix = Strings.KeyString("LobbyScreen/LobbyTypes/Coop").Text; break;
				case Garvetix.Multiplayer.LobbyType.PvP: prefix = Strings.KeyString("LobbyScreen/LobbyTypes/PvP").Text; break;
				default: prefix = Strings.KeyString("Misc/Unknown").Text; break;
			}
			return prefix + " - " + GameApp.Rules.Menus.LobbyNameGenerator.GenerateName(rand, int.MaxValue);
		}

		private static LobbyType? GetLobbyType(CSteamID lobbyID)
		{
			try
			{
				// GetLobbyData returns an empty string for a missing key, and Enum.Parse throws on
				// that or on any unknown text, so both cases become null.
				return Enum.Parse<LobbyType>(SteamMatchmaking.GetLobbyData(lobbyID, LOBBY_TYPE_KEY));
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
