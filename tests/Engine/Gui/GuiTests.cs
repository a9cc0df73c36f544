using System.Threading.Tasks;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Platforms;
using Halfling.Windows;
using Halfling.Windows.Null;
using Xunit;

namespace Tests.Engine.Gui;

/// <summary>
/// Builds widget trees under a GuiRoot on an 800x600 null window and drives them through a scripted
/// mouse and keyboard, one input frame at a time, as the main loop does.
/// </summary>
[Collection("Gui")]
public class GuiTests
{
    private readonly ScriptedInput _input;
    private readonly GuiRoot _root;

    public GuiTests()
    {
        _input = new ScriptedInput();
        App.Input = _input;
        App.Window = new NullWindow(WindowMode.Windowed, IntVector2.Zero, new IntVector2(800, 600), default, false,
            VSyncMode.Off, AntialiasMode.Off, 0, 0, "");
        App.Director = new AppDirector();
        Widget.GlobalDefaultInteractionButton = App.Mouse.LeftButton;
        GuiRoot.GlobalUIScale = 1f;
        _root = new GuiRoot();
    }

    /// <summary>One input frame: the devices are polled, then the root handles input.</summary>
    private void Frame(GuiRoot root = null)
    {
        _input.Poll();
        (root ?? _root).Input();
    }

    private void Click(int x, int y, GuiRoot root = null)
    {
        _input.MoveMouse(x, y);
        Frame(root);
        _input.SetMouseDown(true);
        Frame(root);
        _input.SetMouseDown(false);
        Frame(root);
    }

    private static LayoutBox Box(float x, float y, float width, float height) =>
        new LayoutBox(null) { Rect = new Rect(x, y, width, height) };

    [Fact]
    public void Tree_IsDockedAnchoredAndAutoSized()
    {
        // A 400x300 panel: a bar docked along the top, one down the left, and two children in
        // what they leave, one filling it and one centered in it.
        var panel = Box(0, 0, 400, 300);
        _root.AddChild(panel);
        var top = Box(0, 0, 0, 40);
        top.DockMode = DockMode.Top;
        var left = Box(0, 0, 50, 0);
        left.DockMode = DockMode.Left;
        panel.DockedChildren.Add(top);
        panel.DockedChildren.Add(left);
        var fill = new Widget(null) { AnchorRect = AnchorPresets.Fill };
        var centered = new Widget(null) { AnchorRect = AnchorPresets.Center, Rect = new Rect(-10, -10, 20, 20) };
        panel.AddChild(fill);
        panel.AddChild(centered);

        // A column that sizes its height to its children, growing evenly up and down.
        var column = Box(450, 100, 200, 10);
        column.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
        column.Children.WidgetPadding = new Vector2(0, 5);
        column.Children.BorderPadding = new Borders(10);
        column.AutoSize.AutoHeightMode = AutoSizeMode.Enable;
        column.AutoSize.Anchor = new Vector2(0.5f, 0.5f);
        var first = Box(0, 0, 0, 30);
        var second = Box(0, 0, 0, 20);
        column.AddChild(first);
        column.AddChild(second);
        _root.AddChild(column);

        Frame();

        Assert.Equal(new Rect(0, 0, 400, 40), top.ScreenRect);
        Assert.Equal(new Rect(0, 40, 50, 260), left.ScreenRect);
        Assert.Equal(new Rect(50, 40, 350, 260), fill.ScreenRect);
        Assert.Equal(new Rect(215, 160, 20, 20), centered.ScreenRect);

        // 10 + 30 + 5 + 20 + 10 = 75 high, around the old middle (105).
        Assert.Equal(new Rect(450, 67.5f, 200, 75), column.ScreenRect);
        Assert.Equal(new Rect(460, 77.5f, 180, 30), first.ScreenRect);
        Assert.Equal(new Rect(460, 112.5f, 180, 20), second.ScreenRect);

        // Undocking the top bar gives its room back to the rest.
        top.SelfActive = false;
        Frame();
        Assert.Equal(new Rect(0, 0, 50, 300), left.ScreenRect);
        Assert.Equal(new Rect(50, 0, 350, 300), fill.ScreenRect);
    }

    [Fact]
    public void FillDockedChild_TakesTheRoomTheEdgeDockedOnesLeave()
    {
        // A 400x300 panel: a bar 40 high along the bottom, one 100 wide along the right, and a
        // child docked to fill, whose own 10x10 does not count.
        var panel = Box(0, 0, 400, 300);
        _root.AddChild(panel);
        var bottom = Box(0, 0, 0, 40);
        bottom.DockMode = DockMode.Bottom;
        var right = Box(0, 0, 100, 0);
        right.DockMode = DockMode.Right;
        var fill = Box(0, 0, 10, 10);
        fill.DockMode = DockMode.Fill;
        panel.DockedChildren.Add(bottom);
        panel.DockedChildren.Add(right);
        panel.DockedChildren.Add(fill);

        Frame();

        Assert.Equal(new Rect(0, 0, 300, 260), fill.ScreenRect);
        Assert.Equal(new Rect(300, 0, 100, 260), right.ScreenRect);
    }

