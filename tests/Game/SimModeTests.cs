using System.Linq;
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Modes.Bounty;
using Halfling.Gui;
using Xunit;
using static Tests.Game.BootedGame;

namespace Tests.Game;

/// <summary>
/// The sim's part of a mode, stepped by the sim: a Bounty game pays a bounty once its ships are
/// destroyed.
/// </summary>
[Collection("Gui")]
public class SimModeTests
{
    [Fact]
    public void BountyGame_BountyShipDestroyed_PaysTheRewardOnce_AndTheNodeHasOneBountyLess()
    {
        using var boot = BootedGame.Start();
        GameRoot game = StartFromNewGameDialog("BountyModeConfig/Name");
        var simMode = Assert.IsType<BountySimModeManager>(game.Sim.Mode);
        var bounty = Assert.Single(simMode.BountiesDataSource);
        var node = ((BountyGameModeManager)game.Mode).GetMapNodeData(game.CurrentMapNode);
        int bounties = node.NumBounties;
        var player = game.LocalPlayerState;
        (int money, int fuel) = (player.Money, player.FtlFuel);
        // Spotting the bounty pauses the game; the player resumes it. Every part of the bounty's
        // ship takes a hit of its health, as from the player's guns.
        RunFramesUntil(() => game.Sim.Paused, "the pause");
        Click(game.Gui.RootWidget.GetChainedWidgets(true).OfType<Button>().Single(b => b.ToolTips.TextProvider is KeyString key && key.Key == "Hud/PauseTip"));
        foreach (var part in game.Sim.Ships.Single(bounty.IsShipSignificant).Parts.ToList())
            part.OnHit(part.Health);
        RunFramesUntil(() => !simMode.BountiesDataSource.Any(), "the bounty's completion");
        Assert.Equal((money + bounty.RewardMoney, fuel + bounty.RewardFuel), (player.Money, player.FtlFuel));
        // Paid once: the frames after pay nothing more.
        Frames(10);
        Assert.Equal((money + bounty.RewardMoney, fuel + bounty.RewardFuel), (player.Money, player.FtlFuel));
        Assert.Equal(bounties - 1, node.NumBounties);
    }
}
