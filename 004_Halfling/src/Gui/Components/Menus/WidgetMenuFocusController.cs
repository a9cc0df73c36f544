using Halfling.Gui.Components.Focus;
using Halfling.Serialization;
using System;
using System.Collections.Generic;

namespace Halfling.Gui.Components.Menus;

/// <summary>
/// The focus of a menu: the menu shows while focused, and clicking one of its items (a Button
/// among the given items that is not a sub-category) gives the focus up, which closes it. Like
/// any mouse focus, it follows presses of its MouseButton.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetMenuFocusController : WidgetMouseFocusController {

    private readonly IEnumerable<Widget> _items;

    public WidgetMenuFocusController(FocusedWidgetManager manager, IEnumerable<Widget> items) : base(manager) {
        _items = items ?? throw new ArgumentNullException(nameof(items));
        if (items is Children.WidgetChildren<Widget> children) {
            children.ChildAdded += (_, e) => Watch(e.Child);
            children.ChildRemoved += (_, e) => Unwatch(e.Child);
        }
        foreach (Widget item in _items) {
            Watch(item);
        }
    }

    private void Watch(Widget item) {
        if (item is Button button && item is not MenuSubCategory) {
            button.Clicked += OnItemClicked;
        }
    }

    private void Unwatch(Widget item) {
        if (item is Button button) {
            button.Clicked -= OnItemClicked;
        }
    }

    private void OnItemClicked(object? sender, EventArgs e) {
        RelinquishFocus();
    }
}
