namespace Halfling.Gui.Components.Text;

/// <summary>
/// A text provider whose text can be set.
/// </summary>
public interface IModifiableTextProvider : ITextProvider {

    new string Text { get; set; }
}
