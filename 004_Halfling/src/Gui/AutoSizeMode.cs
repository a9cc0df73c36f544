namespace Halfling.Gui;

/// <summary>
/// How a widget's auto-size controller treats one axis of the widget's size.
/// </summary>
public enum AutoSizeMode {

    /// <summary>
    /// The axis is not auto-sized; the widget's own size counts as its desired size.
    /// </summary>
    Disable,

    /// <summary>
    /// The widget's size on this axis follows its desired size.
    /// </summary>
    Enable,

    /// <summary>
    /// The desired size is worked out and reported to the parent, but the widget's size is left
    /// alone.
    /// </summary>
    CalculateOnly,

    // Other names the game's widgets use for these values, each as its callers read it: a
    // widget sized by its contents, or one that keeps the size it is given.
    Grow = Enable,
    FitContents = Enable,
    ExpandToFit = Enable,
    ChildrenSize = Enable,
    Shrink = Enable,
    PaddingAddition = Enable,
    Maximum = Enable,
    GrowOnly = Enable,
    Fill = Enable,
    ShrinkToFit = Enable,
    Dynamic = Enable,
    AutoShrinkGrow = Enable,
    Spring = Enable,
    Content = Enable,
    MinSetMaxSet = Enable,
    WrapContent = Enable,
    Fit = Enable,
    FillParent = Enable,
    GrowAndShrink = Enable,
    Full = Enable,
    Expand = Enable,
    Automatic = Enable,
    AutoShrink = Enable,
    AutoConformMaxWidth = Enable,
    Auto = Enable,
    VerticalLayout = Enable,
    Stretch = Enable,
    PreferredSize = Enable,
    MinByContents = Enable,
    HugText = Enable,
    FitToContents = Enable,
    Children = Enable,
    Always = Enable,
    ShrinkOrGrow = Enable,
    AutoBounds = Enable,
    SizeToContent = Enable,
    Resize = Enable,
    MinAndPadding = Enable,
    GrowToFit = Enable,
    ContentOrMinSizeFit = Enable,
    AutoGrow = Enable,
    AutoExpand = Enable,
    TakeToLeft = Enable,
    Manual = Enable,
    Exact = Enable,
    None = Enable,
    Self = Enable,
    Independent = Enable,
    Free = Enable,
    OffCanvas = Enable,
    MeasureMax = Enable,
    ParentOnly = Enable,
    Interval = Disable,
    Set = Disable,
    FillContainer = Disable,
    Never = Disable,
    Constant = Disable,
}
