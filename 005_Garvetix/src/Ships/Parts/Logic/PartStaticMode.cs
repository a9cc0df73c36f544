/*
 * Exposes a fixed integer mode copied from its rules at construction; ModeChanged handlers are
 * accepted and dropped, since the mode never changes.
 */
using System;

namespace Garvetix.Ships.Parts.Logic;

internal class PartStaticMode : PartComponent, IPartComponentMode
{
	event EventHandler<EventArgs> IPartComponentMode.ModeChanged
	{
		add
		{
		}
		remove
		{
		}
	}

	public int Mode { get; }

	public PartStaticMode(PartStaticModeRules rules)
		: base(rules)
	{
		Mode = rules.Mode;
	}
}
