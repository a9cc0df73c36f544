/*
 * Applies a configured amount to one resource store each time a chosen trigger component on the
 * same part fires. Both components are looked up by ID when this component is added to a part, and
 * the trigger subscription is undone when it is removed. The amount is read again at every
 * trigger, so changes to the buffable value apply from the next firing.
 */
using System;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Ships.Parts.Logic;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources;

internal class ResourceChange : PartComponent
{
	private IResourceStorage _resourceStorage;

	private IPartComponentTrigger _trigger;

	public ResourceChangeRules Rules
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get
		{
			return Unsafe.As<ResourceChangeRules>(base.Rules);
		}
	}

	public ResourceChange(ResourceChangeRules rules)
		: base(rules)
	{
	}

	protected sealed override void OnAddedToPart(Part part)
	{
		// Both lookups use IDs from the rules and must succeed, because the trigger is subscribed
		// right away.
		_resourceStorage = part.GetComponent<IResourceStorage>(Rules.ResourceStorage);
		_trigger = part.GetComponent<IPartComponentTrigger>(Rules.Trigger);
		_trigger.Triggered += OnTriggered;
	}

	protected sealed override void OnRemovedFromPart(Part part)
	{
		_resourceStorage = null;
		_trigger.Triggered -= OnTriggered;
		_trigger = null;
	}

	private void OnTriggered(object sender, EventArgs e)
	{
		// The signed value goes straight to AddResources. A combined store adds positive values
		// and removes negative ones.
		_resourceStorage.AddResources(Rules.Amount.GetValue(base.Part));
	}
}
