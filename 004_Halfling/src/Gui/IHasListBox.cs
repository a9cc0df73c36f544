namespace Halfling.Gui;

/// <summary>
/// Something that holds a list box of the given item type.
/// </summary>
public interface IHasListBox<TChild>
    where TChild : Widget {

    ListBox<TChild> GetListBox();
}
