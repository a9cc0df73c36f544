using Halfling.Gui.Components.Children;
using System;
using System.Collections.Generic;

namespace Halfling.Gui.Components.DataBinding
{
    /// <summary>
    /// Keeps one widget per data item in a widget's children, in the data's order, from the
    /// child index the children had when bound. Bound to an IDataSource, the widgets follow it:
    /// added items get new widgets, removed items lose theirs, updated items get their widget made
    /// again (or updated in place by the binder's update action, when it has one). The binder
    /// answers which widget shows which item, and back.
    /// </summary>
    public class DataBinder<TWidget, TData> where TWidget : Widget
    {
        private readonly WidgetChildren<TWidget> _children;
        private readonly Func<TData, TWidget> _createWidget;
        private readonly Action<TData, TWidget>? _updateWidget;
        private readonly int _baseIndex;
        private readonly List<TData> _data = new List<TData>();
        private readonly List<TWidget> _widgets = new List<TWidget>();
        private readonly IDataSource<TData> _source;

        /// <summary>
        /// Binds a data source; the widgets follow its changes.
        /// </summary>
        /// <param name="updateWidget">Shows an updated item in the widget it has; null makes the
        /// widget again.</param>
        public DataBinder(WidgetChildren<TWidget> children, IDataSource<TData> source, Func<TData, TWidget> createWidget,
            Action<TData, TWidget>? updateWidget = null)
            : this(children, (IEnumerable<TData>)source, createWidget, updateWidget)
        {
            _source = source;
            _source.DataRangeAdded += OnDataRangeAdded;
            _source.DataRangeRemoving += OnDataRangeRemoving;
            _source.DataRangeUpdated += OnDataRangeUpdated;
        }

        /// <summary>
        /// Binds a fixed set of data.
        /// </summary>
        public DataBinder(WidgetChildren<TWidget> children, IEnumerable<TData> data, Func<TData, TWidget> createWidget,
            Action<TData, TWidget>? updateWidget = null)
        {
            _children = children ?? throw new ArgumentNullException(nameof(children));
            _createWidget = createWidget ?? throw new ArgumentNullException(nameof(createWidget));
            _updateWidget = updateWidget;
            if (data == null) throw new ArgumentNullException(nameof(data));
            _baseIndex = children.Count;
            foreach (var item in data)
            {
                AddWidget(_data.Count, item);
            }
        }

        /// <summary>
        /// Gets whether an item has a widget.
        /// </summary>
        public bool HasWidgetForData(TData data)
        {
            return _data.IndexOf(data) >= 0;
        }

        /// <summary>
        /// Gets the widget that shows an item, if it has one.
        /// </summary>
        public bool TryGetWidgetForData(TData data, out TWidget widget)
        {
            int index = _data.IndexOf(data);
            widget = index >= 0 ? _widgets[index] : null!;
            return index >= 0;
        }

        /// <summary>
        /// Gets the widget that shows an item.
        /// </summary>
        /// <exception cref="KeyNotFoundException">The item has no widget.</exception>
        public TWidget GetWidgetForData(TData data)
        {
            int index = _data.IndexOf(data);
            if (index < 0) throw new KeyNotFoundException($"No widget is bound to '{data}'.");
            return _widgets[index];
        }

        /// <summary>
        /// Gets the item a widget shows.
        /// </summary>
        /// <exception cref="KeyNotFoundException">The widget is not one of the binder's.</exception>
        public TData GetDataForWidget(TWidget widget)
        {
            int index = _widgets.IndexOf(widget);
            if (index < 0) throw new KeyNotFoundException("The widget is not bound to any data.");
            return _data[index];
        }

        private void AddWidget(int index, TData item)
        {
            TWidget widget = _createWidget(item);
            _data.Insert(index, item);
            _widgets.Insert(index, widget);
            _children.Insert(Math.Min(_baseIndex + index, _children.Count), widget);
        }

        private void RemoveWidget(int index)
        {
            TWidget widget = _widgets[index];
            _data.RemoveAt(index);
            _widgets.RemoveAt(index);
            _children.Remove(widget);
        }

        private void OnDataRangeAdded(object sender, DataRangeEventArgs e)
        {
            for (int i = 0; i < e.Count; i++)
            {
                AddWidget(e.StartIndex + i, _source[e.StartIndex + i]);
            }
        }

        private void OnDataRangeRemoving(object sender, DataRangeEventArgs e)
        {
            for (int i = e.Count - 1; i >= 0; i--)
            {
                RemoveWidget(e.StartIndex + i);
            }
        }

        private void OnDataRangeUpdated(object sender, DataRangeEventArgs e)
        {
            for (int i = 0; i < e.Count; i++)
            {
                int index = e.StartIndex + i;
                if (_updateWidget != null)
                {
                    _data[index] = _source[index];
                    _updateWidget(_data[index], _widgets[index]);
                    continue;
                }
                RemoveWidget(index);
                AddWidget(index, _source[index]);
            }
        }
    }
}
