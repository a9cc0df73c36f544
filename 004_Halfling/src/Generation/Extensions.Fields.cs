/*
 * Declares the one stored field of each of two private wrappers: a string and a StringBuilder.
 */
using System.Text;

namespace Halfling.Generation
{
	public static partial class Extensions
	{
		private partial class StringWrapper
		{
			private readonly string _string;
		}

		private partial class StringBuilderWrapper
		{
			private readonly StringBuilder _sb;
		}
	}
}
