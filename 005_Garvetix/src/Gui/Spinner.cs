using System.Numerics;
using Halfling;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;

namespace Garvetix.Gui
{
    partial class Spinner : Widget
    {
        /// <summary>
        /// Size is taken from the menu rules, so the spinner's footprint is set in data rather than
        /// here.
        /// </summary>
        public Spinner()
        {
            Size = GameApp.Rules.Menus.Spinner.Size;

            // Drawing goes through OnRender in the other part of this partial class; without this
            // component nothing is drawn.
            this.Components.Add(new WidgetDelegatedRenderer(OnRender, this));
        }
    }
}
