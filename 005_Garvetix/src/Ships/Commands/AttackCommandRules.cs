/*
 * Settings for attack orders: every shared follow setting, plus widget rules for a focus handle.
 */
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Commands;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class AttackCommandRules : BaseFollowCommandRules
{
	[Serialize]
	public CommandWidgetRules FocusWidget;
}
