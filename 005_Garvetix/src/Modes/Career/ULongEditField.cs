using System;
using System.Globalization;
using Halfling.Gui;
using Halfling.Input;

namespace Garvetix.Modes.Career
{
	/// <summary>
	/// A single-line field for an unsigned 64-bit number: only digits can be typed, and text
	/// that is empty or too large for the number reads as zero.
	/// </summary>
	internal class ULongEditField : TextEditField
	{
		public ULongEditField()
		{
			TextEditController.CharFilter = CharFilters.UnsignedInteger;
			// ulong.MaxValue has 20 digits.
			MaxTextLength = 20;
		}

		public ulong Value
		{
			get => ulong.TryParse(Text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;
			set => Text = value.ToString(CultureInfo.InvariantCulture);
		}
	}
}
