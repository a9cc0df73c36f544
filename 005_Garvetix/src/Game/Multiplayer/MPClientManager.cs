/*
 * Runs the non-host side of a multiplayer game and checks that the local simulation matches the
 * host's. CheckGameSync fills a local IntegrityHash and queues it. Host updates bring the host's
 * hashes and the input tick delay. ValidateIntegrityHashes pairs the two queues in arrival order,
 * so both sides must produce hashes in the same sequence. A mismatch records the local hash, logs
 * both hashes, and raises the out-of-sync report and RPC. A closed connection ends the game, and a
 * successful resync replaces the running game with a new state.
 */
using System.Collections.Generic;
using Garvetix.Gui.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes;
using Halfling.Logging;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer;

internal class MPClientManager : BaseMPManager
{
    public override bool AllowAbortGame => false;

    public override string QuitGameText => Strings.GetText("GameMenu/ConfirmQuitClient");

    public override bool IsHost => false;

    public override int LastIntegrityHash => _lastIntegrityHash;

    private readonly Queue<IntegrityHash> _ourIntegrityHashQueue = new Queue<IntegrityHash>();
    private readonly Queue<IntegrityHash> _theirIntegrityHashQueue = new Queue<IntegrityHash>();
    private int _inputTickDelay;
    private int _lastIntegrityHash;
    
    public MPClientManager(GameSetupScreen gameSetupScreen, GameRoot game, ConnectionSet<RemoteConnection> connections, MPGameInit initForRecording, MPNetworkSetupInfo setupInfo, bool isResync)
        : base(gameSetupScreen, game, connections, initForRecording, setupInfo, false, isResync)
    {
        // Until the first host update arrives, input is delayed by the rules' minimum.
        this._inputTickDelay = Rules.MinInputTickDelay;
        var channel = new SerializedChannel<HostUpdate>(_splitter.OpenChannel(ChannelIDs.HostUpdate), this._serializer);
        channel.MessageReceived += this.OnHostUpdateReceived;
    }

    public override void CheckGameSync(IntegrityHashPhase phase, int bucket)
    {
        // Recording is always on so that a mismatch can be written out with its raw inputs; the
        // validator is fetched for this exact tick, input tick, phase and bucket.
        var hash = IntegrityHash.Alloc(this.Sim.Tick, this.NetworkInputTick, phase, bucket, true, GetHashValidator(this.Sim.Tick, this.NetworkInputTick, phase, bucket));
        this.Game.GetIntegrityHash(hash);
        // Kept so that LastIntegrityHash still reports the value after the hash object has been
        // released.
        this._lastIntegrityHash = hash.Hash;
        
        _ourIntegrityHashQueue.Enqueue(hash);
        ValidateIntegrityHashes();
    }

    protected override int GetInputTickDelay()
    {
        return this._inputTickDelay;
    }

    private void OnHostUpdateReceived(object sender, DeserializedMessageReceivedEventArgs<HostUpdate> e)
    {
        using (var data = e.Message.Object)
        {
            // The host decides the delay; each update overwrites the value used by
            // GetInputTickDelay.
            this._inputTickDelay = data.InputTickDelay;

            foreach (var hash in data.IntegrityHashes)
            {
                // Retain gives the queue its own reference, so the hash outlives disposal of the
                // update and is released once it is paired in ValidateIntegrityHashes.
                hash.Retain();
                _theirIntegrityHashQueue.Enqueue(hash);
            }

            OnHostUpdate(data);
        }
        
        // Runs after the using block, so newly queued host hashes are matched against any local
        // ones already waiting.
        ValidateIntegrityHashes();
    }

    private void ValidateIntegrityHashes()
    {
        // Pairs are taken strictly first-in first-out; if local hashes for ticks 10 and 11 are
        // queued and only the host's tick 10 hash has arrived, just that pair is compared and tick
        // 11 waits.
        while (_ourIntegrityHashQueue.Count > 0 && _theirIntegrityHashQueue.Count > 0)
        {
            var ourHash = _ourIntegrityHashQueue.Dequeue();
            var theirHash = _theirIntegrityHashQueue.Dequeue();

            if (!Equals(ourHash, theirHash))
            {
                if (_recording != null)
                {
                    // The packet holds the type byte, the serialized hash, and then the
                    // length-prefixed raw inputs that were fed to AddHash.
                    _recording.Write((byte)RecordingPacketType.IntegrityHash);
                    _serializer.Write(_recording, ourHash);
                    var bytes = ourHash.GetHashRecordingBytes();
                    _recording.Write(bytes.Length);
                    _recording.Write(bytes);
                    _recording.Flush();
                }
                
                Logger.LogError("Out of sync!");
                Logger.LogError($"Our hash: {ourHash}");
                Logger.LogError($"Their hash: {theirHash}");
                // Emptying both queues ends the loop after this pair, so no further comparisons
                // follow a detected desync.
                _ourIntegrityHashQueue.Clear();
                _theirIntegrityHashQueue.Clear();
                
                // This client found the desync; the hash before this one still matched.
                ErrorReporter.OnOutOfSync(IsHost, true, ourHash.InputTick - 1, _enableDesyncDebugging);
                _onOutOfSyncRpc.Invoke(new RpcReceivers());
            }

            // Both dequeued hashes are released whether or not they matched.
            ourHash.Release();
            theirHash.Release();
        }
    }

    protected override bool ValidateSendingPlayer(MessengerID fromID, MessengerID playerID)
    {
        // Rejects messages that claim to come from this client's own player.
        return playerID != LocalPlayerID;
    }

    protected override void OnConnectionClosed(GameEndReason reason, MessengerID connectionID)
    {
        // Prevents ending the game twice when a connection closes after the game has already
        // ended.
        if (!this.IsEnded)
        {
            EndGame(reason, true);
        }
    }

    protected override async void ResyncGame()
    {
        var resyncChannel = _splitter.OpenChannel(ChannelIDs.GameResyncRpc);
        // Control returns to the caller while the resync exchange runs, and the channel is closed
        // whatever result comes back.
        var resyncedGame = await GameResyncFlow.StartClientResyncFlow(_connections, resyncChannel, this.Game, _gameSetupScreen);
        resyncChannel.Close();
        
        if (resyncedGame == null)
        {
            // A null result leaves the current game in place.
            return;
        }
        
        // The old game ends with the Resyncing reason before the resynced game is pushed as the
        // new app state.
        EndGame(GameEndReason.Resyncing, false);
        Halfling.App.Director.PushState(resyncedGame);
    }
}
