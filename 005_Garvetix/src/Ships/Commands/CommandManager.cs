/*
 * Keeps a ship's ordered command queue, where each command carries two flags: confirmed (its
 * effects are active, it is hashed, serialized and executed) and displayed (drawn and editable).
 * The insert and remove methods keep the list and the ID dictionary in step and call the
 * ICommandMembers hooks in a fixed order. Each fixed update drops invalid or finished commands and
 * lets the current confirmed command update or replace itself, while a separate proxy component
 * sets thrusters from that command or a null command. Command execution needs at least one
 * operational command provider, and gaining the first or losing the last raises an event. Player
 * edits to displayed commands go out as multiplayer inputs rather than changing the queue
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Ships.Parts.Commands;
using Garvetix.Simulation;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Commands
{
	partial class CommandManager : ShipComponent, CommandProvider.ICommandManagerMembers, IEnumerable<Command>
	{
		/// <summary>
		/// Hooks the manager drives on each command; every queued command is cast to this
		/// interface, so a Command that does not implement it throws InvalidCastException on
		/// insert, remove or flag change.
		/// </summary>
		public interface ICommandMembers
		{
			bool IsConfirmed { get; set; }
			bool IsDisplayed { get; set; }
			void Enqueued();
			void Dequeued();
			void EffectsActivated();
			void EffectsDeactivated();
		}
		
		/// <summary>
		/// Queue order is execution order: the first confirmed entry is the current command, and
		/// EnqueueCommand keeps confirmed entries ahead of the unconfirmed tail.
		/// </summary>
		private readonly List<Command> _commands = new List<Command>();
		/// <summary>
		/// Keyed by UniqueID; Dictionary.Add throws on a duplicate, so a command or ID cannot be
		/// queued twice.
		/// </summary>
		private readonly Dictionary<CommandID, Command> _commandsByID = new Dictionary<CommandID, Command>();
		private readonly HashSet<CommandProvider> _commandProviders = new HashSet<CommandProvider>();
		/// <summary>
		/// Subset of the registered providers that are operational; its count alone decides
		/// CanExecuteCommands and when the gain and loss events fire.
		/// </summary>
		private readonly HashSet<CommandProvider> _operationalCommandProviders = new HashSet<CommandProvider>();
		/// <summary>
		/// Drives thrusters whenever there is no valid current confirmed command.
		/// </summary>
		private readonly NullCommand _nullCommand;
		/// <summary>
		/// Written only while null, so several part changes in a row keep the first local center
		/// seen.
		/// </summary>
		private Vector2? _prevShipLocalCenter;
		
		public event EventHandler<EventArgs> CommandExecutionGained;
		public event EventHandler<EventArgs> CommandExecutionLost;
		
		public int Count
		{
			get { return _commands.Count; }
		}
		
		public int ConfirmedCount
		{
			// Scans the whole list on each call; the same holds for the other confirmed and
			// displayed queries below.
			get { return _commands.Count(c => c.IsConfirmed); }
		}
		
		public int DisplayedCount
		{
			get { return _commands.Count(c => c.IsDisplayed); }
		}
		
		public Command this[int index]
		{
			get { return _commands[index]; }
		}
		
		public Command this[CommandID id]
		{
			get
			{
				// Unknown IDs yield null here, whereas RemoveCommand(CommandID) throws
				// KeyNotFoundException.
				Command command; _commandsByID.TryGetValue(id, out command); return command;
			}
		}
		
		public Command CurConfirmedCommand
		{
			get { return _commands.FirstOrDefault(c => c.IsConfirmed); }
		}
		
		public Command CurDisplayedCommand
		{
			get { return _commands.FirstOrDefault(c => c.IsDisplayed); }
		}
		
		public Command LastConfirmedCommand
		{
			get { return _commands.LastOrDefault(c => c.IsConfirmed); }
		}
		
		public Command LastDisplayedCommand
		{
			get { return _commands.LastOrDefault(c => c.IsDisplayed); }
		}
		
		public IEnumerable<Command> ConfirmedCommands
		{
			get { return _commands.Where(c => c.IsConfirmed); }
		}
		
		public IEnumerable<Command> DisplayedCommands
		{
			get { return _commands.Where(c => c.IsDisplayed); }
		}
		
		/// <summary>
		/// With no pending command this is just the displayed queue; with one, the pending command
		/// is shown after the queue when append is held, or alone as a replacement preview.
		/// </summary>
		public IEnumerable<Command> DisplayedCommandsWithPending
		{
			get
			{
				Command pendingCommand;
				if (!Sim.PlayerInput.PendingCommands.TryGetValue(Ship, out pendingCommand))
				{
					foreach (var command in _commands)
					{
						if (command.IsDisplayed)
							yield return command;
					}
					yield break;
				}
				
				if (Inputs.Game.AppendSelection)
				{
					foreach (var command in _commands)
					{
						if (command.IsDisplayed)
							yield return command;
					}
				}
				
				yield return pendingCommand;
			}
		}
		
		/// <summary>
		/// Origins chain: each displayed, valid command receives the previous end point and returns
		/// its own, starting from the ship's world center, so the result is where a newly appended
		/// command would start.
		/// </summary>
		public Vector2 NextDisplayedCommandOrigin
		{
			get
			{
				Vector2 origin = Ship.WorldCenter;
				foreach (var command in _commands)
				{
					if (command.IsDisplayed && command.IsValid())
						origin = command.GetNextCommandOrigin(origin);
				}
				return origin;
			}
		}
		
		public bool CanExecuteCommands
		{
			get { return _operationalCommandProviders.Count > 0; }
		}
		
		public bool HasCommandParts
		{
			get { return _commandProviders.Count > 0; }
		}
		
		public bool IsCommandableByLocalPlayer
		{
			get { return Game != null && IsCommandableBy(Game.LocalPlayerIndex); }
		}
		
		public bool CanExecuteCommandsFromLocalPlayer
		{
			get { return Game != null && CanExecuteCommandsFrom(Game.LocalPlayerIndex); }
		}
		
		public CommandRules Rules
		{
			get { return GameApp.Rules.Commands; }
		}
		
		public CommandManager(Ship ship)
		{
			if (ship == null)
				throw new ArgumentNullException("ship");
			
			// The queue update runs in bucket -9, while thruster activation runs through a
			// separate proxy in bucket -8, so SetThrusterActivations reads whatever
			// CurConfirmedCommand is when that bucket runs.
			FixedUpdateBucket = -9;
			ship.Components.Add(new CustomFixedUpdateProxy(-8, SetThrusterActivations));
			
			_nullCommand = new NullCommand(ship);
			
			ship.Parented += OnShipParented;
			ship.Unparenting += OnShipUnparenting;
			// Leaving the parent clears the queue, so every command gets EffectsDeactivated (if
			// confirmed) and Dequeued.
			ship.Unparenting += OnUnparenting;
		}
		
		/// <summary>
		/// Hashes the count, then each confirmed command in queue order; unconfirmed commands do
		/// not affect the hash.
		/// </summary>
		public void GetIntegrityHash(IntegrityHash iHash)
		{
			ConfirmedCount.GetIntegrityHash(iHash);
			foreach (var command in ConfirmedCommands)
				command.GetIntegrityHash(iHash);
		}
		
		public Command GetConfirmedCommand(CommandID id)
		{
			var command = this[id];
			return command != null && command.IsConfirmed ? command : null;
		}
		
		public Command GetDisplayedCommand(CommandID id)
		{
			var command = this[id];
			return command != null && command.IsDisplayed ? command : null;
		}
		
		/// <summary>
		/// Confirmed commands go after the last confirmed one, ahead of any unconfirmed tail;
		/// unconfirmed ones always go at the end. Without append, only the matching group is
		/// cleared or hidden. By default (the simulation's own orders) the command replaces the
		/// confirmed queue.
		/// </summary>
		public void EnqueueCommand(Command command, bool append = false, bool confirmed = true)
		{
			if (confirmed)
			{
				if (!append)
					ClearConfirmed();
				
				// FindLastIndex gives -1 when nothing is confirmed, so the index becomes 0; with
				// [C1, C2, U1] it is 2, placing the new command between C2 and U1.
				int confirmedStartIndex = _commands.FindLastIndex(c => c.IsConfirmed) + 1;
				InsertCommand(confirmedStartIndex, command, confirmed: true);
			}
			else
			{
				if (!append)
					SetAllDisplayed(false);
				
				InsertCommand(_commands.Count, command, confirmed: false);
			}
		}
		
		/// <summary>
		/// Does not enforce the confirmed-before-unconfirmed order; callers pick the index.
		/// </summary>
		public void InsertCommand(int index, Command command, bool confirmed)
		{
			if (command == null)
				throw new ArgumentNullException("command");
			if (command.Ship != Ship)
				throw new InvalidOperationException("Cannot enqueue a command created for a different ship.");
			
			_commands.Insert(index, command);
			_commandsByID.Add(command.UniqueID, command);
			
			var isCommand = (ICommandMembers)command;
			isCommand.IsDisplayed = true; // Must be set *before* calling Enqueued!
			isCommand.Enqueued();
			
			isCommand.IsConfirmed = confirmed; // Must be set *after* calling Enqueued!
			// Effects are active only while confirmed; RemoveCommand and SetConfirmed make the
			// matching EffectsDeactivated call.
			if (confirmed)
				isCommand.EffectsActivated();
		}
		
		public void InsertCommandBefore(Command command, Command beforeCommand, bool confirmed)
		{
			if (beforeCommand == null)
				throw new ArgumentNullException("beforeCommand");
			
			int index = _commands.IndexOf(beforeCommand);
			if (index < 0)
				throw new InvalidOperationException("The specified 'beforeCommand' is not in the command queue.");
			
			InsertCommand(index, command, confirmed);
		}
		
		public void InsertCommandAfter(Command command, Command afterCommand, bool confirmed)
		{
			if (afterCommand == null)
				throw new ArgumentNullException("afterCommand");
			
			int index = _commands.IndexOf(afterCommand);
			if (index < 0)
				throw new InvalidOperationException("The specified 'afterCommand' is not in the command queue.");
			
			// When afterCommand is last, index + 1 equals Count and the command is appended.
			InsertCommand(index + 1, command, confirmed);
		}
		
		public void RemoveCommand(Command command)
		{
			if (command == null)
				throw new ArgumentNullException("command");
			
			// Mirror of InsertCommand: the command leaves both collections, then effects are
			// deactivated before Dequeued.
			_commands.Remove(command);
			_commandsByID.Remove(command.UniqueID);
			
			var isCommand = (ICommandMembers)command;
			if (command.IsConfirmed)
				isCommand.EffectsDeactivated();
			
			isCommand.Dequeued();
		}
		
		public void RemoveCommand(CommandID id)
		{
			RemoveCommand(_commandsByID[id]);
		}
		
		public void Clear()
		{
			// Walks backwards so removing an entry does not shift entries still to be visited.
			for (int i = _commands.Count - 1; i >= 0; i--)
				RemoveCommand(_commands[i]);
		}
		
		public void ClearConfirmed()
		{
			for (int i = _commands.Count - 1; i >= 0; i--)
			{
				var command = _commands[i];
				if (command.IsConfirmed)
					RemoveCommand(command);
			}
		}
		
		public void ClearDisplayed()
		{
			for (int i = _commands.Count - 1; i >= 0; i--)
			{
				var command = _commands[i];
				if (command.IsDisplayed)
					RemoveCommand(command);
			}
		}
		
		public void SetConfirmed(Command command, bool confirmed)
		{
			if (command == null)
				throw new ArgumentNullException("command");
			// Hooks fire only on a real change, so effects are never activated or deactivated
			// twice in a row.
			if (command.IsConfirmed != confirmed)
			{
				var isCommand = (ICommandMembers)command;
				isCommand.IsConfirmed = confirmed;
				if (confirmed)
					isCommand.EffectsActivated();
				else
					isCommand.EffectsDeactivated();
			}
		}
		
		/// <summary>
		/// Changes only the flag; no hooks run for display changes.
		/// </summary>
		public void SetDisplayed(Command command, bool displayed)
		{
			if (command == null)
				throw new ArgumentNullException("command");
			var isCommand = (ICommandMembers)command;
			isCommand.IsDisplayed = displayed;
		}
		
		public void SetAllConfirmed(bool confirmed)
		{
			for (int i = _commands.Count - 1; i >= 0; i--)
				SetConfirmed(_commands[i], confirmed);
		}
		
		public void SetAllDisplayed(bool displayed)
		{
			for (int i = _commands.Count - 1; i >= 0; i--)
				SetDisplayed(_commands[i], displayed);
		}
		
		public IEnumerator<Command> GetEnumerator()
		{
			return _commands.GetEnumerator();
		}
		
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
		
		public bool IsCommandableBy(int playerIndex)
		{
			// Index -1 may command any ship; otherwise only the owning player may.
			return playerIndex == -1 || playerIndex == Ship.Metadata.PlayerIndex;
		}
		
		public bool CanExecuteCommandsFrom(int playerIndex)
		{
			return CanExecuteCommands && IsCommandableBy(playerIndex);
		}
		
		public void DrawCommandUnderlays(Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool widgetMode)
		{
			Vector2 origin = Ship.WorldCenter;
			foreach (var command in _commands)
			{
				if (command.IsDisplayed && command.IsValid())
				{
					command.DrawUnderlay(origin, worldMouseLoc, cameraScale, pixelToWorldScale, widgetMode, false);
					origin = command.GetNextCommandOrigin(origin);
				}
			}
		}
		
		public void DrawCommandOverlays(Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool widgetMode)
		{
			Vector2 origin = Ship.WorldCenter;
			foreach (var command in _commands)
			{
				if (command.IsDisplayed && command.IsValid())
				{
					command.DrawOverlay(origin, worldMouseLoc, cameraScale, pixelToWorldScale, widgetMode, false);
					origin = command.GetNextCommandOrigin(origin);
				}
			}
		}
		
		public bool InputCommands(Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2? originScreenMouseLoc, float cameraScale, float pixelToWorldScale, bool widgetMode, bool appendMode, bool reacted)
		{
			// Origins are computed forward first because the input loop below runs backwards; a
			// hidden or invalid command passes its incoming origin on unchanged.
			Vector2 origin = Ship.WorldCenter;
			var origins = new Vector2[_commands.Count];
			for (int i = 0; i < _commands.Count; i++)
			{
				origins[i] = origin;
				if (_commands[i].IsDisplayed && _commands[i].IsValid())
					origin = _commands[i].GetNextCommandOrigin(origin);
			}
			// The last command gets input first, and the accumulated reacted flag tells earlier
			// commands that input was already handled.
			for (int i = _commands.Count - 1; i >= 0; i--)
			{
				var command = _commands[i];
				if (command.IsDisplayed && command.IsValid())
				{
					var input = command;
					reacted |= command.Input(origins[i], worldMouseLoc, screenMouseLoc, originScreenMouseLoc, cameraScale, pixelToWorldScale, widgetMode, appendMode, ref input, reacted);
					
					// The queue is not changed here: a removal (null) or replacement is sent
					// through the net manager so it applies through the multiplayer input path.
					if (input != command)
					{
						if (input == null)
							Game.NetManager.EnqueueInput(new MPRemoveCommandInput(command));
						else
							Game.NetManager.EnqueueInput(new MPReplaceCommandInput(command, input, true));
					}
				}
			}
			return reacted;
		}
		
		/// <summary>
		/// Returns null when no new command is wanted; otherwise builds a move, attack or follow
		/// command with a fresh local ID.
		/// </summary>
		public Command CreateCommand(CommandContext context, bool appendMode, bool isTentative, IEnumerable<Ship> skipIfInFormationWith)
		{
			if (context == null)
				return null;
			// In append mode any displayed command that already satisfies the context blocks a new
			// one; in replace mode only the current displayed one is checked.
			if (appendMode && DisplayedCommands.Any(c => c.AlreadySatisfiesContext(context)))
				return null;
			if (!appendMode && CurDisplayedCommand != null && CurDisplayedCommand.AlreadySatisfiesContext(context))
				return null;
			// A ship already following one of the ordered ships in formation keeps that order
			// instead of getting its own.
			if (skipIfInFormationWith != null && IsFollowingInFormationDisplayed(skipIfInFormationWith))
				return null;
			// Holding the invert input flips the setting: setting on and key held gives false;
			// setting off and key held gives true.
			bool collisionAvoidance = Inputs.Game.InvertCollisionAvoidance != Settings.EnableCollisionAvoidance;
			
			if (context is CommandContext.PointContext)
			{
				var pointContext = ((CommandContext.PointContext)context);
				return new MoveCommand(Ship, Game.AllocLocalCommandID(), pointContext.Location, null,
					collisionAvoidance, isTentative, false);
			}
			else if (context is CommandContext.ShipContext)
			{
				var shipContext = ((CommandContext.ShipContext)context);
				if (shipContext.Target == Ship) // Don't attack or follow ourselves
					return null;
				// Attack only when the target defaults to attack and this ship can attack it; any
				// other ship target becomes a follow.
				if (shipContext.Target.DefaultToAttack && shipContext.Target.CanBeAttackedBy(Ship, false))
				{
					return new AttackCommand(Ship, Game.AllocLocalCommandID(), shipContext.Target,
						collisionAvoidance, isTentative, false);
				}
				else
				{
					// If the target already shows a follow of this ship, a follow back would make
					// each follow the other, so none is created.
					if (shipContext.Target.Commands.DisplayedCommands.Any(c =>
						c is FollowCommand && ((FollowCommand)c).IsFollowingDisplayed(Ship)))
						return null; // Don't allow a mutual follow
					return new FollowCommand(Ship, Game.AllocLocalCommandID(), shipContext.Target,
						collisionAvoidance, isTentative);
				}
			}
			throw new NotSupportedException("Command context type '" + context.GetType().FullName + "' is not supported.");
		}
		
		public bool IsAttackingDisplayed(Ship ship)
		{
			if (ship == null)
				throw new ArgumentNullException("ship");
			var attackCmd = CurDisplayedCommand as IAttackCommand;
			return attackCmd != null && attackCmd.Target == ship;
		}
		
		public bool IsAttackingConfirmed(Ship ship)
		{
			if (ship == null)
				throw new ArgumentNullException("ship");
			var attackCmd = CurConfirmedCommand as IAttackCommand;
			return attackCmd != null && attackCmd.Target == ship;
		}
		
		public bool IsFollowingInFormationDisplayed(Ship ship)
		{
			if (ship == null)
				throw new ArgumentNullException("ship");
			var followCmd = CurDisplayedCommand as FollowCommand;
			return followCmd != null && followCmd.IsFormation && followCmd.IsFollowingDisplayed(ship);
		}
		
		public bool IsFollowingInFormationDisplayed(IEnumerable<Ship> ships)
		{
			if (ships == null)
				throw new ArgumentNullException("ships");
			var cmd = CurDisplayedCommand;
			var fc = cmd as FollowCommand;
			// True only when the current displayed command is a formation follow of at least one
			// ship in the set.
			return fc != null && fc.IsFormation && ships.Any(s => fc.IsFollowingDisplayed(s));
		}
		
		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");
			// Each loaded command is appended as confirmed, so saved order is kept and effects are
			// activated as on a live enqueue.
			var commands = reader.ReadFromPath<Command[]>("CommandQueue");
			foreach (var command in commands)
				EnqueueCommand(command, append: true, confirmed: true);
		}
		
		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");
			// Only confirmed commands are saved; displayed-only ones are dropped.
			var commands = new List<Command>(ConfirmedCommands);
			writer.WriteToPath("CommandQueue", commands);
		}
		
		void CommandProvider.ICommandManagerMembers.OnCommandProviderAdded(CommandProvider cp)
		{
			_commandProviders.Add(cp);
			// A provider already operational is counted at once, with itself as sender, before its
			// events are subscribed.
			if (cp.IsOperational)
				OnCommandProviderOperational(cp, null);
			cp.BecameOperational += OnCommandProviderOperational;
			cp.BecameNonOperational += OnCommandProviderNonOperational;
		}
		
		void CommandProvider.ICommandManagerMembers.OnCommandProviderRemoved(CommandProvider cp)
		{
			_commandProviders.Remove(cp);
			cp.BecameOperational -= OnCommandProviderOperational;
			cp.BecameNonOperational -= OnCommandProviderNonOperational;
			// A provider removed while operational is treated as going non-operational, so it
			// leaves the operational set and may raise CommandExecutionLost.
			if (cp.IsOperational)
				OnCommandProviderNonOperational(cp, null);
		}
		
		/// <param name="context">Relevant command context.</param>
		/// <param name="ships">Ships being commanded.</param>
		/// <param name="appendMode">Whether to issue as append or replace commands.</param>
		/// <param name="matchArrivalTimes">
		/// Whether to set time delays such that ships arrive at nearly the same time.
		/// </param>
		/// <param name="playSound">Whether to play the command sound.</param>
		/// <returns>
		/// A set of command data suitable for use as a <see cref="Garvetix.Game.Multiplayer.MPInputs.MPEnqueueCommandsInput"/>.
		/// </returns>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="context"/> is <c>null</c> - or - <paramref name="ships"/> is <c>null</c>.
		/// </exception>
		public static MPEnqueueCommandsInput GetGroupCommandInput(CommandContext context, IEnumerable<Ship> ships,
			bool appendMode, bool matchArrivalTimes, bool playSound)
		{
			if (context == null)
				throw new ArgumentNullException("context");
			if (ships == null)
				throw new ArgumentNullException("ships");
			
			var input = new MPEnqueueCommandsInput(appendMode, playSound);
			// Only ships able to execute commands get one, and the whole group is passed so
			// formation followers within it are skipped.
			foreach (var ship in ships.Where(s => s.Commands.CanExecuteCommands))
			{
				var command = ship.Commands.CreateCommand(context, appendMode, false, ships);
				if (command != null && command.IsValid())
					input.Commands.Add(command);
			}
			
			var pointContext = context as CommandContext.PointContext;
			if (pointContext != null)
				Command.SeparateCommands(input.Commands, pointContext.Location);
			
			if (matchArrivalTimes)
				input.MatchArrivalTimes();
			
			return input;
		}
		
		private void OnShipParented(object sender, EventArgs e)
		{
			Ship.Parts.PartsChanging += OnShipPartsChanging;
		}
		
		private void OnShipUnparenting(object sender, EventArgs e)
		{
			Ship.Parts.PartsChanging -= OnShipPartsChanging;
		}
		
		private void OnShipPartsChanging(object sender, EventArgs e)
		{
			if (_prevShipLocalCenter == null)
				_prevShipLocalCenter = Ship.Parts.LocalCenter;
		}
		
		private void OnUnparenting(object sender, EventArgs e)
		{
			Clear();
		}
		
		private void OnCommandProviderOperational(object sender, EventArgs e)
		{
			var cp = (CommandProvider)sender;
			_operationalCommandProviders.Add(cp);
			// A count of one after adding means the set just went from empty to one provider.
			if (_operationalCommandProviders.Count == 1)
			{
				if (CommandExecutionGained != null)
					CommandExecutionGained(this, EventArgs.Empty);
			}
		}
		
		private void OnCommandProviderNonOperational(object sender, EventArgs e)
		{
			var cp = (CommandProvider)sender;
			_operationalCommandProviders.Remove(cp);
			// Fires only when the last operational provider leaves.
			if (_operationalCommandProviders.Count == 0)
			{
				if (CommandExecutionLost != null)
					CommandExecutionLost(this, EventArgs.Empty);
			}
		}
		
		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			HandleShipCenterChanges();
			
			for (int i = 0; i < _commands.Count; i++)
			{
				var command = _commands[i];
				// A command is dropped when invalid, or when it is the current confirmed command,
				// is satisfied and other confirmed commands follow: with [Move A done, Move B] A
				// goes and B becomes current, but a lone finished Move A stays.
				if (!command.IsValid() ||
					(command.IsConfirmed && command == CurConfirmedCommand && ConfirmedCount > 1 && command.IsSatisfied()))
				{
					RemoveCommand(command);
					// RemoveCommand leaves IsConfirmed as it was, so this still tells whether the
					// removed command was confirmed; its revert target takes the same slot.
					if (command.IsConfirmed && command.RevertToCommand != null)
						InsertCommand(i, command.RevertToCommand, confirmed: true);
					// Steps back so index i is checked again, whether it now holds the revert
					// command or the entry that shifted down.
					i--;
				}
				else if (command.IsConfirmed)
				{
					var output = command;
					command.Update(ref output);
					if (output != command)
					{
						RemoveCommand(command);
						// The replacement takes the same slot and the loop moves on, so it is
						// first updated on the next tick.
						InsertCommand(i, output, confirmed: true);
					}
				}
			}
		}
		
		private void SetThrusterActivations(FixedUpdater fixedUpdater, SceneRoot root)
		{
			// With no operational provider no thruster activation is set at all.
			if (CanExecuteCommands)
			{
				var command = CurConfirmedCommand;
				if (command != null && command.IsValid())
					command.SetThrusterActivations();
				else
					_nullCommand.SetThrusterActivations();
			}
		}
	}
}
