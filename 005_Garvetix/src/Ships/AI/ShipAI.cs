using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career.Missions;
using Garvetix.Ships.AI.CommsModules;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.AI
{
	/// <summary>
	/// The mind of a ship that no player commands. It is made of the modules its rules list: the
	/// strategy modules decide what the ship does (the first that handles a tick ends it), the
	/// comms modules answer other ships' calls (trade, crew, missions, techs, dialogue), and the
	/// tactics and targeting modules steer its attacks and weapons. It thinks once every
	/// <see cref="ShipAIRules.UpdateInterval"/> (a random time in that range) on its ship's clock.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class ShipAI
	{
		public ShipAIRules Rules { get; }
		/// <summary>
		/// The parameters of this AI (patrol radius, fleet leader ...); null when none were given.
		/// </summary>
		public AIParameters Parameters { get; set; }

		public List<AIStrategyModule> StrategyModules { get; } = new List<AIStrategyModule>();
		public List<AICommsModule> CommsModules { get; } = new List<AICommsModule>();
		public List<AITacticsModule> TacticsModules { get; } = new List<AITacticsModule>();
		public List<AITargetingModule> TargetingModules { get; } = new List<AITargetingModule>();

		/// <summary>
		/// The place the AI patrols around and measures its target ranges from. It is the ship's
		/// location when the AI is first put on a ship, unless it was set before.
		/// </summary>
		[Serialize(Optional = true)]
		public Vector2 Origin
		{
			get => _origin ?? Vector2.Zero;
			set => _origin = value;
		}

		/// <summary>
		/// The ship the AI runs; set by <see cref="Ship.AI"/>.
		/// </summary>
		public Ship Node
		{
			get => _node;
			set
			{
				if (value == _node)
					return;
				if (_node != null)
				{
					_node.Components.Remove(_ticker);
					foreach (var module in AllModules())
						module.OnDetaching(_node);
				}
				_node = value;
				if (_node != null)
				{
					if (!_origin.HasValue)
						_origin = _node.WorldLocation;
					_node.Components.Add(_ticker);
					foreach (var module in AllModules())
						module.OnAttached(_node);
				}
			}
		}

		public Ship Ship => _node;
		public SimRoot Sim => _node?.Sim;
		public GameRoot Game => Sim?.Game;

		Ship _node;
		Vector2? _origin;
		Time? _nextUpdate;
		readonly Ticker _ticker;

		public ShipAI(ShipAIRules rules, AIParameters parameters = null)
		{
			Rules = rules ?? throw new ArgumentNullException(nameof(rules));
			Parameters = parameters;
			_ticker = new Ticker(this);
			if (rules.StrategyModules != null)
				StrategyModules.AddRange(rules.StrategyModules.Select(m => m.CreateModule(parameters)));
			if (rules.CommsModules != null)
				CommsModules.AddRange(rules.CommsModules.Select(m => m.CreateModule(parameters)));
			if (rules.TacticsModules != null)
				TacticsModules.AddRange(rules.TacticsModules.Select(m => m.CreateModule(parameters)));
			if (rules.TargetingModules != null)
				TargetingModules.AddRange(rules.TargetingModules.Select(m => m.CreateModule(parameters)));
		}

		/// <summary>
		/// A copy for another ship: the same rules, a copy of the parameters, and each module's
		/// own copy.
		/// </summary>
		public virtual ShipAI Clone()
		{
			var parameters = Parameters?.Clone();
			var clone = new ShipAI(Rules, parameters);
			clone.StrategyModules.Clear();
			clone.StrategyModules.AddRange(StrategyModules.Select(m => m.Clone(parameters)));
			clone.CommsModules.Clear();
			clone.CommsModules.AddRange(CommsModules.Select(m => m.Clone(parameters)));
			clone.TacticsModules.Clear();
			clone.TacticsModules.AddRange(TacticsModules.Select(m => m.Clone(parameters)));
			clone.TargetingModules.Clear();
			clone.TargetingModules.AddRange(TargetingModules.Select(m => m.Clone(parameters)));
			clone._origin = _origin;
			return clone;
		}

		/// <summary>
		/// Adds a strategy module ahead of the others, so it decides first (a surrendering ship
		/// is given one that takes it out of the sector).
		/// </summary>
		public void AddModule(AIStrategyModule module)
		{
			if (module == null)
				throw new ArgumentNullException(nameof(module));
			StrategyModules.Insert(0, module);
			if (_node != null)
				module.OnAttached(_node);
		}

		public T GetCommsModule<T>() where T : AICommsModule
		{
			return CommsModules.OfType<T>().FirstOrDefault();
		}

		/// <summary>
		/// One think of the AI: the comms modules tick, then the strategy modules in turn until
		/// one has handled the tick.
		/// </summary>
		protected virtual void Update()
		{
			var ship = _node;
			foreach (var module in CommsModules.ToArray())
			{
				module.OnAITick(ship, this);
			}
			foreach (var module in StrategyModules.ToArray())
			{
				if (module.OnAITick(ship, this))
					break;
			}
		}

		#region Comms

		/// <summary>
		/// Ships with comms can be called.
		/// </summary>
		public bool CanBeCalledBy(Ship caller) => CommsModules.Count > 0;

		// Each question goes to the comms modules in order; the first with an answer (not null)
		// decides, and with none the answer is no.
		bool Ask(Func<AICommsModule, bool?> question)
		{
			foreach (var module in CommsModules)
			{
				bool? answer = question(module);
				if (answer.HasValue)
					return answer.Value;
			}
			return false;
		}

		public bool WillAnswerCallFrom(Ship caller) => Ask(m => m.WillAnswerCall(caller, Ship));
		public bool WillTradeWith(Ship caller) => Ask(m => m.WillTrade(caller, Ship));
		public bool WillHelpWithConstruction(Ship underConstruction) => Ask(m => m.WillHelpWithConstruction(underConstruction, Ship));
		public bool WillAllowO2Refill(CrewSoul crew) => Ask(m => m.WillAllowO2Refill(Ship, crew));
		public bool WillProvideCrew(Ship caller) => Ask(m => m.WillProvideCrew(caller, Ship));
		public bool WillProvideMissions(Ship caller) => Ask(m => m.WillProvideMissions(caller, Ship));
		public bool WillProvideTechs(Ship caller) => Ask(m => m.WillProvideTechs(caller, Ship));
		public bool WillProvideDialogue(Ship caller) => Ask(m => m.WillProvideDialogue(caller, Ship));

		/// <summary>
		/// The missions of the first comms module that provides missions to
		/// <paramref name="caller"/> (null: to anyone); null when none does.
		/// </summary>
		public MissionList GetProvidedMissions(Ship caller)
		{
			var module = CommsModules.FirstOrDefault(m => m.WillProvideMissions(caller, Ship) == true);
			return module?.GetProvidedMissions(caller, Ship);
		}

		public MissionList GetPendingMissionRewards(Ship caller = null)
		{
			var module = CommsModules.FirstOrDefault(m => m.WillProvideMissions(caller, Ship) == true);
			return module?.GetPendingMissionRewards(caller, Ship);
		}

		/// <summary>
		/// What the ship says to <paramref name="player"/>: the exchange of the first comms module
		/// that talks to it; null when none does.
		/// </summary>
		public AIDialogueModule.DialogueExchange GetDialogueExchange(Ship player)
		{
			var module = CommsModules.FirstOrDefault(m => m.WillProvideDialogue(player, Ship) == true);
			return module?.GetDialogueExchange(player, Ship);
		}

		#endregion

		#region Saving

		public void GetIntegrityHash(IntegrityHash iHash)
		{
			Rules.ID.GetHashCode().GetIntegrityHash(iHash);
			Origin.X.GetIntegrityHash(iHash);
			Origin.Y.GetIntegrityHash(iHash);
			Parameters?.GetIntegrityHash(iHash);
			foreach (var module in StrategyModules)
				module.GetIntegrityHash(iHash);
			foreach (var module in CommsModules)
				module.GetIntegrityHash(iHash);
			foreach (var module in TacticsModules)
				module.GetIntegrityHash(iHash);
			foreach (var module in TargetingModules)
				module.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Writes the AI's own serialized members and the state of each module, by place in its
		/// list; the rules and parameters come from the ship's AI type.
		/// </summary>
		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));
			writer.ReflectiveWrite(this);
			for (int i = 0; i < StrategyModules.Count; i++)
				StrategyModules[i].WriteTo(writer.GetWriterAtPath("StrategyModule" + i));
			for (int i = 0; i < CommsModules.Count; i++)
				CommsModules[i].WriteTo(writer.GetWriterAtPath("CommsModule" + i));
			for (int i = 0; i < TacticsModules.Count; i++)
				TacticsModules[i].WriteTo(writer.GetWriterAtPath("TacticsModule" + i));
			for (int i = 0; i < TargetingModules.Count; i++)
				TargetingModules[i].WriteTo(writer.GetWriterAtPath("TargetingModule" + i));
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this, false);
			for (int i = 0; i < StrategyModules.Count; i++)
				if (reader.HasValueAt("StrategyModule" + i))
					StrategyModules[i].ReadFrom(reader.GetReaderAtPath("StrategyModule" + i));
			for (int i = 0; i < CommsModules.Count; i++)
				if (reader.HasValueAt("CommsModule" + i))
					CommsModules[i].ReadFrom(reader.GetReaderAtPath("CommsModule" + i));
			for (int i = 0; i < TacticsModules.Count; i++)
				if (reader.HasValueAt("TacticsModule" + i))
					TacticsModules[i].ReadFrom(reader.GetReaderAtPath("TacticsModule" + i));
			for (int i = 0; i < TargetingModules.Count; i++)
				if (reader.HasValueAt("TargetingModule" + i))
					TargetingModules[i].ReadFrom(reader.GetReaderAtPath("TargetingModule" + i));
		}

		#endregion

		IEnumerable<AIModuleHooks> AllModules()
		{
			foreach (var m in StrategyModules)
				yield return new AIModuleHooks(m.OnAttached, m.OnDetaching);
			foreach (var m in CommsModules)
				yield return new AIModuleHooks(m.OnAttached, m.OnDetaching);
			foreach (var m in TacticsModules)
				yield return new AIModuleHooks(m.OnAttached, m.OnDetaching);
			foreach (var m in TargetingModules)
				yield return new AIModuleHooks(m.OnAttached, m.OnDetaching);
		}

		readonly record struct AIModuleHooks(Action<Ship> OnAttached, Action<Ship> OnDetaching);

		/// <summary>
		/// Runs the AI from its ship's scene updates when the update interval has passed.
		/// </summary>
		sealed class Ticker : SceneComponent
		{
			readonly ShipAI _ai;

			public Ticker(ShipAI ai)
			{
				_ai = ai;
			}

			protected override void Update(SceneRoot root)
			{
				var ship = _ai._node;
				if (ship == null || ship.IsDisposed || root?.Clock == null)
					return;
				Time now = root.Clock.Time;
				if (_ai._nextUpdate.HasValue && now < _ai._nextUpdate.Value)
					return;
				var interval = _ai.Rules.UpdateInterval;
				_ai._nextUpdate = now + (Time)ship.Rand.Single(interval.Min, interval.Max);
				_ai.Update();
			}
		}
	}
}
