using System;

namespace Garvetix.Ships.Parts
{
	/// <summary>
	/// Names the rules type of a part component class: the rules whose CreateComponent makes it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	internal sealed class PartComponentAttribute : Attribute
	{
		public Type RulesType { get; }

		public PartComponentAttribute(Type rulesType)
		{
			RulesType = rulesType ?? throw new ArgumentNullException(nameof(rulesType));
		}
	}
}
