namespace Halfling.Gui.Components.Values
{
    public partial class SimpleValueProvider<TValue> : IValueProvider<TValue>
    {
        /// <summary>The sender of ValueChanged: the one given, or the provider itself.</summary>
        private readonly object _sender;

        private TValue _value;
    }
}
