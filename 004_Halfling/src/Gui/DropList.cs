/*
 * A drop button whose drop target is a ListBox. Selecting an entry can rewrite the button's
 * caption from the selected widgets' text and close the list by giving up focus. Showing the list
 * can scroll it so that the first selected entry is centered. The non-generic DropList fixes the
 * child type to SelectableButton and supplies the Default template that the generic constructors
 * copy from.
 */
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Scrolling;
using Halfling.Gui.Components.Toggles;
using Halfling.Input;
using Halfling.Serialization;
using System;
using System.Linq;
using System.Xml.Serialization;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;
using System.Text;

namespace Halfling.Gui
{
    [ReflectiveSerialization(Explicit = true)]
    public partial class DropList : DropList<SelectableButton>
    {
        /// <summary>
        /// Same template pattern as DropButton.Default. The list box auto-sizes its height, keeps
        /// one entry chosen and starts inactive, and choosing an entry closes it and sets the caption.
        /// </summary>
        public static new DropList Default
        {
            get
            {
                if (p_default == null)
                {
                    // Passing null avoids reading Default recursively. The cast limits the first
                    // copy to DropButton-level settings, before the list box is copied from
                    // ListBox.Default.
                    p_default = new DropList(null);
                    (p_default as DropButton).CopySettingsFrom(DropButton.Default);
                    p_default.ListBox.CopySettingsFrom<SelectableButton>(Halfling.Gui.ListBox.Default);
                    p_default.ListBox.AutoSize.AutoHeightMode = AutoSizeMode.Enable;
                    p_default.ListBox.MinSelected = 1;
                    p_default.ListBox.SelfActive = false;
                    p_default.MatchTextToSelection = true;
                    p_default.HideListWhenSelected = true;
                    p_default.AutoCenterOnSelected = true;
                }
                return p_default;
            }
            set
            {
                p_default = value;
            }
        }

        /// <summary>
        /// Because a DropList argument matches the DropList parameter more specifically than
        /// DropList&lt;TChild&gt;, this resolves to the generic class's DropList overload.
        /// </summary>
        public DropList(DropList copySettingsFrom) : base(copySettingsFrom)
        {
        }

        public DropList() : this(DropList.Default)
        {
        }
    }

    [ReflectiveSerialization(Explicit = true)]
    public partial class DropList<TChild> : DropButton where TChild : Widget, ISelectableWidget
    {
        /// <summary>
        /// Forwards to the list box, so reading or assigning it goes through the list box's
        /// selection.
        /// </summary>
        public TChild SelectedWidget
        {
            get => ListBox.SelectedWidget;
            set => ListBox.SelectedWidget = value;
        }
        /// <summary>
        /// Calls base(null) so DropButton builds its components without copying any settings. The
        /// selection handlers are subscribed before any copy, so selections made during copying
        /// already update the caption.
        /// </summary>
        public DropList(DropList<TChild> copySettingsFrom) : base(null)
        {
            // The cast to ListBox<TChild> picks the constructor overload that takes a copy source,
            // here none.
            ListBox = new ListBox<TChild>((ListBox<TChild>)null);
            ListBox.SelectionManager.WidgetSelected += OnWidgetSelected;
            ListBox.SelectionManager.WidgetReSelected += OnWidgetReSelected;
            ListBox.SelectionManager.WidgetDeselected += OnWidgetDeselected;
            // Makes the list box the drop target that DropButton's focus and placement settings
            // act on.
            DropTargetController.DropTarget = ListBox;
            DropTargetController.TargetShown += OnTargetShown;
            if (copySettingsFrom != null)
            {
                CopySettingsFrom<TChild>(copySettingsFrom);
            }
        }

        /// <summary>
        /// Builds everything through the generic constructor with no copy source, then copies from
        /// the non-generic template.
        /// </summary>
        public DropList(DropList copySettingsFrom) : this((DropList<TChild>)null)
        {
            if (copySettingsFrom != null)
            {
                CopySettingsFrom(copySettingsFrom);
            }
        }

        public DropList() : this(DropList.Default)
        {
        }

        /// <summary>
        /// The type parameter T lets settings come from a drop list whose child type differs. A
        /// null argument throws.
        /// </summary>
        public void CopySettingsFrom<T>(DropList<T> other) where T : Widget, ISelectableWidget
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            this.DoCopySettingsFrom<DropList<T>>(base.CopySettingsFrom, other, () =>
            {
                this.ListBox.CopySettingsFrom(other.ListBox);
                this.MatchTextToSelection = other.MatchTextToSelection;
                this.HideListWhenSelected = other.HideListWhenSelected;
                this.AutoCenterOnSelected = other.AutoCenterOnSelected;
            });
        }

