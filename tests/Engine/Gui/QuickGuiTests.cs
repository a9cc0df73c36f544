using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.Components;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Platforms;
using Halfling.Windows;
using Halfling.Windows.Null;
using Xunit;

namespace Tests.Engine.Gui;

/// <summary>
/// A quick gui declared into a layout box under a GuiRoot, driven by a scripted mouse: each input
/// frame runs the declaration pass, the widgets' input, then the output pass.
/// </summary>
[Collection("Gui")]
public class QuickGuiTests
{
    private readonly ScriptedInput _input;
    private readonly GuiRoot _root;
    private readonly LayoutBox _box;

    private bool _checked;
    private bool _showLabel = true;
    private int _goClicks;

    public QuickGuiTests()
    {
        _input = new ScriptedInput();
        App.Input = _input;
        App.Window = new NullWindow(WindowMode.Windowed, IntVector2.Zero, new IntVector2(800, 600), default, false,
            VSyncMode.Off, AntialiasMode.Off, 0, 0, "");
        App.Director = new AppDirector();
        Widget.GlobalDefaultInteractionButton = App.Mouse.LeftButton;
        GuiRoot.GlobalUIScale = 1f;
        _root = new GuiRoot();
        _box = new LayoutBox(null) { Rect = new Rect(0, 0, 400, 300) };
        _box.Components.Add(new QuickWidgetManager(OnGui, _box));
        _root.AddChild(_box);
    }

    private void OnGui(QuickGui gui)
    {
        gui.ToggleButton(ToggleButton.Style.CheckBox, "Check", ref _checked, new WidgetRectModifier(new Rect(10, 10, 100, 30)));
        if (gui.Button("Go", new WidgetRectModifier(new Rect(10, 50, 100, 30))))
        {
            _goClicks++;
        }
        if (_showLabel)
        {
            gui.Label("Shown", new WidgetRectModifier(new Rect(10, 90, 100, 30)));
        }
    }

    private void Frame()
    {
        _input.Poll();
        _root.Input();
    }

    private void Click(int x, int y)
    {
        _input.MoveMouse(x, y);
        Frame();
        _input.SetMouseDown(true);
        Frame();
        _input.SetMouseDown(false);
        Frame();
    }

    [Fact]
    public void DeclaredWidgets_AreKept_AndReportClicksAndToggles()
    {
        Frame();
        var toggle = Assert.IsType<ToggleButton>(_box.Children[0]);
        Assert.IsType<Button>(_box.Children[1]);
        Assert.IsType<Label>(_box.Children[2]);

        // Clicking the check box through the mouse reaches the caller's bool in the output pass;
        // the widget declared the same way is the same widget frame after frame.
        Click(20, 20);
        Assert.True(_checked);
        Assert.Same(toggle, _box.Children[0]);

        // The caller's value is pushed into the widget on the next declaration.
        _checked = false;
        Frame();
        Assert.False(toggle.IsSelected);

        // A click is reported once.
        Click(20, 60);
        Frame();
        Assert.Equal(1, _goClicks);

        // A widget no longer declared leaves the tree.
        _showLabel = false;
        Frame();
        Assert.Equal(2, _box.Children.Count);
        Assert.Same(toggle, _box.Children[0]);
    }
}
