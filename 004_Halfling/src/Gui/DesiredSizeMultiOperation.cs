namespace Halfling.Gui;

/// <summary>
/// How DesiredSizeMultiProvider combines the sizes of its providers.
/// </summary>
public enum DesiredSizeMultiOperation {

    /// <summary>The sizes are summed on each axis.</summary>
    Add,

    /// <summary>The largest size on each axis is taken.</summary>
    Max,
}
