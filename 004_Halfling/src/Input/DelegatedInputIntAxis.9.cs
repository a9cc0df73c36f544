using System;

namespace Halfling.Input
{
	/// <summary>
	/// An <see cref="IInputIntAxis"/> that wraps user supplied values and previous values.
	/// </summary>
	public partial class DelegatedInputIntAxis : InputIntAxis
	{
		public override int Value
		{
			// Invokes the supplied function on every read, so nothing is cached between reads.
			get { return _value(); }
		}

		public override int PrevValue
		{
			get { return _prevValue(); }
		}

		/// <summary>
		/// Main constructor 
		/// </summary>
		public DelegatedInputIntAxis(InputManager im, Func<int> value, Func<int> prevValue)
		{
			// Rejected here so the getters never invoke a null delegate.
			if (im == null)
				throw new ArgumentNullException("im");
			if (value == null)
				throw new ArgumentNullException("value");
			if (prevValue == null)
				throw new ArgumentNullException("prevValue");

			_im = im;
			_value = value;
			_prevValue = prevValue;
		}

		protected override InputManager GetInputManager()
		{
			return _im;
		}
	}
}