    [Fact]
    public void Buttons_ClickAndToggle_OnlyWhenPressedAndReleasedOverThem()
    {
        var button = new Button(null) { Rect = new Rect(100, 100, 120, 40) };
        var toggle = new ToggleButton((ToggleButton)null) { Rect = new Rect(300, 100, 120, 40) };
        var cover = new Widget(null) { Rect = new Rect(500, 100, 100, 100), InputBlockMode = InputBlockMode.Always };
        var hidden = new Button(null) { Rect = new Rect(500, 100, 100, 100) };
        _root.AddChild(button);
        _root.AddChild(toggle);
        _root.AddChild(hidden);
        _root.AddChild(cover);
        int clicks = 0, hiddenClicks = 0;
        button.Clicked += (_, _) => clicks++;
        hidden.Clicked += (_, _) => hiddenClicks++;

        Click(110, 110);
        Assert.Equal(1, clicks);

        // Pressed over the button but released away from it: no click.
        _input.MoveMouse(110, 110);
        _input.SetMouseDown(true);
        Frame();
        _input.MoveMouse(10, 10);
        Frame();
        _input.SetMouseDown(false);
        Frame();
        Assert.Equal(1, clicks);

        // A disabled button and a button behind a widget that blocks input get no click.
        button.SelfInputActive = false;
        Click(110, 110);
        Click(550, 150);
        Assert.Equal(1, clicks);
        Assert.Equal(0, hiddenClicks);

        Click(310, 110);
        Assert.True(toggle.IsSelected);
        Click(310, 110);
        Assert.False(toggle.IsSelected);
        toggle.SelectionController.EnableDeselect = false;
        Click(310, 110);
        Click(310, 110);
        Assert.True(toggle.IsSelected);
    }

    [Fact]
    public void TextEditField_TakesTypedTextOnlyWhileFocused()
    {
        var field = new TextEditField(null) { Rect = new Rect(100, 100, 200, 30) };
        field.MaxTextLength = 5;
        _root.AddChild(field);
        string changedTo = null;
        field.TextChanged += (_, e) => changedTo = e.NewValue;

        // Not focused yet: typing goes nowhere.
        _input.Type("x");
        Frame();
        Assert.Equal("", field.Text);

        Click(110, 110);
        Assert.True(field.FocusController.IsFocused);
        _input.Type("ab\bc\n");
        Frame();
        Assert.Equal("ac", field.Text);
        Assert.Equal("ac", changedTo);

        // Typing replaces the selection and stops at MaxTextLength.
        field.TextSelection.SelectAll();
        _input.Type("123456");
        Frame();
        Assert.Equal("12345", field.Text);

        // A click elsewhere gives up the focus.
        Click(500, 500);
        Assert.False(field.FocusController.IsFocused);
        _input.Type("z");
        Frame();
        Assert.Equal("12345", field.Text);
    }

    [Fact]
    public async Task TwoButtonDialog_AnswersWithTheButtonPressed()
    {
        // A template laid out like the default: the buttons side by side along the bottom, the
        // second with the escape key as its hotkey.
        var template = new TwoButtonDialog((TwoButtonDialog)null, "");
        template.OuterBox.AnchorRect = AnchorPresets.Fill;
        template.ButtonBox.Height = 50;
        template.ButtonBox.DockMode = DockMode.Bottom;
        template.Option1Button.PercentileRect = new Rect(0, 0, 50, 100);
        template.Option2Button.PercentileRect = new Rect(50, 0, 50, 100);
        template.Option2Button.Hotkey = App.Keyboard.CreateHotkey(Key.ViEscape);

        var asked = TwoButtonDialog.Show(template, "Quit?", "Yes", "No");
        var dialog = (TwoButtonDialog)App.Director.PeekState();
        Assert.Equal("Quit?", dialog.MessageLabel.Text);
        Assert.Equal("Yes", dialog.Option1Button.Text);

        // The buttons split the bottom 50 units of the 800x600 screen.
        Click(200, 575, dialog);
        Assert.Equal(TwoButtonDialog.DialogResponse.Option1, dialog.Response);
        Assert.Equal(TwoButtonDialog.DialogResponse.Option1, await asked);
        Assert.False(App.Director.ContainsState(dialog));

        asked = TwoButtonDialog.Show(template, "Quit?");
        dialog = (TwoButtonDialog)App.Director.PeekState();
        Frame(dialog);
        _input.SetDown((InputButtonID)(int)Key.ViEscape, true);
        Frame(dialog);
        Assert.Equal(TwoButtonDialog.DialogResponse.Option2, await asked);
    }

    [Fact]
    public void ProgressBarFill_RepeatsItsTextureAcrossTheBar_InsteadOfStretchingIt()
    {
        var bar = new ProgressBar(null) { Rect = new Rect(0, 0, 100, 20), FullValue = 1f, Value = 0.5f };
        bar.Fill.HorizontalFillMode = HorizontalFillMode.LeftToRight;
        bar.ProgressSpriteUVs.UMode = SpriteUVMode.Repeat;
        bar.ProgressSpriteUVs.RepeatWidth = 10f;
        bar.ProgressSpriteUVs.Enabled = true;
        _root.AddChild(bar);
        Frame();

        // Half of a 100-wide bar with a repeat every 10 shows five repeats from the start.
        Assert.Equal(new Rect(0, 0, 50, 20), bar.Fill.RectProvider.ScreenRect);
        Assert.Equal(0f, bar.Fill.CenterSprite.UVRect.X, 3);
        Assert.Equal(5f, bar.Fill.CenterSprite.UVRect.Width, 3);
        Assert.Equal(1f, bar.Fill.CenterSprite.UVRect.Height, 3);

        bar.Value = 1f;
        Frame();
        Assert.Equal(10f, bar.Fill.CenterSprite.UVRect.Width, 3);

        // Off, the UVs are left as they are.
        bar.ProgressSpriteUVs.Enabled = false;
        bar.Value = 0.2f;
        Frame();
        Assert.Equal(10f, bar.Fill.CenterSprite.UVRect.Width, 3);

        // The fill mode belongs to the fill's rect: a nine-slice over any other rect has none.
        Assert.Throws<System.InvalidOperationException>(() => bar.NineSlice.HorizontalFillMode = HorizontalFillMode.LeftToRight);
    }
}
