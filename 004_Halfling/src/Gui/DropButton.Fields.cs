using Halfling.Gui.Components.Audio;
using Halfling.Gui.Components.Droppers;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;

namespace Halfling.Gui
{
    public partial class DropButton
    {
        private static DropButton? p_default;

        /// <summary>The target shows while this focus is held; clicking the button toggles it.</summary>
        public WidgetMouseFocusController FocusController { get; }

        /// <summary>Plays the open and close sounds.</summary>
        public WidgetFocusStateAudio FocusStateAudio { get; }

        /// <summary>Places the arrow inside the button; the texts take the rest.</summary>
        public InnerRectProvider ArrowRectController { get; }

        /// <summary>The arrow shown while the target is shown.</summary>
        public WidgetNineSlice TargetShownNineSlice { get; }

        /// <summary>The arrow shown while the target is hidden.</summary>
        public WidgetNineSlice TargetHiddenNineSlice { get; }

        /// <summary>The arrow shown while the target is hidden and the button disabled.</summary>
        public WidgetNineSlice TargetHiddenDisabledNineSlice { get; }

        /// <summary>Shows the drop target while focused.</summary>
        public WidgetDropTargetController DropTargetController { get; }

        /// <summary>Places the drop target against the button; it moves onto each new target.</summary>
        public WidgetRelativeRectController TargetRectController { get; }
    }
}
