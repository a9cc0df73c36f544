namespace Halfling.Gui.Components.Values
{
    /// <summary>
    /// The negative of another float value.
    /// </summary>
    public partial class NegativeFloatProvider : IValueProvider<float>
    {
        private readonly IValueProvider<float> _valProvider;
    }
}
