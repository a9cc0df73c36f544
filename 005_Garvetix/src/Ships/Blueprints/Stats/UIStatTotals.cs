/*
 * Sums a stat's minimum, ideal and provided amounts for display, added or subtracted field by
 * field.
 */
using System;

namespace Garvetix.Ships.Blueprints.Stats
{
	struct UIStatTotals
	{
		/// <summary>
		/// The least the stat needs, the amount it should have, and the amount the parts give.
		/// </summary>
		public float Min, Ideal, Provided;

		/// <summary>
		/// Uses float.Equals, so NaN counts as non-zero while -0 counts as zero.
		/// </summary>
		public bool IsNonZero => !Min.Equals(0f) || !Ideal.Equals(0f) || !Provided.Equals(0f);

		public UIStatTotals(float ideal, float provided)
			: this(0f, ideal, provided)
		{
		}

		public UIStatTotals(float min, float ideal, float provided)
		{
			Min = min;
			Ideal = ideal;
			Provided = provided;
		}

		/// <summary>
		/// Example: (1, 4, 3) + (0, 2, 5) gives (1, 6, 8).
		/// </summary>
		public static UIStatTotals operator +(UIStatTotals stats1, UIStatTotals stats2)
		{
			UIStatTotals retVal;
			retVal.Min = stats1.Min + stats2.Min;
			retVal.Ideal = stats1.Ideal + stats2.Ideal;
			retVal.Provided = stats1.Provided + stats2.Provided;
			return retVal;
		}

		/// <summary>
		/// Subtraction mirrors addition, so adding then subtracting the same totals returns the
		/// original fields apart from float rounding.
		/// </summary>
		public static UIStatTotals operator -(UIStatTotals stats1, UIStatTotals stats2)
		{
			UIStatTotals retVal;
			retVal.Min = stats1.Min - stats2.Min;
			retVal.Ideal = stats1.Ideal - stats2.Ideal;
			retVal.Provided = stats1.Provided - stats2.Provided;
			return retVal;
		}
	}
}
