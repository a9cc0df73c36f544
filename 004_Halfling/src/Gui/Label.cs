using Halfling.Events;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A text on an optional nine-slice background. Its desired size is the background's borders plus
/// the text.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class Label : Widget {

    private static Label? p_default;

    /// <summary>
    /// The template new Label() copies from: 16 point white text, left aligned and vertically
    /// centered, wrapping, with no background.
    /// </summary>
    public static new Label Default {
        get {
            if (p_default is null) {
                p_default = new Label(null);
                p_default.CopySettingsFrom(Widget.Default);
                p_default.NineSlice.SelfActive = false;
                p_default.TextRenderer.Font = Font.Default;
                p_default.TextRenderer.Color = Color.White;
                p_default.TextRenderer.BackgroundColor = Color.Zero;
                p_default.TextRenderer.FontSize = 16;
                p_default.TextRenderer.FontStyle = FontStyle.Regular;
                p_default.TextRenderer.HAlignment = HAlignment.Left;
                p_default.TextRenderer.VAlignment = VAlignment.Center;
                p_default.TextRenderer.OversizeMode = OversizeMode.Wrap;
            }
            return p_default;
        }
        set => p_default = value;
    }

    /// <summary>
    /// Occurs when Text changes.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<string>>? TextChanged {
        add => TextRenderer.TextChanged += value;
        remove => TextRenderer.TextChanged -= value;
    }

    /// <summary>
    /// Gets the background.
    /// </summary>
    public WidgetNineSlice NineSlice { get; }

    /// <summary>
    /// Gets the component that shows the text inside the background's borders.
    /// </summary>
    public WidgetTextRenderer TextRenderer { get; }

    [Serialize(Optional = true)]
    public string Text {
        get => TextRenderer.Text;
        set => TextRenderer.Text = value;
    }

    [Serialize(Optional = true)]
    public ITextProvider? TextProvider {
        get => TextRenderer.TextProvider;
        set => TextRenderer.TextProvider = value!;
    }

    public Label(Label? copySettingsFrom) : base(null) {
        NineSlice = new WidgetNineSlice(this);
        Components.Add(NineSlice);

        TextRenderer = new WidgetTextRenderer(NineSlice);
        Components.Add(TextRenderer);

        AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Add, NineSlice, TextRenderer);

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    public Label() : this(Default) {
    }

    public void CopySettingsFrom(Label other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Widget>(base.CopySettingsFrom, other, () => {
            NineSlice.CopySettingsFrom(other.NineSlice);
            TextRenderer.CopySettingsFrom(other.TextRenderer);
        });
    }
}
