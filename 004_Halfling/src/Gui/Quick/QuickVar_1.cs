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
		/// Lets a QuickVar&lt;bool&gt; be tested directly in conditions.
		/// </summary>
		public static bool operator true(QuickVar<T> var)
		{
			return var.Value is true;
		}

		public static bool operator false(QuickVar<T> var)
		{
			return var.Value is not true;
		}

		public static bool operator !(QuickVar<T> var)
		{
			return var.Value is not true;
		}

		public override string ToString()
		{
			return Value?.ToString() ?? "";
		}
	}
}
