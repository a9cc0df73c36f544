namespace Halfling.Gui
{
    public partial class SettingsCopiedEventArgs
    {
        /// <summary>The widget the settings came from.</summary>
        public Widget SourceWidget { get; }

        /// <summary>The widget that received the settings.</summary>
        public Widget DestWidget { get; }
    }
}
