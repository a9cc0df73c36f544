/*
 * Drives a ship with a compiled script. Before each run, Update binds into one script scope the
 * ship, its command queue, the game, sim, rules, random source and persist dictionary, plus MOVE
 * and ATTACK helpers that enqueue commands. It then executes the rules' compiled code in that
 * scope. The rules object creates the AI. The persist dictionary is serialized as Persist and
 * copied on clone.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Microsoft.Scripting.Hosting;

namespace Garvetix.Ships.AI
{
	class ScriptAI : ShipAI
	{
		private readonly ScriptScope _scope;

		public new ScriptAIRules Rules => (ScriptAIRules)base.Rules;

		[Serialize(Alias = "Persist")]
		private readonly Dictionary<string, object> _persist = new Dictionary<string, object>();

		public ScriptAI(ScriptAIRules rules) : base(rules)
		{
			// The scope is made once per instance and reused by every Update, so script variables
			// survive between runs of the same AI.
			_scope = App.Scripts.CreateScope(rules.Script);
		}

		public override ShipAI Clone()
		{
			// The clone builds its own fresh scope, so only persist entries carry over. Their
			// values are added as is, so mutable ones stay shared.
			var clone = new ScriptAI(Rules);
			foreach (var kvp in _persist)
			{
				clone._persist.Add(kvp.Key, kvp.Value);
			}
			return clone;
		}

		protected override void Update()
		{
			_scope.SetVariable("ship", Ship);
			_scope.SetVariable("commands", Ship.Commands);
			_scope.SetVariable("game", Game);
			_scope.SetVariable("sim", Sim);
			_scope.SetVariable("rules", Rules);
			_scope.SetVariable("rand", App.Rand);
			_scope.SetVariable("persist", _persist);
			// The explicit delegate casts give the script callable objects with fixed parameter
			// types.
			_scope.SetVariable("MOVE", (Action<Vector2, Direction?>)Move);
			_scope.SetVariable("ATTACK", (Action<Ship>)Attack);

			Rules.Script.Execute(_scope);
		}


		private void Move(Vector2 loc, Direction? rot)
		{
			Ship.Commands.EnqueueCommand(new Commands.MoveCommand(Ship, Ship.Commands.AllocGlobalCommandID(), loc, rot, false, false));
		}

		private void Attack(Ship target)
		{
			Ship.Commands.EnqueueCommand(new Commands.AttackCommand(Ship, Ship.Commands.AllocGlobalCommandID(), target, false, false, false));
		}
	}

	[SerializeContent(Explicit = true)]
	[SerialDerivedType(TypeName = "Script")]
	class ScriptAIRules : ShipAIRules
	{
		[Serialize]
		public CompiledCode Script;

		[Halfling.Serialization.Generic.GenericConstructor]
		private ScriptAIRules(Halfling.Serialization.Generic.GenericSerialReader reader) : base(reader)
		{}

		public override ShipAI CreateAI()
		{
			return new ScriptAI(this);
		}
	}
}
