using Halfling.Events;
using Halfling.Geometry;
using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.Values
{
    /// <summary>
    /// Provides the negated value of an underlying float provider.
    /// </summary>

    public partial class NegativeFloatProvider
    {
        #region Properties

        /// <summary>
        /// Gets the current value.
        /// </summary>

        public float Value
        {
            // Computed on every read rather than cached, so it always follows the underlying
            // provider.
            get { return -_valProvider.Value; }
        }

        #endregion

        #region Events

        /// <summary>
        /// Signals a change in value.
        /// </summary>

        public event EventHandler<ValueChangedEventArgs<float>> ValueChanged;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a NegativeFloatProvider with the given underlying provider.
        /// </summary>

        public NegativeFloatProvider(IValueProvider<float> valProvider)
            : base()
        {
            if (valProvider == null)
            {
                throw new ArgumentNullException("valProvider");
            }

            _valProvider = valProvider;
            // The handler forwards every change of the underlying provider as a change of this
            // one.
            WeakEventHandler.Subscribe<IValueProvider<float>, ValueChangedEventArgs<float>>(_valProvider, "ValueChanged", OnValueChanged);
        }

        #endregion

        #region Methods

        private void OnValueChanged(object sender, ValueChangedEventArgs<float> e)
        {
            // Both ends are negated, so an underlying change from 2 to 5 is reported as -2 to -5.
            if (ValueChanged != null)
                ValueChanged(this, new ValueChangedEventArgs<float>(-e.OldValue, -e.NewValue));
        }

        #endregion
    }
}
