/*
 * Builds a toolbox window whose contents are grouped under collapsible categories. Category looks
 * up a category by its key in a dictionary carried in a State value. When the key is missing, it
 * creates an outer box holding a header toggle above a wrapping tile box and records the tile box
 * under that key. It then returns the tile box for callers to fill. The toggle starts deselected
 * and is linked to the tile box through its selection controller.
 */
using System;
using System.Collections.Generic;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Layout;


namespace Garvetix.Modes.Creative.Gui;

internal class DoodadsToolbox : WindowBox
{
    private struct State
    {
        /// <summary>
        /// Must be set before Category is called, since the lookup is an instance call on this
        /// dictionary; values are the inner tile boxes, not the outer wrappers.
        /// </summary>
        public Dictionary<KeyString, LayoutBox> categories;
    }

    /// <summary>
    /// State is passed by ref so the new entry lands in the caller's dictionary rather than in a
    /// copy.
    /// </summary>
    private LayoutBox Category(KeyString categoryKey, ref State s)
    {
        // A repeated key returns the tile box stored on its first call, so no duplicate header is
        // created.
        if (s.categories.TryGetValue(categoryKey, out var outerCategory) )
            return outerCategory;

        outerCategory = new LayoutBox
                        {
                            NineSlice = { Flags = NineSliceFlags.None},
                            AutoSize = { AutoHeightMode = AutoSizeMode.Full },
                            Children =
                            {
                                LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                                WidgetPadding = new(10, 10.0f)
                            }
                        };
        AddChild(outerCategory);

        var toggle = new ToggleButton(ToggleButton.Style.CategoryToggle)
                     {
                         TextProvider = categoryKey,
                         IsSelected = false
                     };
        outerCategory.AddChild(toggle);

        var category = new LayoutBox(WidgetRules.Instance.CategoryBox)
                       {
                           NineSlice = { Flags = NineSliceFlags.None},
                           AutoSize = { AutoHeightMode = AutoSizeMode.Full },
                           Children =
                           {
                               LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap,
                               WidgetPadding = new(10, 10.0f)
                           }
                       };
        outerCategory.AddChild(category);

        // Links the tile box to this toggle's selection state.
        toggle.ComponentToggles[category] = new Halfling.Gui.Components.Toggles.SelectionStateToggle(toggle.SelectionController, true);

        s.categories.Add(categoryKey, category);
        return category;
    }



}
