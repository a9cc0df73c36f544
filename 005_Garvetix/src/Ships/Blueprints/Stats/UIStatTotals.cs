using System;

namespace Garvetix.Ships.Blueprints.Stats
{
	struct UIStatTotals
	{
		public float Ideal, Provided;

		/// <summary>
		/// Uses exact comparison with zero, so tiny rounding leftovers still count as non-zero.
		/// </summary>
		public bool IsNonZero => !Ideal.Equals(0f) || !Provided.Equals(0f);

		public UIStatTotals(float ideal, float provided)
		{
			Ideal = ideal;
			Provided = provided;
		}

		/// <summary>
		/// Sums each field separately, so totals from several parts can be accumulated or removed
		/// again.
		/// </summary>
		public static UIStatTotals operator +(UIStatTotals stats1, UIStatTotals stats2)
		{
			UIStatTotals retVal;
			retVal.Ideal = stats1.Ideal + stats2.Ideal;
			retVal.Provided = stats1.Provided + stats2.Provided;
			return retVal;
		}

		public static UIStatTotals operator -(UIStatTotals stats1, UIStatTotals stats2)
		{
			UIStatTotals retVal;
			retVal.Ideal = stats1.Ideal - stats2.Ideal;
			retVal.Provided = stats1.Provided - stats2.Provided;
			return retVal;
		}
	}
}
