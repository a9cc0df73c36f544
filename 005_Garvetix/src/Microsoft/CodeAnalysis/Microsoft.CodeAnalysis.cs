/*
 * Declares an internal EmbeddedAttribute marker in the Microsoft.CodeAnalysis namespace that can
 * be placed on nearly every kind of target, from assemblies to delegates.
 */
using System;

namespace Microsoft.CodeAnalysis
{
	[AttributeUsage(
		AttributeTargets.Assembly | AttributeTargets.Module |
		AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor |
		AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event |
		AttributeTargets.Interface | AttributeTargets.Delegate)]
	internal sealed class EmbeddedAttribute : Attribute
	{
		public EmbeddedAttribute() { }
	}
}
