using System;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts
{
	/// <summary>
	/// A part component that can be triggered by any other component that implements
	/// IPartComponentTrigger. It then goes on to trigger all components it's set to
	/// trigger.
	/// </summary>
	class PartMultiTrigger : PartComponent, IPartComponentTrigger
	{
		public event EventHandler<EventArgs>? Triggered;


		public PartMultiTriggerRules Rules { get; }


		public PartMultiTrigger(Part part, PartMultiTriggerRules rules) : base(part, rules)
		{
			Rules = rules;
		}


		public override void OnPartConstructed()
		{
			// Every listed trigger is subscribed once, when the part is constructed. A trigger id
			// that does not resolve to a component would fail here.
			for (int i = 0; i < Rules.Triggers.Length; ++i)
			{
				var trigger = Part.GetComponent<IPartComponentTrigger>(Rules.Triggers[i]);
				// The original sender and arguments are dropped, so listeners only learn that some
				// listed trigger fired.
				trigger.Triggered += (_, _) =>
				{
					Triggered?.Invoke(this, EventArgs.Empty);
				};
			}
		}
	}
}
