/*
 * Full-screen editor screen that draws a procedurally generated background behind a floating
 * window where a style and seed are picked and the style's fields are edited. The constructor
 * builds a scene with one camera, shows it through a viewport that fills the root widget, docks
 * the editor window on top, and restores the last chosen style from preferences. While the screen
 * is pushed, GenerateLoop keeps rebuilding a BackgroundRenderer on a worker thread from the
 * current style and seed and swaps it into the scene, so edits show up on the next pass. Popping
 * the screen saves the style and stops the loop.
 */
using Garvetix.Data;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.Components;
using Halfling.Scene2D;
using Halfling.Geometry;
using Halfling.Gui.Components.Rects;
using Halfling.Graphics;
using System;
using System.Threading.Tasks;
using static Halfling.Gui.Quick.QuickWidgetModifiers;

namespace Garvetix.Backgrounds;

internal class BackgroundEditor : GuiRoot<LayoutBox>, IBackgroundScene
{
    /// <summary>
    /// The background is shown undimmed and never as a miniview; the scene root also serves as the
    /// camera node.
    /// </summary>
    float IBackgroundScene.BackgroundDimOpacity => 0f;
    SceneNode IBackgroundScene.CameraNode => _scene;
    bool IBackgroundScene.IsRenderingMiniview => false;

    private readonly EditorFactory _ef;
    private readonly QuickWindowBox _editorWindow;
    private BackgroundStyleRules _style;
    private uint _seed;
    private readonly SceneRoot _scene;
    private BackgroundRenderer _bgRenderer;
    private Vector2 _scroll;
    private bool _stopLoop;

    public BackgroundEditor() : base(null)
    {
        // The root fills the screen with its nine-slice off and blocks no input, so it draws
        // nothing itself and lets clicks through outside the window.
        this.RootWidget = new LayoutBox
        {
            AnchorRect = AnchorPresets.Fill,
            NineSlice =
            {
                SelfActive = false,
                Flags = 0,
                Borders = new Borders(0f)
            },
            InputBlockMode = InputBlockMode.None
        };

        _scene = new SceneRoot("unnamed root");
        SceneCamera camera = new SceneCamera();
        _scene.Components.Add(camera);
        // The viewport has no clear color and uses a pixel orthographic lens whose factor is the
        // game camera's divided by the global UI scale, which offsets the UI scaling.
        RootWidget.AddChild(new SceneViewportWidget(new SceneViewport(camera: camera)
        {
            ClearColor = null,
            ForcePixelOrthographicLens = true,
            PixelOrthographicFactor = GameApp.Rules.Simulation.Camera.PixelOrthographicFactor / GlobalUIScale,
        })
        {
            NineSlice = { Flags = 0 },
            AnchorRect = AnchorPresets.Fill,
        });

        // OnQuickGui redraws the window's contents; DockMode.None lets it float at 500 wide
        // instead of being laid out by the root.
        _editorWindow = new(this.OnQuickGui)
        {
            NineSlice = { Flags = NineSliceFlags.InputResponsive | NineSliceFlags.Roundness },
            DockMode = DockMode.None,
            Width = 500,
            TitleText = "Background Editor",
        };
        this.RootWidget.DockedChildren.Add(_editorWindow);

        _ef = new();
        if (App.Preferences.TryGet("BackgroundEditorDefaultStyle", out ID<BackgroundStyleRules> defaultStyleID))
        {
            _style = GameApp.Rules.Game.Backgrounds.GetStyleByID(defaultStyleID);
        }

        // Either it's invalid, or this is the first time we've opened this editor
        if (_style is null)
        {
            // Falls back to the first configured style, which relies on the style list holding at
            // least one entry.
            _style = GameApp.Rules.Game.Backgrounds.Styles[0];
        }
    }

