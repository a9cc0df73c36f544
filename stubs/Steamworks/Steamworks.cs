// Stand-in for Steamworks.NET (the Steam client API), which no served package provides. It answers as
// the client does when Steam is not running: there is no user, no friend, no lobby, no workshop item,
// every request fails at once, and nothing is sent or received.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public readonly record struct CSteamID(ulong m_SteamID)
    {
        public static readonly CSteamID Nil = new CSteamID(0);

        public override string ToString() => this.m_SteamID.ToString();
    }

    public readonly record struct AppId_t(uint m_AppId);

    public readonly record struct PublishedFileId_t(ulong m_PublishedFileId)
    {
        public override string ToString() => this.m_PublishedFileId.ToString();
    }

    public readonly record struct SteamAPICall_t(ulong m_SteamAPICall)
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);
    }

    public readonly record struct UGCQueryHandle_t(ulong m_UGCQueryHandle);

    public readonly record struct UGCUpdateHandle_t(ulong m_UGCUpdateHandle);

    public struct SteamNetworkPingLocation_t
    {
    }

    public record struct SteamNetworkingIdentity
    {
        private CSteamID _steamID;

        public void SetSteamID(CSteamID steamID) => this._steamID = steamID;

        public CSteamID GetSteamID() => this._steamID;
    }

    public struct SteamNetworkingMessage_t
    {
        public IntPtr m_pData;
        public int m_cbSize;
        public SteamNetworkingIdentity m_identityPeer;

        public static void Release(IntPtr message)
        {
        }
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultNoConnection = 3,
    }

    public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseError = 5 }

    public enum ELobbyDistanceFilter { k_ELobbyDistanceFilterWorldwide = 3 }

    public enum ELobbyComparison { k_ELobbyComparisonEqual = 0 }

    public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2 }

    public enum EChatEntryType { k_EChatEntryTypeInvalid = 0, k_EChatEntryTypeChatMsg = 1 }

    [Flags]
    public enum EPersonaChange { k_EPersonaChangeName = 1 }

    [Flags]
    public enum EChatMemberStateChange { k_EChatMemberStateChangeEntered = 1, k_EChatMemberStateChangeLeft = 2 }

    [Flags]
    public enum EItemState { k_EItemStateNone = 0, k_EItemStateSubscribed = 1, k_EItemStateInstalled = 4 }

    public enum EItemUpdateStatus { k_EItemUpdateStatusInvalid = 0 }

    public enum EWorkshopFileType { k_EWorkshopFileTypeCommunity = 0 }

    public enum ERemoteStoragePublishedFileVisibility
    {
        k_ERemoteStoragePublishedFileVisibilityPublic = 0,
        k_ERemoteStoragePublishedFileVisibilityFriendsOnly = 1,
        k_ERemoteStoragePublishedFileVisibilityPrivate = 2,
    }

    public enum ESteamNetworkingConfigValue
    {
        k_ESteamNetworkingConfig_SendRateMin = 10,
        k_ESteamNetworkingConfig_SendRateMax = 11,
    }

    public enum ESteamNetworkingConfigScope { k_ESteamNetworkingConfig_Global = 1 }

    public enum ESteamNetworkingConfigDataType { k_ESteamNetworkingConfig_Int32 = 1, k_ESteamNetworkingConfig_Float = 3 }

    public static class Constants
    {
        public const int k_nSteamNetworkingSend_UnreliableNoDelay = 5;
    }

    public struct LobbyEnter_t { public uint m_EChatRoomEnterResponse; public ulong m_ulSteamIDLobby; }
    public struct LobbyMatchList_t { public uint m_nLobbiesMatching; }
    public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }
    public struct LobbyChatMsg_t { public ulong m_ulSteamIDLobby; public ulong m_ulSteamIDUser; public uint m_iChatID; }
    public struct LobbyChatUpdate_t { public ulong m_ulSteamIDLobby; public ulong m_ulSteamIDUserChanged; public uint m_rgfChatMemberStateChange; }
    public struct LobbyDataUpdate_t { public ulong m_ulSteamIDLobby; public ulong m_ulSteamIDMember; }
    public struct PersonaStateChange_t { public ulong m_ulSteamID; public EPersonaChange m_nChangeFlags; }
    public struct ItemInstalled_t { public AppId_t m_unAppID; public PublishedFileId_t m_nPublishedFileId; }
    public struct RemoteStoragePublishedFileSubscribed_t { public PublishedFileId_t m_nPublishedFileId; public AppId_t m_nAppID; }
    public struct RemoteStoragePublishedFileUnsubscribed_t { public PublishedFileId_t m_nPublishedFileId; public AppId_t m_nAppID; }
    public struct SteamUGCQueryCompleted_t { public EResult m_eResult; public uint m_unNumResultsReturned; }
    public struct SteamUGCDetails_t { public PublishedFileId_t m_nPublishedFileId; public string m_rgchTitle; }
    public struct CreateItemResult_t { public EResult m_eResult; public PublishedFileId_t m_nPublishedFileId; }
    public struct SubmitItemUpdateResult_t { public EResult m_eResult; }
    public struct SteamNetworkingMessagesSessionRequest_t { public SteamNetworkingIdentity m_identityRemote; }

    public static class SteamUser
    {
        /// <summary>No user is signed in.</summary>
        public static CSteamID GetSteamID() => CSteamID.Nil;
    }

    public static class SteamFriends
    {
        /// <summary>Nothing is requested: returns false, as for a user whose information is at hand.</summary>
        public static bool RequestUserInformation(CSteamID user, bool requireNameOnly) => false;

        public static string GetFriendPersonaName(CSteamID friend) => "";
    }

    public static class SteamMatchmaking
    {
        public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter filter)
        {
        }

        public static void AddRequestLobbyListFilterSlotsAvailable(int slotsAvailable)
        {
        }

        public static void AddRequestLobbyListStringFilter(string key, string value, ELobbyComparison comparison)
        {
        }

        public static SteamAPICall_t RequestLobbyList() => SteamAPICall_t.Invalid;

        public static CSteamID GetLobbyByIndex(int index) => CSteamID.Nil;

        public static SteamAPICall_t CreateLobby(ELobbyType type, int maxMembers) => SteamAPICall_t.Invalid;

        public static SteamAPICall_t JoinLobby(CSteamID lobby) => SteamAPICall_t.Invalid;

        public static void LeaveLobby(CSteamID lobby)
        {
        }

        public static bool SetLobbyData(CSteamID lobby, string key, string value) => false;

        public static string GetLobbyData(CSteamID lobby, string key) => "";

        public static int GetNumLobbyMembers(CSteamID lobby) => 0;

        public static int GetLobbyMemberLimit(CSteamID lobby) => 0;

        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int member) => CSteamID.Nil;

        public static void SetLobbyMemberData(CSteamID lobby, string key, string value)
        {
        }

        public static string GetLobbyMemberData(CSteamID lobby, CSteamID user, string key) => "";

        public static bool SendLobbyChatMsg(CSteamID lobby, byte[] body, int length) => false;

        public static int GetLobbyChatEntry(CSteamID lobby, int chatID, out CSteamID user, byte[] data, int length, out EChatEntryType type)
        {
            user = CSteamID.Nil;
            type = EChatEntryType.k_EChatEntryTypeInvalid;
            return 0;
        }
    }

    public static class SteamUGC
    {
        public static uint GetNumSubscribedItems() => 0;

        public static uint GetSubscribedItems(PublishedFileId_t[] items, uint maxEntries) => 0;

        public static uint GetItemState(PublishedFileId_t item) => (uint)EItemState.k_EItemStateNone;

        public static bool GetItemInstallInfo(PublishedFileId_t item, out ulong sizeOnDisk, out string folder, uint folderSize, out uint timeStamp)
        {
            sizeOnDisk = 0;
            folder = null;
            timeStamp = 0;
            return false;
        }

        public static UGCQueryHandle_t CreateQueryUGCDetailsRequest(PublishedFileId_t[] items, uint count) => default;

        public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t query) => SteamAPICall_t.Invalid;

        public static bool GetQueryUGCResult(UGCQueryHandle_t query, uint index, out SteamUGCDetails_t details)
        {
            details = default;
            return false;
        }

        public static SteamAPICall_t CreateItem(AppId_t consumerApp, EWorkshopFileType fileType) => SteamAPICall_t.Invalid;

        public static UGCUpdateHandle_t StartItemUpdate(AppId_t consumerApp, PublishedFileId_t item) => default;

        public static bool SetItemTitle(UGCUpdateHandle_t update, string title) => false;

        public static bool SetItemDescription(UGCUpdateHandle_t update, string description) => false;

        public static bool SetItemContent(UGCUpdateHandle_t update, string contentFolder) => false;

        public static bool SetItemPreview(UGCUpdateHandle_t update, string previewFile) => false;

        public static bool SetItemTags(UGCUpdateHandle_t update, IList<string> tags) => false;

        public static bool SetItemVisibility(UGCUpdateHandle_t update, ERemoteStoragePublishedFileVisibility visibility) => false;

        public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t update, string changeNote) => SteamAPICall_t.Invalid;

        public static EItemUpdateStatus GetItemUpdateProgress(UGCUpdateHandle_t update, out ulong bytesProcessed, out ulong bytesTotal)
        {
            bytesProcessed = 0;
            bytesTotal = 0;
            return EItemUpdateStatus.k_EItemUpdateStatusInvalid;
        }
    }

    public static class SteamNetworkingUtils
    {
        public static void InitRelayNetworkAccess()
        {
        }

        public static bool SetConfigValue(ESteamNetworkingConfigValue value, ESteamNetworkingConfigScope scope, IntPtr scopeObject, ESteamNetworkingConfigDataType dataType, IntPtr arg) => false;

        /// <summary>No relay network is reachable, so the local ping location is unknown (a negative age).</summary>
        public static float GetLocalPingLocation(out SteamNetworkPingLocation_t result)
        {
            result = default;
            return -1f;
        }

        public static void ConvertPingLocationToString(ref SteamNetworkPingLocation_t location, out string result, int size) => result = "";

        public static bool ParsePingLocationString(string location, out SteamNetworkPingLocation_t result)
        {
            result = default;
            return false;
        }

        /// <summary>The ping can't be estimated: -1.</summary>
        public static int EstimatePingTimeFromLocalHost(ref SteamNetworkPingLocation_t remoteLocation) => -1;
    }

    public static class SteamNetworkingMessages
    {
        public static EResult SendMessageToUser(ref SteamNetworkingIdentity remote, IntPtr data, uint size, int sendFlags, int remoteChannel) => EResult.k_EResultNoConnection;

        public static int ReceiveMessagesOnChannel(int localChannel, IntPtr[] messages, int maxMessages) => 0;

        public static bool AcceptSessionWithUser(ref SteamNetworkingIdentity remote) => false;
    }
}
