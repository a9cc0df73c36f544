/*
 * A text entry field with a search icon docked on its left and a red "X" clear button docked on
 * its right. The clear button empties the text when clicked, and a TextChanged handler shows the
 * button only while there is text.
 */
using System;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;

namespace Garvetix.Gui
{
    class TextSearchField : TextEditField
    {
        public TextSearchField()
            : base(Style.AutoColor)
        {
            var searchIcon = new Halfling.Gui.Image(GameApp.Rules.Menus.SearchIcon);
            searchIcon.Width = 26;
            searchIcon.DockMode = DockMode.Left;
            searchIcon.Sprite.ScaleMode = SpriteScaleMode.FitInner;
            DockedChildren.Add(searchIcon);

            var clearBtn = new Halfling.Gui.Button();
            clearBtn.Text = "X";
            clearBtn.Width = 26;
            clearBtn.DockMode = DockMode.Right;
            // The TextChanged handler below only reacts to later edits, so the starting visibility
            // has to be set from the current text here.
            clearBtn.SelfActive = Text.Length > 0;
            // The normal and disabled states draw no nine-slice, so only the "X" shows until the
            // button is hovered or pressed.
            clearBtn.StateNormalNineSlice.Flags = Halfling.Gui.NineSliceFlags.None;
            clearBtn.StateHighlightedNineSlice.Flags = Halfling.Gui.NineSliceFlags.CenterTiled;
            clearBtn.StatePressedNineSlice.Flags = Halfling.Gui.NineSliceFlags.CenterTiled;
            clearBtn.StateDisabledNineSlice.Flags = Halfling.Gui.NineSliceFlags.None;
            // The disabled state's text colour is left at its default.
            clearBtn.StateNormalTextRenderer.Color = WidgetRules.Instance.BadTextColor;
            clearBtn.StateHighlightedTextRenderer.Color = WidgetRules.Instance.BadTextColor;
            clearBtn.StatePressedTextRenderer.Color = WidgetRules.Instance.BadTextColor;
            DockedChildren.Add(clearBtn);
            clearBtn.Clicked += (a, b) => Text = "";
            TextChanged += (a, b) => clearBtn.SelfActive = Text.Length > 0;
        }
    }
}
