/*
 * Reports a float copied from its rules at construction; ValueChanged handlers are dropped because
 * the value never changes.
 */
using System;

namespace Garvetix.Ships.Parts.Logic;

internal class PartStaticValue : PartComponent, IPartComponentValue
{
	event EventHandler<EventArgs> IPartComponentValue.ValueChanged
	{
		add
		{
		}
		remove
		{
		}
	}

	public float Value { get; }

	public PartStaticValue(PartStaticValueRules rules)
		: base(rules)
	{
		Value = rules.Value;
	}
}
