namespace Halfling.Gui.Quick
{
	/// <summary>
	/// A value kept by a quick gui between frames (see QuickGui.GetVariable). Reads as its value.
	/// </summary>
	public class QuickVar<T>
	{
		/// <summary>
		/// Gets or sets the stored value.
		/// </summary>
		public T Value { get; set; }

		public QuickVar(T value)
		{
			Value = value;
		}

		public static implicit operator T(QuickVar<T> var)
		{
			return var.Value;
		}

		/// <summary>
		/// Negates a QuickVar&lt;bool&gt;: true unless the value is true.
		/// </summary>
		public static bool operator !(QuickVar<T> var)
		{
			return var.Value is not true;
		}
	}
}
