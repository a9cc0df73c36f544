using Halfling.Gui.Components.DataBinding;
using System;
using System.Collections.Generic;

namespace Halfling.Gui.Components.Children;

public partial class WidgetChildren<TChild> {

    /// <summary>
    /// Adds a child made by <paramref name="createWidget"/> for each item of the data source, and
    /// keeps the children following the source's changes.
    /// </summary>
    /// <param name="updateWidget">Shows an updated item in the child it has; null makes the child
    /// again.</param>
    public DataBinder<TChild, TData> BindToData<TData>(IDataSource<TData> source, Func<TData, TChild> createWidget,
        Action<TData, TChild>? updateWidget = null) {
        return new DataBinder<TChild, TData>(this, source, createWidget, updateWidget);
    }

    /// <summary>
    /// Adds a child made by <paramref name="createWidget"/> for each item of the data.
    /// </summary>
    public DataBinder<TChild, TData> BindToData<TData>(IEnumerable<TData> data, Func<TData, TChild> createWidget,
        Action<TData, TChild>? updateWidget = null) {
        return new DataBinder<TChild, TData>(this, data, createWidget, updateWidget);
    }
}