        /// <summary>
        /// Entries go straight into the list box's children.
        /// </summary>
        public void AddChild(TChild child)
        {
            ListBox.Children.Add(child);
        }

        /// <summary>
        /// Explicit implementation, reachable only through an IHasListBox&lt;TChild&gt; reference.
        /// </summary>
        ListBox<TChild> IHasListBox<TChild>.GetListBox() => ListBox;
        private void OnTargetShown(object sender, EventArgs e)
        {
            if(AutoCenterOnSelected)
            {
                // The work is deferred to a one-time callback, so centering uses the ScreenRect as
                // it stands when that callback runs. The selection count is checked inside the
                // callback because the selection can change before then.
                Root.AddOneTimePreInputOrDrawCallback(root => {
                    if(ListBox.SelectionManager.SelectedCount > 0)
                    {
                        ListBox.ScrollBarController.CenterOn(ListBox.SelectionManager.First().ScreenRect);
                    }
                }, int.MaxValue);
            }
        }

        /// <summary>
        /// Subscribes to the selected widget's text (a text provider's, or a button's such as a
        /// ListItem's) so the caption follows later text changes. The call with nulls refreshes the
        /// caption now. Widgets that provide no text leave the caption alone.
        /// </summary>
        private void OnWidgetSelected(object sender, WidgetEventArgs e)
        {   
            var unknownWidget  = e.Widget;
            // A widget that is both an ITextProvider and a Button is subscribed only through
            // ITextProvider.
            if(unknownWidget is ITextProvider textProv)
            {
                textProv.TextChanged += OnSelectedWidgetTextChanged;
                OnSelectedWidgetTextChanged(null, null);
            }
            else if(unknownWidget is Button button)
            {
                button.TextChanged += OnSelectedWidgetTextChanged;
                OnSelectedWidgetTextChanged(null, null);
            }
            // Giving up focus makes the focus-driven toggles hide the list.
            if (HideListWhenSelected)
            {
                FocusController.RelinquishFocus();
            }
        }

        /// <summary>
        /// Choosing an entry that is already selected also closes the list.
        /// </summary>
        private void OnWidgetReSelected(object sender, WidgetEventArgs e)
        {
            if(HideListWhenSelected)
            {
                FocusController.RelinquishFocus();
            }
        }

        /// <summary>
        /// Mirrors OnWidgetSelected by unsubscribing and recomputing the caption from whatever
        /// selection remains.
        /// </summary>
        private void OnWidgetDeselected(object sender, WidgetEventArgs e)
        {
            var unknownWidget = e.Widget;
            if (unknownWidget is ITextProvider textProv)
            {
                textProv.TextChanged -= OnSelectedWidgetTextChanged;
                OnSelectedWidgetTextChanged(null, null);
            }
            else if (unknownWidget is Button button)
            {
                button.TextChanged -= OnSelectedWidgetTextChanged;
                OnSelectedWidgetTextChanged(null, null);
            }
        }

        /// <summary>
        /// Ignores both arguments and recomputes from the current selection, which is why the calls
        /// with nulls work. With nothing selected, the caption keeps its last value.
        /// </summary>
        private void OnSelectedWidgetTextChanged(object sender, ValueChangedEventArgs<string> e)
        {
            if (MatchTextToSelection)
            {
                if (ListBox.SelectionManager.SelectedCount > 0)
                {
                    // With one entry, the caption is bound to that widget's text provider, or
                    // takes a button's text. With several, the texts are joined and the provider
                    // is cleared so the fixed Text shows. For example, "Red", "" and "Blue" give
                    // "Red, Blue".
                    if (ListBox.SelectionManager.SelectedCount == 1)
                    {
                        if(ListBox.SelectedWidget is ITextProvider textProv)
                            TextProvider = textProv;
                        else if(ListBox.SelectedWidget is Button button)
                        {
                            // The provider is cleared first so that the fixed Text, set from the
                            // button's text, is what shows.
                            TextProvider = null;
                            Text = button.Text;
                        }
                    }
                    else
                    {
                        var bob = new StringBuilder();
                        foreach (var child in ListBox.SelectionManager)
                        {
                            // A provider's text is tried first. If the child is not a provider, or
                            // the provider's text is null, it falls back to the Button's text.
                            var text = (child as ITextProvider)?.Text ?? (child as Button)?.Text;
                            if (!string.IsNullOrEmpty(text))
                            {
                                if(bob.Length > 0)
                                    bob.Append(", ");
                                bob.Append(text);
                            }
                        }
                        Text = bob.ToString();
                        TextProvider = null;
                    }
                }
            }
        }
    }
}
