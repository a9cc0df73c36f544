using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;

namespace Halfling.Gui.Components.ToolTips
{
    public partial class WidgetToolTips
    {
        private string p_text = "";
        private ITextProvider p_textProvider;
        private string p_inputDisabledText = "";
        private ITextProvider p_inputDisabledTextProvider;

        /// <summary>
        /// The text the display shows: Text, or InputDisabledText while the widget's input is
        /// disabled.
        /// </summary>
        private readonly SimpleTextProvider _toolTipTextProvider;

        /// <summary>
        /// Gets or sets the rect the tool-tip is placed against; null for the whole widget.
        /// </summary>
        public IRectProvider RectProvider { get; set; }
    }
}
