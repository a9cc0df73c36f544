namespace Halfling.Geometry
{
	public static partial class Extensions
	{
		/// <summary>
		/// f times f. A plain static method (not an extension), so it does not clash with
		/// Mathx.Squared where both namespaces are imported.
		/// </summary>
		public static float Squared(float f) => f * f;
	}
}
