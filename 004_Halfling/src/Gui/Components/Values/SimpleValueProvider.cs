using Halfling.Events;
using System;

namespace Halfling.Gui.Components.Values
{
    /// <summary>
    /// A simple IValueProvider that just allows its value to be set manually.
    /// </summary>

    public partial class SimpleValueProvider<TValue>
    {
        #region Properties

        /// <summary>
        /// Gets or sets the current value.
        /// </summary>

        public TValue Value
        {
            get { return _value; }
            set
            {
                // Assigning an equal value raises nothing. object.Equals also accepts null on
                // either side, so null to null is a no-op.
                if (!object.Equals(value, _value))
                {
                    TValue oldValue = _value;
                    // The field is updated before the event fires, so handlers reading Value see
                    // the new value.
                    _value = value;

                    if (ValueChanged != null)
                        ValueChanged(_sender, new ValueChangedEventArgs<TValue>(oldValue, value));
                }
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Signals a change in value.
        /// </summary>

        public event EventHandler<ValueChangedEventArgs<TValue>> ValueChanged;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a SimpleValueProvider with the given initial value.
        /// </summary>

        public SimpleValueProvider(TValue value, object sender)
        {
            // With a null sender, ValueChanged reports this provider itself as the sender.
            _sender = (sender ?? this);
            _value = value;
        }

        #endregion
    }
}
