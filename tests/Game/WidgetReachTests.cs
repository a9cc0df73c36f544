using System.IO;
using System.Linq;
using Garvetix;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.SelectionStates;
using Garvetix.Gui;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Localization;
using Garvetix.Modes.Creative;
using Halfling;
using Halfling.Gui;
using Halfling.Input;
using Xunit;
using static Tests.Game.BootedGame;

namespace Tests.Game;

/// <summary>
/// Widgets that had no area, or lay out of their box, clicked as a player clicks them: the build
/// toolbox's, the Settings' and the Load dialog's (scrolled to where they lie below a box's view);
/// the bottom toolboxes' ☰ menus, which open above their button; and a menu item's hotkey pressed
/// with its menu closed; the repair box, which stays open while construction is illegal.
/// </summary>
[Collection("Gui")]
public class WidgetReachTests
{
    [Fact]
    public void BuildToolbox_GrabMirrorInfoAndMenus_TakeTheirClicks()
    {
        using var boot = BootedGame.Start();
        var game = StartFromNewGameDialog("CreativeModeConfig/Name");
        Click(game.Gui.RootWidget, "CreativeMode/NewShip");
        Click(game.Gui.RootWidget, ((KeyString)GameApp.Rules.Ships.First().NameKey).Key);
        Frames(60);
        var toolbox = game.Gui.ShipGui.BuildToolbox;
        bool mirror = Settings.BuildMirrorEnabled;
        var axis = Settings.BuildMirrorAxis;
        try
        {
            // The third row of tools: Grab, and the Mirror toggle beside its axis menu.
            Click(toolbox, "BuildBox/GrabTip");
            Assert.IsType<GrabPartState>(game.Gui.GetSelectionState(false));
            Click(toolbox, "BuildBox/MirrorToggleTip");
            Assert.Equal(!mirror, Settings.BuildMirrorEnabled);
            var axisMenu = toolbox.GetChainedWidgets(true).OfType<MenuCategory>()
                .Single(m => m.MenuBox.Children.OfType<Button>().Any(i => i.TextProvider is KeyString { Key: var key } && key.StartsWith("MirrorAxis/")));
            Click(axisMenu);
            Click(axisMenu.MenuBox.Children.OfType<MenuToggleItem>().First(i => !i.IsSelected));
            Assert.NotEqual(axis, Settings.BuildMirrorAxis);

            // The info toggle shows the flight direction chooser.
            var chooser = toolbox.GetChainedWidgets(true).OfType<ShipDirectionChooser>().Single();
            Assert.False(chooser.IsActive);
            Click(toolbox.GetChainedWidgets(true).OfType<ToggleButton>().Single(t => t.GetType() == typeof(ToggleButton) && t.IsActive));
            Assert.True(chooser.IsActive);

            // The ☰ menu opens.
            var menu = toolbox.GetChainedWidgets(true).OfType<MenuCategory>()
                .Single(m => m.MenuBox.Children.OfType<Button>().Any(i => i.TextProvider is KeyString { Key: "BuildBox/SaveShip" }));
            Click(menu);
            Assert.True(menu.MenuBox.IsActive);
        }
        finally
        {
            Settings.BuildMirrorEnabled = mirror;
            Settings.BuildMirrorAxis = axis;
        }
    }

    [Fact]
    public void CrewAndPaintToolboxMenus_OpenAboveTheirButton_WhichClosesThem()
    {
        using var boot = BootedGame.Start();
        var game = StartFromNewGameDialog("CreativeModeConfig/Name");
        Click(game.Gui.RootWidget, "CreativeMode/NewShip");
        Click(game.Gui.RootWidget, ((KeyString)GameApp.Rules.Ships.First().NameKey).Key);
        Frames(60);
        foreach (var (tool, item) in new[] { ("Hud/CrewTip", "CrewBox/AddCrew"), ("Hud/PaintTip", "PaintBox/ClearAll") })
        {
            Click(game.Gui.RootWidget, tool);
            var menu = game.Gui.RootWidget.GetChainedWidgets(true).OfType<MenuCategory>()
                .Single(m => m.MenuBox.Children.OfType<Button>().Any(i => i.TextProvider is KeyString { Key: var key } && key == item));
            Click(menu);
            Assert.True(menu.MenuBox.IsActive);
            Assert.True(menu.MenuBox.ScreenRect.Bottom <= menu.ScreenRect.Top, $"{menu.MenuBox.ScreenRect} is not above {menu.ScreenRect}.");
            // The second click reaches the ☰ itself, not an item of its menu.
            Click(menu);
            Assert.False(menu.MenuBox.IsActive);
        }
    }