    protected override void PushedDelayed()
    {
        base.PushedDelayed();

        // Cleared before starting, so a screen that is popped and pushed again runs a fresh loop.
        _stopLoop = false;

        // Not awaited: GenerateLoop is async void and returns at its first await, and the loop
        // continues in later continuations.
        this.GenerateLoop();
    }

    protected override void Popped()
    {
        base.Popped();
        // The style saved here is the one the constructor restores the next time the editor opens.
        App.Preferences.Set("BackgroundEditorDefaultStyle", _style.ID);
    }

    protected override void PoppedDelayed()
    {
        base.PoppedDelayed();
        // The loop checks this flag only between renders, so one more renderer can still be built
        // and added after the pop.
        _stopLoop = true;
    }

    /// <summary>
    /// On each pass a complete renderer is built on a worker thread with recentering off. When the
    /// pass resumes, the previous renderer is removed and disposed before the new one is added, so
    /// the scene holds at most one. Passes follow one another with no delay.
    /// </summary>
    private async void GenerateLoop()
    {
        while (!_stopLoop)
        {
            // The lambda reads _style and _seed when the worker runs it, so edits made after that
            // point wait for the next pass.
            BackgroundRenderer temp = await Task.Run(() => new BackgroundRenderer(this, _style, _seed){ EnableBackgroundRecentering = false });
            if (_bgRenderer is not null)
            {
                _scene.Components.Remove(_bgRenderer);
                _bgRenderer.Dispose();
                _bgRenderer = null;
            }
            _bgRenderer = temp;
            _scene.Components.Add(_bgRenderer);
        }
    }

    private void OnQuickGui(QuickGui gui)
    {
        using (gui.MenuBar())
        {
            using (gui.MenuCategory("Background"))
            {
                foreach (var style in GameApp.Rules.Game.Backgrounds.Styles)
                {
                    // Reference comparison: clicking the active style does nothing, and clicking
                    // another only swaps _style, which the loop uses on its next pass.
                    bool currentStyle = style == _style;
                    bool clicked = gui.MenuToggleItem(ToggleButton.Style.RadioButton, style.ID.ToString(), currentStyle);
                    if (clicked && !currentStyle)
                    {
                        _style = style;
                    }
                }
            }
        }

        // Seed row: four controls split the fixed 28-high row into 20, 40, 20 and 20 percent of
        // its width.
        using (gui.LayoutRegion(null, Dock(DockMode.Top), Height(28), DisableAutoHeight))
        {
            gui.Label("Seed", PercentileRect(0f, 0f, 20f, 100f));
            gui.UInt32EditField(ref _seed, PercentileRect(20f, 0f, 40f, 100f));

            if (gui.Button("Seed++", PercentileRect(60f, 0f, 20f, 100f)))
            {
                _seed++;
            }

            if (gui.Button("Random", PercentileRect(80f, 0f, 20f, 100f)))
            {
                _seed = App.Rand.UInt32();
            }
        }

        gui.EmptySpace(24);

        // The scroll region fills the remaining space and _scroll keeps the offset between frames;
        // the factory draws the current style's editable fields inside it.
        using (gui.ScrollRegion(LayoutAlgorithms.StretchTopToBottom, ref _scroll, PercentileRect(0, 0, 100, 100), DisableAutoWidth, DisableAutoHeight))
        {
            _ef.OnEditorGui(gui, null, _style, "ROOT", EditorFlags.NONE);
        }
    }

    public override void Input()
    {
        base.Input();
        // Left Shift + B toggles the editor window so the background can be seen unobstructed.
        if (App.Keyboard.HotkeyPressed(Halfling.Input.ViKey.LeftShift, Halfling.Input.ViKey.B))
        {
            _editorWindow.SelfActive = !_editorWindow.SelfActive;
        }
    }

    protected override void Update(Action updateParent)
    {
        base.Update(updateParent);
        // The scene sits outside the GUI tree, so it gets its own update each frame after the base
        // update.
        _scene.Update();
    }
}
