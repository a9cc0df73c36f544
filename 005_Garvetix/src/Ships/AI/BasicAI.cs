using System.Collections.Generic;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Halfling;
using Halfling.Pooling;
using Microsoft.Scripting.Hosting;

namespace Garvetix.Ships.AI
{
	/// <summary>
	/// The AI built from data alone: its modules do the thinking (see <see cref="ShipAI"/>), and
	/// after each think it works the ship's part buttons as its rules' conditions say, firing UI
	/// triggers and setting UI toggles.
	/// </summary>
	class BasicAI : ShipAI
	{
		readonly ScriptScope _scope;

		public new BasicAIRules Rules => (BasicAIRules)base.Rules;

		public BasicAI(BasicAIRules rules, AIParameters parameters = null) : base(rules, parameters)
		{
			_scope = App.Scripts.CreateScope();
		}

		public override ShipAI Clone()
		{
			var clone = new BasicAI(Rules, Parameters?.Clone());
			clone.StrategyModules.Clear();
			clone.CommsModules.Clear();
			clone.TacticsModules.Clear();
			clone.TargetingModules.Clear();
			var copy = base.Clone();
			clone.StrategyModules.AddRange(copy.StrategyModules);
			clone.CommsModules.AddRange(copy.CommsModules);
			clone.TacticsModules.AddRange(copy.TacticsModules);
			clone.TargetingModules.AddRange(copy.TargetingModules);
			clone.Origin = copy.Origin;
			return clone;
		}

		protected override void Update()
		{
			base.Update();
			UpdateUITriggers();
			UpdateUIToggles();
		}

		/// <summary>
		/// A trigger fires on every part whose part condition holds, once the ship-wide condition
		/// holds; a missing condition always holds.
		/// </summary>
		void UpdateUITriggers()
		{
			if (Rules.UITriggerConditions == null)
				return;
			using var triggers = TempList<PartUITrigger>.Alloc();
			foreach (var condition in Rules.UITriggerConditions)
			{
				if (!Check(condition.Condition, null))
					continue;
				triggers.Clear();
				PartUITrigger.GetAllOnShip(Ship, condition.TriggerID, triggers);
				foreach (var trigger in triggers)
				{
					if (Check(condition.PerPartCondition, trigger.Part))
						trigger.Trigger();
				}
			}
		}

		/// <summary>
		/// Each toggle takes the first state, in the rules' order, whose conditions hold; with none,
		/// it is left as it is.
		/// </summary>
		void UpdateUIToggles()
		{
			if (Rules.UIToggleConditions == null)
				return;
			using var toggles = TempList<PartUIToggle>.Alloc();
			foreach (var condition in Rules.UIToggleConditions)
			{
				toggles.Clear();
				PartUIToggle.GetAllOnShip(Ship, condition.ToggleID, toggles);
				foreach (var toggle in toggles)
				{
					foreach (var state in condition.StateConditions)
					{
						if (Check(state.Condition, null) && Check(state.PerPartCondition, toggle.Part))
						{
							if (toggle.Mode != state.State)
								toggle.Mode = state.State;
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs a condition with the ship, its AI, the simulation and (for part conditions) the
		/// part in scope.
		/// </summary>
		bool Check(CompiledCode condition, Part part)
		{
			if (condition == null)
				return true;
			_scope.SetVariable("ship", Ship);
			_scope.SetVariable("ai", this);
			_scope.SetVariable("sim", Sim);
			_scope.SetVariable("part", part);
			return condition.Execute<bool>(_scope);
		}
	}
}
