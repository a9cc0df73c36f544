using Halfling.Gui.Components.Audio;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;

namespace Halfling.Gui
{
    public partial class DynamicWidget
    {
        private static DynamicWidget? p_default;

        /// <summary>The background shown in the Normal and Inactive input states.</summary>
        public WidgetNineSlice StateNormalNineSlice { get; }

        /// <summary>The background shown while the mouse is over the widget.</summary>
        public WidgetNineSlice StateHighlightedNineSlice { get; }

        /// <summary>The background shown while the widget is pressed.</summary>
        public WidgetNineSlice StatePressedNineSlice { get; }

        /// <summary>The background shown while the widget's input is disabled.</summary>
        public WidgetNineSlice StateDisabledNineSlice { get; }

        /// <summary>Tracks the widget's input state from the mouse and the hotkey.</summary>
        public WidgetInputStateController InputStateController { get; }

        /// <summary>Plays the hover and press sounds.</summary>
        public WidgetInputStateAudio InputStateAudio { get; }
    }
}
