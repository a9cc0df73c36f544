/*
 * Declares an internal IsReadOnlyAttribute marker class within this assembly.
 */
using System;

namespace System.Runtime.CompilerServices
{
	internal sealed class IsReadOnlyAttribute : Attribute
	{
		public IsReadOnlyAttribute() { }
	}
}
