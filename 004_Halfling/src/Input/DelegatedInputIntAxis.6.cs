using System;

namespace Halfling.Input
{
	public partial class DelegatedInputIntAxis : InputIntAxis
	{
		/// <summary>
		/// Nothing is cached: every read calls the supplied function and returns its current
		/// result.
		/// </summary>
		public override int Value { get { return _value.Invoke(); } }

		public override int PrevValue { get { return _prevValue.Invoke(); } }

		public DelegatedInputIntAxis(InputManager im, Func<int> value, Func<int> prevValue)
		{
			// All three are required, since the delegates are the only source of values.
			if (im == null)
				throw new ArgumentNullException(nameof(im));
			if (value == null)
				throw new ArgumentNullException(nameof(value));
			if (prevValue == null)
				throw new ArgumentNullException(nameof(prevValue));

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
