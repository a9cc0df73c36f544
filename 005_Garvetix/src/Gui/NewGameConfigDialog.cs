/*
 * Shows the setup screen for one chosen single-player mode: a header with the mode's icon, name
 * and description, then a mode-specific config GUI created by reflection, then Start and Cancel
 * buttons. Start is enabled only while the config GUI reports CanStartNewGame. Start closes the
 * dialog and raises StartingNewGame. It may then show a fake loading background, shows a progress
 * dialog, builds the game on a worker thread, and pushes the game state. Cancel swaps this dialog
 * back for the NewGameDialog it was given.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Layout;
using Halfling.Logging;

namespace Garvetix.Gui;

class NewGameConfigDialog : DialogBase
{
    /// <summary>
    /// Pushed back onto the director when Cancel is clicked.
    /// </summary>
    private readonly NewGameDialog _newGameDialog;
    private readonly SPModeConfigGui _configGui;

    /// <summary>
    /// When set, Start shows a FakeLoadingBackground under the progress dialog while the game is
    /// built.
    /// </summary>
    private readonly bool _showFakeBackground;
    
    // +++ Events

    public event EventHandler<EventArgs>? StartingNewGame;

    // --------------------

    public NewGameConfigDialog(NewGameDialog newGameDialog, SPModes.ModeInfo modeInfo, bool showFakeBackground)
    {
        #region Constructor parameter validation

        if (newGameDialog == null) throw new ArgumentNullException(nameof(newGameDialog));

        #endregion

        _newGameDialog = newGameDialog;
        _showFakeBackground = showFakeBackground;
        
        #region Initialization

        var toolTip = new ToolTipLabel();
        AddDropTarget(toolTip);
        ToolTipDisplay = toolTip;
        
        // Centered and 550 pixels wide, from -275 to 275 around the anchor; its height follows its
        // content.
        var layout = new LayoutBox(WidgetRules.Instance.MaskedLayoutBox)
        {
            AnchorRect = AnchorPresets.Center,
            Left = -275,
            Right = 275,
            AutoSize =
            {
                AutoHeightMode = AutoSizeMode.Automatic,
                Anchor = new(0.5f),
            },
        };
        layout.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
        AddChild(layout);
        
        var modBox = new SimpleBox()
        {
            DockMode = DockMode.Top,
            AutoSize =
            {
                AutoHeightMode = AutoSizeMode.Automatic,
                MinHeight = 99f,
            },
            NineSlice =
            {
                Flags = NineSliceFlags.SetLeft | NineSliceFlags.SetRight,
            }
        };
        layout.DockedChildren.Add(modBox);

        var image = new Image(modeInfo.Metadata.GetLargeIcon(modeInfo.ConfigGuiType))
        {
            Rect = new(0f, 0f, 98f, 98f),
        };
        modBox.AddChild(image);

        var modName = new Label
        {
            AnchorRect = AnchorPresets.TopStretch,
            Left = 98f,
            TextProvider = modeInfo.Metadata.NameKey,
        };
        modName.TextRenderer.Color = WidgetRules.Instance.GoodTextColor;
        modName.TextRenderer.FontSize = 32;
        modName.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
        modName.TextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Top;
        modName.TextRenderer.Padding = new(0f, 5f, 10f, 10f);
        modBox.AddChild(modName);

        var modDesc = new Label
        {
            AnchorRect = AnchorPresets.TopStretch,
            Left = 98f,
            Top = 45f,
            TextProvider = modeInfo.Metadata.DescriptionKey,
        };
        modDesc.TextRenderer.Padding = new(2f, 0f, 10f, 10f);
        modDesc.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
        modDesc.TextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Top;
        modDesc.AutoSize.AutoHeightMode = AutoSizeMode.Automatic;
        modBox.AddChild(modDesc);
        
        var btnsBox = new SimpleBox()
        {
            DockMode = DockMode.Bottom,
            Height = 70,
            NineSlice =
            {
                Flags = NineSliceFlags.SetBottom | NineSliceFlags.SetLeft | NineSliceFlags.SetRight,
            },
            Children =
            {
                BorderPadding = new(10f),
            },
        };
        // Inserted at index 0 of DockedChildren, ahead of modBox, which was added first.
        layout.DockedChildren.Insert(0, btnsBox);

        // Each button takes half the width and is inset by 5 pixels on its inner side, which
        // leaves a 10-pixel gap between them.
        var startBtn = new Button(WidgetRules.Instance.OkayButton)
        {
            PercentileRect = new(0f, 0f, 50f, 100f),
            Right = -5f,
            TextProvider = Strings.KeyString("NewGame/StartNewGame"),
            Hotkey = Inputs.General.Confirm,
        };
        startBtn.Clicked += OnStartClicked;
        btnsBox.AddChild(startBtn);
        
        var cancelBtn = new Button()
        {
            PercentileRect = new(50f, 0f, 50f, 100f),
            Left = 5f,
            TextProvider = Strings.KeyString("Misc/Cancel"),
            Hotkey = Inputs.General.Cancel,
        };
        cancelBtn.Clicked += OnCancelClicked;
        btnsBox.AddChild(cancelBtn);
        
        // Activator.CreateInstance needs ConfigGuiType to have a public parameterless constructor.
        // The cast throws if the type is not an SPModeConfigGui.
        _configGui = (SPModeConfigGui)Activator.CreateInstance(modeInfo.ConfigGuiType)!;
        layout.AddChild(_configGui);
        
        // Sets the starting state; the handler below keeps it updated each time the config GUI
        // raises its refresh event.
        startBtn.SelfInputActive = _configGui.CanStartNewGame;
        _configGui.CanStartNewGameRefreshed += (_, _) =>
        {
            startBtn.SelfInputActive = _configGui.CanStartNewGame;
        };
        
        #endregion

        WidgetRules.AddDialogTweens(this);
        WidgetRules.AddBlur(layout);
    }

    #region UI event handling

    private async void OnStartClicked(object sender, EventArgs e)
    {
        var director = GameApp.Director;

        // The dialog removes itself before raising StartingNewGame and before any loading state is
        // pushed.
        director.PopState(this);
        
        StartingNewGame?.Invoke(this, EventArgs.Empty);

        FakeLoadingBackground? bg = null;
        if (_showFakeBackground)
        {
            bg = new FakeLoadingBackground();
            director.PushState(bg);
            // Awaits two draws of the background before the progress dialog is pushed.
            await bg.UntilDraw(2);
        }

        var zbd = new ZeroButtonDialog(Strings.GetText("NewGame/Starting"));
        director.PushState(zbd);

        GameRoot? game = null;
        try
        {
            // CreateGame runs on a thread-pool task, so the UI can keep drawing the progress
            // dialog. On failure the exception is logged and shown, game stays null, and cleanup
            // still runs.
            game = await Task.Run(() => _configGui.CreateGame());
        }
        catch (Exception ex)
        {
            Logger.Log(ex.ToString());
            await OneButtonDialog.Show(Strings.FormatText("Misc/LoadGameError", ex.GetBaseException().Message.EscapeForXml()));
        }
        // Records the thread this method resumed on after the await as the game's main thread.
        game?.SetMainThread(Thread.CurrentThread);
            
        // Loading states are popped in reverse order of pushing: the progress dialog first, then
        // the background.
        director.PopState(zbd);
        if (bg != null)
        {
            director.PopState(bg);
        }
            
        if (game != null)
        {
            director.PushState(game);
            // Clears the frame's elapsed time after the push, so the game's first frame does not
            // count the time spent building it.
            GameApp.Clock.ResetThisFrameElapsedTime();
        }
    }

    private void OnCancelClicked(object sender, EventArgs e)
    {
        var director = GameApp.Director;

        // Pops this dialog and pushes the NewGameDialog back; no game is created.
        director.PopState(this);
        director.PushState(_newGameDialog);
    }

    #endregion UI event handling
    }
