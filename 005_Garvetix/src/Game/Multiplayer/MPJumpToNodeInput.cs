/*
 * A serialized multiplayer input that jumps the game to a chosen map node. With a BaseMPManager,
 * more than one human player and no vote already open, it first runs a unanimous vote whose title
 * names the requester and the destination, and it stops if the vote fails. It then waits one tick
 * at a time while game saving is blocked, unpausing the simulation on each pass, and finally
 * awaits the node jump.
 */
using System;
using Garvetix.GalaxyMap;
using Garvetix.Gui.Multiplayer;
using Garvetix.Ships.Commands;
using Halfling.Network;
using Halfling.Serialization;
using static Garvetix.Gui.Multiplayer.VoteWindow;
using static Garvetix.Localization.Strings;

namespace Garvetix.Game.Multiplayer;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "JumpToNode")]
internal class MPJumpToNodeInput : MPInput
{
    [Serialize]
    public MapNode Destination { get; private set; }

    #pragma warning disable CS8618
    public MPJumpToNodeInput(MapNode dest)
    #pragma warning restore CS8618
    {
        Destination = dest ?? throw new ArgumentNullException(nameof(dest));
    }

    public override async void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
    {
        if (game.IsDoingNodeJump) return;

        if (game.NetManager is BaseMPManager mp && game.HumanPlayerCount > 1
            && game.Gui.OngoingVotes.Count == 0)
        {
            var playerName = mp.TryGetPlayer(playerID, out var player)
                ? player.Name
                : GetText("Misc/Unknown");

            var voteID = mp.AllocGlobalVoteID(true);

            var title = FormatText("CreativeMode/GotoNodeVoteFmt", playerName, Destination.Name);
            var voteResult = await ShowVote(game, voteID, VoteMode.Unanimous, title, playerID);
            if (voteResult == VoteResult.Failed) return;
        }

        // Checked again because a jump may have started while the vote was being awaited.
        if (game.IsDoingNodeJump) return;

        while (game.IsGameSavingBlocked)
        {
            game.Sim.IsPaused = new MPValue<bool>(false);
            await game.NetManager.UntilTick(1);
        }

        await game.JumpToNode(Destination);
    }
}
