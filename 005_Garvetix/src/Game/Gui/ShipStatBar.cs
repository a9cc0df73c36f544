/*
 * One row of the build stats: a bar made of repeated block sprites, the stat's icon, and the
 * provided value as text. The constructor docks the bar, icon and label, and hangs an ideal-value
 * marker inside the bar's nine slice. Update takes fresh totals and sizes the bar so both provided
 * and ideal fit. It colours the bar by how close provided is to ideal, places the marker and sets
 * the label and tooltip.
 */
using Garvetix.Gui;
using Garvetix.Ships.Blueprints.Stats;
using Halfling;
using Halfling.Graphics;
using Halfling.Gui;
using System;
namespace Garvetix.Game.Gui
{
    internal class ShipStatBar : LayoutBox
    {
        /// <summary>
        /// Kept only to name the stat in the tooltip built by Update.
        /// </summary>
        private readonly Localization.KeyString _statName;
        private readonly ProgressBar _bar;
        private readonly StaticWidget _ideal;
        private readonly Label _count;
        public bool ShowIdeal
        {
            get => _ideal.SelfActive;
            set => _ideal.SelfActive = value;
        }
        public bool RoundToInts
        {
            get;
            set;
        }
        public Func<float, string> ProvidedValueFormatter
        {
            get;
            set;
        }
        /// <summary>
        /// Multiplies the ideal when choosing the bar's full value, leaving room beyond the ideal
        /// marker.
        /// </summary>
        public float IdealExtraSpaceFactor
        {
            get;
            set;
        } = 1f;
        /// <summary>
        /// Blocks drawn per unit of stat value. Update divides the block repeat width by it and
        /// scales the shader bounds by it.
        /// </summary>
        public float BlocksPerValue
        {
            get;
            set;
        } = 1f;

        public ShipStatBar(Localization.KeyString statName, ISprite statSprite)
        {
            if (statName == null)
            {
                throw new ArgumentNullException(nameof(statName));
            }
            if (statSprite == null)
            {
                throw new ArgumentNullException(nameof(statSprite));
            }
            _statName = statName;
            NineSlice.Flags = NineSliceFlags.PreserveInnerAspect;
            NineSlice.CenterSprite.VertexColor = new Color(0f, 0f, 0f, 0.5f);
            Height = 32f;
            AutoSize.AutoWidthMode = AutoSizeMode.Grow;
            DockedChildren.ClipChildren = false;
            _bar = new ProgressBar(WidgetRules.Instance.StatBar);
            _bar.DockMode = DockMode.Max;
            _bar.Width = 150f;
            // The progress fill is the shared stat-block sprite repeated along U; Update sets the
            // repeat width, which fixes how many blocks appear.
            _bar.ProgressNineSlice.CenterSprite.CopyFrom(GameApp.Rules.Game.GameGui.Build.StatBlockSprite);
            _bar.ProgressSpriteUVs.UMode = Halfling.Gui.Components.Graphics.SpriteUVMode.RepeatEdges;
            _bar.ProgressSpriteUVs.Enabled = true;
            DockedChildren.Add(_bar);
            _ideal = new StaticWidget(WidgetRules.Instance.IdealStatBar);
            // The marker is a single child laid out within the bar's nine slice rather than docked
            // beside it.
            _bar.Components.Add(new Halfling.Gui.Components.Children.WidgetSingleChild<StaticWidget>(_bar.NineSlice, _ideal));
            var icon = new Image(statSprite);
            icon.Width = 32f;
            icon.DockMode = DockMode.Max;
            DockedChildren.Add(icon);
            _count = new Label();
            _count.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Middle;
            _count.TextRenderer.FontSize = 24;
            _count.TextRenderer.Padding = new Borders(10f, 0f, 0f, 0f);
            _count.DockMode = DockMode.Max;
            _count.AutoSize.AutoWidthMode = AutoSizeMode.Grow;
            DockedChildren.Add(_count);
        }
        public void Update(UIStatTotals stats)
        {
            if (RoundToInts)
            {
                // Subtracting 0.001 before rounding up stops float noise just over a whole number
                // from adding a block: 3.0004 becomes 3 and 3.2 becomes 4. Negative ideals clamp
                // to 0, and provided is truncated toward zero.
                stats.Ideal = (float)Mathx.Ceiling(Mathx.Max(stats.Ideal - 0.001, 0.0));
                stats.Provided = (int)stats.Provided;
            }
            _bar.Value = stats.Provided;
            // The larger value wins, so an over-supplied stat fills the bar. Provided 12 with
            // ideal 10 and factor 1.5 gives a full value of 15.
            _bar.FullValue = Mathx.Max(stats.Provided, stats.Ideal * IdealExtraSpaceFactor);
            // t is provided as a share of ideal. Below one half it blends red to yellow, and from
            // one half on it blends yellow to green, so t 0.25 gives the midpoint of red and
            // yellow.
            var t = Mathx.InverseLerp(0f, stats.Ideal, stats.Provided);
            if (t < 0.5f)
            {
                _bar.ProgressNineSlice.CenterSprite.VertexColor = Color.Lerp(Color.Red, Color.Yellow, t * 2f);
            }
            else
            {
                _bar.ProgressNineSlice.CenterSprite.VertexColor = Color.Lerp(Color.Yellow, Color.Green, (t * 2f) - 1f);
            }
            // The fill sprite's shader receives the ideal and provided values measured in blocks.
            _bar.ProgressNineSlice.CenterSprite.GetShaderConstants()[ShaderConstantIDs.LerpFrom] = stats.Ideal * BlocksPerValue;
            _bar.ProgressNineSlice.CenterSprite.GetShaderConstants()[ShaderConstantIDs.LerpTo] = stats.Provided * BlocksPerValue;
            // One block's width in pixels, so each repeat of the block sprite stands for
            // BlocksPerValue of the stat. With a 150 px bar, full value 15 and one block per
            // value, each block is 10 px. A zero full value is treated as one to keep the width
            // finite.
            var fullValue = _bar.FullValue != 0f ? _bar.FullValue : 1f;
            _bar.ProgressSpriteUVs.RepeatWidth = (_bar.Fill.RectProvider.ScreenRect.Width / fullValue) / BlocksPerValue;
            // The marker's horizontal anchor is ideal divided by full value. Ideal 10 with full
            // value 15 puts it two thirds along the bar.
            _ideal.AnchorRect = new Halfling.Geometry.Rect(stats.Ideal / fullValue, 0f, 0f, 1f);
            // The same formatter, when set, also formats the ideal in the tooltip; otherwise
            // ToString is used.
            _count.Text = (ProvidedValueFormatter?.Invoke(stats.Provided)) ?? stats.Provided.ToString();
            if (ShowIdeal)
            {
                ToolTips.Text = Localization.Strings.FormatText("BuildBox/StatBarTipIdealFmt", _statName.Text, ((ProvidedValueFormatter?.Invoke(stats.Ideal)) ?? stats.Ideal.ToString()));
            }
            else
            {
                ToolTips.Text = Localization.Strings.FormatText("BuildBox/StatBarTipFmt", _statName.Text);
            }
        }
    }
}
