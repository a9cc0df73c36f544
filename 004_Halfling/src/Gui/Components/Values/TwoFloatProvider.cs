/*
 * Combines two float value providers into one Vector2 value, taking X from the first and Y from
 * the second. The value is read live from both providers on each get. Each provider's ValueChanged
 * is subscribed through WeakEventHandler and re-raised as a Vector2 change in which only the
 * changed axis differs between the old and new vectors.
 */
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.Values
{
    /// <summary>
    /// Converts two float providers into a Vector2 provider.
    /// </summary>

    public partial class TwoFloatProvider
    {
        #region Properties

        /// <summary>
        /// Gets the value.
        /// </summary>

        public Vector2 Value
        {
            // Nothing is cached, so each read reflects both providers' current values.
            get { return new Vector2(_x.Value, _y.Value); }
        }

        #endregion

        #region Events

        /// <summary>
        /// Signals a change in value.
        /// </summary>

        public event EventHandler<ValueChangedEventArgs<Vector2>> ValueChanged;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a TwoFloatProvider with the given underlying providers.
        /// </summary>

        public TwoFloatProvider(IValueProvider<float> x, IValueProvider<float> y)
            : base()
        {
            if (x == null)
            {
                throw new ArgumentNullException("x");
            }
            if (y == null)
            {
                throw new ArgumentNullException("y");
            }

            _x = x;
            _y = y;
            // Subscribed only after both fields are assigned, because each handler reads the other
            // axis's provider.
            WeakEventHandler.Subscribe<IValueProvider<float>, ValueChangedEventArgs<float>>(x, "ValueChanged", OnXValueChanged);
            WeakEventHandler.Subscribe<IValueProvider<float>, ValueChangedEventArgs<float>>(y, "ValueChanged", OnYValueChanged);
        }

        #endregion

        #region Methods

        /// <summary>
        /// The unchanged Y is read at event time; X going from 1 to 3 with Y at 5 raises (1,5) to
        /// (3,5).
        /// </summary>
        private void OnXValueChanged(object sender, ValueChangedEventArgs<float> e)
        {
            if (ValueChanged != null)
                ValueChanged(this, new ValueChangedEventArgs<Vector2>(
                    new Vector2(e.OldValue, _y.Value), new Vector2(e.NewValue, _y.Value)));
        }

        /// <summary>
        /// Mirrors the X handler, keeping the current X in both the old and new vectors.
        /// </summary>
        private void OnYValueChanged(object sender, ValueChangedEventArgs<float> e)
        {
            if (ValueChanged != null)
                ValueChanged(this, new ValueChangedEventArgs<Vector2>(
                    new Vector2(_x.Value, e.OldValue), new Vector2(_x.Value, e.NewValue)));
        }

        #endregion
    }
}
