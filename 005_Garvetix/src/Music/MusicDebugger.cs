/*
 * Shows a debug window for a MusicStream: each quick-GUI callback stacks the stream's parameter
 * controls, a separator, then the stream's own controls. A Reload button in the title bar rereads
 * the music rules, replaces the global rules and reloads the stream from the new root track. If
 * that fails, an error dialog appears and the stream is left untouched.
 */
using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.Components;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.ObjectText;

namespace Garvetix.Music;

internal class MusicDebugger : QuickWindowBox
{
    private readonly MusicStream _stream;

    public MusicDebugger(MusicStream stream)
        : base(null)
    {
        if (stream == null)
        {
            throw new ArgumentNullException("stream");
        }
        _stream = stream;
        TitleText = "Music Debugger";
        Location = new Vector2(100f, 100f);
        Size = new Vector2(550f, 500f);
        Children.BorderPadding = new Borders(5f, 0f, 5f, 0f);
        Button button = new Button();
        button.DockMode = 0;
        button.AutoSize.AutoWidthMode = (AutoSizeMode)1;
        button.Text = " Reload ";
        button.StateNormalNineSlice.Flags = (NineSliceFlags)16;
        button.StateHighlightedNineSlice.Flags = (NineSliceFlags)16;
        button.StatePressedNineSlice.Flags = (NineSliceFlags)16;
        button.StateDisabledNineSlice.Flags = (NineSliceFlags)16;
        button.Clicked += OnReloadClicked;
        TitleBox.DockedChildren.Add(button);
        QuickWidgetManager.Callback += OnQuickGui;
    }

    private void OnQuickGui(QuickGui gui)
    {
        gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
        _stream.Parameters.DoDebuggerGui(gui);
        gui.MenuSeparator(Array.Empty<IQuickWidgetModifier<MenuSeparator>>());
        _stream.DoDebuggerGui(gui);
    }

    private void OnReloadClicked(object sender, EventArgs e)
    {
        try
        {
            // The path comes from the current rules, so the reloaded rules must carry a usable
            // DeserializePath for the next reload.
            IOTNode node = new OTFile().FindAtPath(GameApp.Rules.Music.DeserializePath, true);
            MusicRules music = App.ObjectTextSerializer.Read<MusicRules>(node);
            GameApp.Rules.Music = music;
        }
        catch (Exception ex)
        {
            // The innermost exception's message is XML-escaped for the dialog, and returning keeps
            // the old rules and skips the stream reload.
            OneButtonDialog.Show(StringTools.EscapeForXml(ex.GetBaseException().Message), null);
            return;
        }
        // This runs only after the new rules are stored, so the stream rebuilds from the freshly
        // read root track.
        _stream.Reload(GameApp.Rules.Music.RootTrack);
    }
}
