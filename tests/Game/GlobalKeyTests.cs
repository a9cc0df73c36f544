using System.IO;
using System.Linq;
using Garvetix;
using Garvetix.Gui;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Localization;
using Garvetix.Recording;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Windows;
using Xunit;
using static Tests.Game.BootedGame;

namespace Tests.Game;

/// <summary>
/// The keys the game reads wherever the player is, pressed through the booted game's scripted
/// keyboard; the GIF recorder switched on in the Settings dialog's Recorder tab.
/// </summary>
[Collection("Gui")]
public class GlobalKeyTests
{
    [Fact]
    public void GlobalKeys_ToggleTheWindow_SaveAScreenshot_AndOpenFeedbackOnce_ButNotWhileAKeyIsCaptured()
    {
        using var boot = BootedGame.Start();
        var title = Assert.IsType<TitleScreen>(App.Director.PeekState());

        // Alt+Enter: full screen (borderless, as preferred by default), then the resizable window.
        var windowed = App.Window.WindowMode;
        Press(InputButtonID.Alt, InputButtonID.Enter);
        Assert.Equal(WindowMode.BorderlessFullScreen, App.Window.WindowMode);
        Press(InputButtonID.Alt, InputButtonID.Enter);
        Assert.Equal(WindowMode.Resizable, App.Window.WindowMode);
        Assert.Equal(WindowMode.Resizable, windowed);

        // Ctrl+Alt+C: the drawn screen in the save dialog, whose Quick Save writes a PNG.
        Press(InputButtonID.Control, InputButtonID.Alt, InputButtonID.C);
        var save = Assert.IsType<SaveMediaDialog>(App.Director.PeekState());
        Click(save, "SaveMedia/QuickSave");
        Assert.EndsWith(".png", Assert.Single(Directory.GetFiles((string)Paths.ScreenshotsFolder)));
        Click(Assert.IsType<TwoButtonDialog>(App.Director.PeekState()).Option1Button);
        Click(save, "Misc/Cancel");
        Assert.Same(title, App.Director.PeekState());

        // F11: Feedback, once however often it is pressed.
        Press(InputButtonID.F11);
        Press(InputButtonID.F11);
        Assert.Single(App.Director.States.OfType<FeedbackDialog>());
        App.Director.PopState(App.Director.PeekState());

        // While the key capture dialog takes a key (for the first general binding), F11 is that
        // key, not Feedback.
        Click(title, "TitleScreen/Settings");
        var settings = Assert.IsType<SettingsDialog>(App.Director.PeekState());
        Click(settings, "Settings/Controls/TabName");
        Click(settings, "Inputs/General/Name");
        var binding = settings.RootWidget.GetChainedWidgets(true).OfType<SimpleBox>()
            .First(row => row.Children.OfType<Label>().Any(l => l.TextProvider is KeyString { Key: "Inputs/General/UIClick" }))
            .Children.OfType<Button>().First();
        Click(binding);
        var capture = Assert.IsType<CustomizeInputDialog>(App.Director.PeekState());
        Press(InputButtonID.F11);
        Assert.Same(capture, App.Director.PeekState());
        Assert.DoesNotContain(App.Director.States, s => s is FeedbackDialog);
        Click(capture, "Misc/Cancel");
        App.Director.PopState(settings);
    }

    [Fact]
    public void GifKey_WithTheRecorderOn_OpensTheRecordingInTheSaveDialog_WhoseQuickSaveWritesAGif()
    {
        using var boot = BootedGame.Start();
        var title = Assert.IsType<TitleScreen>(App.Director.PeekState());
        try
        {
            // With the recorder off nothing is kept, and the key opens nothing.
            Frames(5);
            Press(InputButtonID.Control, InputButtonID.Alt, InputButtonID.G);
            Assert.Same(title, App.Director.PeekState());

            Click(title, "TitleScreen/Settings");
            var settings = Assert.IsType<SettingsDialog>(App.Director.PeekState());
            Click(settings, "Settings/GifRecorder/TabName");
            Click(settings, "Settings/GifRecorder/Enable");
            Click(settings, "Misc/Okay");
            Assert.True(Settings.EnableGifRecorder);

            // The frames drawn since are kept; the key hands them to the save dialog.
            RunFramesUntil(() => GifRecorder.GetRecordedFrames(false).Length >= 3, "three recorded frames");
            Press(InputButtonID.Control, InputButtonID.Alt, InputButtonID.G);
            Click(Assert.IsType<SaveMediaDialog>(App.Director.PeekState()), "SaveMedia/QuickSave");
            RunFramesUntil(() => App.Director.PeekState() is TwoButtonDialog, "the saved message");
            Assert.EndsWith(".gif", Assert.Single(Directory.GetFiles((string)Paths.GifsFolder)));
        }
        finally
        {
            Settings.EnableGifRecorder = false;
        }
    }

    /// <summary>Holds the keys down for a frame, then lets them go for a frame.</summary>
    private static void Press(params InputButtonID[] keys)
    {
        foreach (var key in keys)
            Input.SetDown(key, true);
        Frames(1);
        foreach (var key in keys)
            Input.SetDown(key, false);
        Frames(1);
    }
}
