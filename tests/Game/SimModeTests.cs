using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garvetix;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Modes.Bounty;
using Garvetix.Modes.Career;
using Garvetix.Modes.Pvp;
using Garvetix.Modes.Pvp.Domination;
using Halfling;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Platforms;
using Xunit;
using static Tests.Game.BootedGame;

namespace Tests.Game;

/// <summary>
/// The sim's part of a mode, stepped by the sim: a Bounty game pays a bounty once its ships are
/// destroyed; in Domination a ship held at the capture point captures it, and its team, holding
/// every point, wins; in Career a raider the player reduces to junk gives its fame and burns no more.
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

    [Fact]
    public void CareerGame_RaiderReducedToJunk_GivesThePlayerItsFame_AndItsFiresGoOut()
    {
        using var boot = BootedGame.Start();
        GameRoot game = StartFromNewGameDialog("CareerModeConfig/Name");
        var ship = game.Sim.Ships.LocalPlayerSignificantShips.Single();
        CareerHookTests.Jump(game, game.CurrentMapNode.Connections.First());
        RunFramesUntil(() => game.Sim.Ships.Any(s => s.IsEnemiesWith(ship)), "the encounter");
        var raider = game.Sim.Ships.Single(s => s.IsEnemiesWith(ship));
        var mode = (CareerGameModeManager)game.Mode;
        int fame = mode.PlayerFame, reward = ((CareerSimModeManager)game.Sim.Mode).GetShipFameReward(raider, true);
        Assert.True(reward > 0);

        // The player's bullet sets the raider's magazine on fire; hits that destroy the parts its
        // crew are in kill them all and leave it junk.
        CareerHookTests.Resume(game);
        StartedPartsTests.ShootTheMagazine(game, ship, raider);
        Assert.True(raider.Fires.FireCount > 0);
        foreach (var part in raider.Crew.OnShip.Select(c => raider.Parts.GetPartAtCell(c.CurrentCell)!).Distinct().ToList())
            part.OnHit(part.Health);
        Assert.True(raider.IsJunk);
        Assert.Equal(fame + reward, mode.PlayerFame);
        Assert.Equal(0, raider.Fires.FireCount);
        App.Director.PopState(game);
    }

    [Fact]
    public void DominationGame_ShipHeldAtTheCapturePoint_CapturesIt_AndItsTeamWins()
    {
        using var boot = BootedGame.Start();
        // Two players, each bringing the shipped starter ship, as the lobby hands them on.
        using var lobby = new ModeTests.HostGameInfo();
        var setup = new DominationMPModeConfigGui(lobby);
        byte[] shipFile = File.ReadAllBytes(Paths.DataFolder / "ships" / "Starter.ship.png");
        var players = new List<MPPlayerInit>();
        for (int i = 0; i < 2; i++)
        {
            players.Add(new MPPlayerInit(new MessengerID((ulong)i + 1), MachineID.Zero, $"Player {i + 1}", i, true, i == 0, false, null));
            players[i].Ships.Add(new MPShipInit(shipFile, shipFile, "Starter", 0));
        }
        GameRoot game = setup.CreateMPGameInit(players, 1).CreateGame(SPManager.Create);
        setup.Dispose();
        App.Director.PushState(game);
        var mode = Assert.IsType<DominationGameModeManager>(game.Mode);
        var point = Assert.Single(mode.SimMode.CapturePoints);

        // The player buys its ship with its ship button; it comes out at the player's base, and is
        // flown to the capture point and held there.
        Click(game.Gui.RootWidget.GetChainedWidgets(true).OfType<ShipButton>().First().GetChainedWidgets(true).OfType<ImageButton>().Single());
        RunFramesUntil(() => game.Sim.Ships.LocalPlayerShips.Any(), "the ship");
        var ship = game.Sim.Ships.LocalPlayerShips.Single();
        ship.WorldCenter = point.Location;
        RunFramesUntil(() => point.Team == ship.Metadata.Team, "the capture");
        RunFramesUntil(() => mode.IsBattleEnded, "the battle's end");
        Assert.Contains(game.Gui.RootWidget.Children.OfType<Label>(), l => l.Text == Strings.FormatText("DominationMode/WinnerFmt", "Player 1"));
        App.Director.PopState(game);
    }
}
