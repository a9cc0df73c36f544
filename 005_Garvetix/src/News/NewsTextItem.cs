/*
 * News item with the serialized type name "Text" that shows its Text in a label. The label is
 * aligned top-left, uses XML formatting, and expands and grows in height to fit its content.
 */
using Halfling.Gui;
using Halfling.Serialization;

namespace Garvetix.News {

    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Text")]
    class NewsTextItem : NewsItem {
        [Serialize]
        public string Text;

        public override Widget CreateWidget() {
            var label = new Label();
            label.Text = Text;
            label.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
            label.TextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Top;
            label.TextRenderer.XmlFormatting = true;
            label.TextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Expand;
            label.AutoSize.AutoHeightMode = AutoSizeMode.GrowToFit;
            return label;
        }

    }

}