    [Fact]
    public void RepairBox_WhenConstructionTurnsIllegal_StaysOpen_WithItsRepairButtonDisabled()
    {
        using var boot = BootedGame.Start();
        var game = StartFromNewGameDialog("CareerModeConfig/Name");
        Frames(60);
        var ship = game.Sim.Ships.LocalPlayerSignificantShips.Single();
        ship.Parts.First().Health -= 1;
        Frames(5);
        Click(game.Gui.RootWidget, "Hud/RepairTip");
        var box = game.Gui.ShipGui.RepairToolbox;
        Assert.True(box.SelfActive);
        // A ship counting down to its self-destruct may not be built on.
        ship.SelfDestruct(Halfling.Timing.Time.FromSeconds(1000));
        Frames(5);
        Assert.True(box.SelfActive);
        Assert.False(box.GetChainedWidgets(true).OfType<ImageButton>().Single(b => b.Hotkey == Garvetix.Input.Inputs.Repair.RepairAll).IsInputActive);
    }

    [Fact]
    public void SettingsAndLoadDialogs_TheirListsAndButtons_TakeClicks_BelowTheViewAfterScrolling()
    {
        using var boot = BootedGame.Start();
        var title = Assert.IsType<TitleScreen>(App.Director.PeekState());
        Click(title.RootWidget, "TitleScreen/Settings");
        var settings = Assert.IsType<SettingsDialog>(App.Director.PeekState());

        // The Graphics tab's drop list opens its list.
        var language = settings.RootWidget.GetChainedWidgets(true).OfType<DropList>().First(d => d.IsActive);
        Click(language);
        Assert.True(language.ListBox.IsActive);
        Click(language);

        // Its lowest option lies below the page's view: the mouse wheel over the page scrolls it
        // into view, and the scroll bar's arrow scrolls back.
        var page = settings.RootWidget.GetChainedWidgets(true).OfType<ScrollBox>().Single(s => s.IsActive && s.VerticalScrollBar.IsActive);
        var lowest = page.Children.SelectMany(c => c.GetChainedWidgets(true).Prepend(c)).OfType<Button>()
            .Where(b => b.IsActive && b.IsInputActive).MaxBy(b => b.ScreenRect.Bottom);
        Assert.True(lowest.ScreenRect.Center.Y > page.ScreenRect.Bottom);
        Input.MoveMouse((int)page.ScreenRect.Center.X, (int)page.ScreenRect.Center.Y);
        RunFramesUntil(() =>
        {
            Input.Wheel(-1);
            return lowest.ScreenRect.Bottom < page.ScreenRect.Bottom;
        }, "the lowest option scrolled into view");
        Click(lowest);
        float scrolled = page.VerticalScrollBar.Value;
        Click(page.VerticalScrollBar.DecrementButton);
        Assert.True(page.VerticalScrollBar.Value < scrolled);
        Click(settings, "Misc/Cancel");

        // The Load dialog's folder buttons show each folder's games.
        var autoSaves = (string)Paths.AutoSavesFolder;
        Directory.CreateDirectory(autoSaves);
        new CreativeSPModeConfigGui().CreateGame().SaveAs(Path.Combine(autoSaves, "auto.savedgame"));
        Click(title.RootWidget, "TitleScreen/LoadGame");
        var load = Assert.IsType<LoadSaveGameDialog>(App.Director.PeekState());
        var list = load.RootWidget.GetChainedWidgets(true).OfType<ListBox<ImageListItem>>().Single();
        Click(load, "LoadSaveGame/SavedGames");
        Assert.Empty(list.Children);
        Click(load, "LoadSaveGame/AutoSaves");
        Assert.Equal("auto", Assert.Single(list.Children).UserData);
        Click(load, "LoadSaveGame/QuickSaves");
    }

    [Fact]
    public void PlayAsHotkey_WithItsMenuClosed_ChangesThePlayer()
    {
        using var boot = BootedGame.Start();
        var game = StartFromNewGameDialog("CreativeModeConfig/Name");
        var playAs = game.Gui.RootWidget.GetChainedWidgets(true).OfType<Garvetix.Modes.Creative.Gui.PlayAsMenu>().Single();
        Assert.False(playAs.IsActive);
        Input.SetDown(InputButtonID.Control, true);
        Input.SetDown(InputButtonID.Alt, true);
        Input.SetDown(InputButtonID.NumPad2, true);
        Frames(1);
        Input.SetDown(InputButtonID.NumPad2, false);
        Input.SetDown(InputButtonID.Alt, false);
        Input.SetDown(InputButtonID.Control, false);
        RunFramesUntil(() => game.LocalPlayerIndex == 1, "player 2");
        // The inputs keep the keys' state: they see them let go before the game ends.
        Frames(5);
    }
}
