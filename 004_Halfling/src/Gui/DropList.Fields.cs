using Halfling.Gui.Components.Selection;

namespace Halfling.Gui
{
    public partial class DropList
    {
        private static DropList? p_default;
    }

    public partial class DropList<TChild> : IHasListBox<TChild>, ListBox<TChild>.IHasListBox
    {
        /// <summary>The list shown under the button while it is focused.</summary>
        public ListBox<TChild> ListBox { get; }

        /// <summary>Whether the button's text follows the selected items' text.</summary>
        public bool MatchTextToSelection { get; set; }

        /// <summary>Whether choosing an item closes the list.</summary>
        public bool HideListWhenSelected { get; set; }

        /// <summary>Whether opening the list scrolls it to the selected item.</summary>
        public bool AutoCenterOnSelected { get; set; }
    }
}
