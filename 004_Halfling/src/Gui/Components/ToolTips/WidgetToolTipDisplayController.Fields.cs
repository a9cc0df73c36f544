using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Values;
using Halfling.Timing;

namespace Halfling.Gui.Components.ToolTips
{
    public partial class WidgetToolTipDisplayController : IToolTipDisplay
    {
        /// <summary>
        /// Provides how long a source must stay requested before its tooltip is shown; null shows
        /// it at once.
        /// </summary>
        public IValueProvider<Time>? DelayProvider { get; set; }

        private IModifiableTextProvider p_textProvider = null!;
        private bool p_clearTextWhenSourceCleared;
        private bool p_toggleWidgetActive;
        private bool p_autoPosition;
        private bool p_autoRaise;
        private Corner p_sourceCorner;
        private Corner p_toolTipCorner;
        private Vector2 p_positionOffset;
        private float p_preferredHorizontalSpace;
        private float p_preferredVerticalSpace;
        private bool p_matchWidth;
        private bool p_matchHeight;

        /// <summary>The source whose tooltip is shown.</summary>
        private IToolTipSource? _curSource;

        /// <summary>The latest source requested, while its delay runs.</summary>
        private IToolTipSource? _queuedSource;

        /// <summary>When the queued source was requested; only the latest request is applied.</summary>
        private Time _queuedSourceTime;
    }
}
