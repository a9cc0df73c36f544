/*
 * Decides, for each AI ship in career mode, whether it hails nearby human players, and what
 * surrender exchange it shows when a player opens comms with it. Four surrender dispositions are
 * rolled once, on the first tick, from a generator seeded by the ship's unique ID, and they are
 * kept in serialized state. OnAITick uses the offering and demanding flags to hail enemy human
 * ships that are within their own comms radius. After the tick in which it first hails, it clears
 * those flags. When a player calls, GetDialogueExchange uses the surrendering and accepting flags
 * to build a cached two-button exchange. The first button enqueues a multiplayer surrender input
 * and the second declines.
 */
using Garvetix.Localization;
using Garvetix.Modes.Career;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.AI.CommsModules
{
	[ReflectiveSerialization(Explicit = true)]
	internal class AIDialogueModule : AICommsModule
	{
		/// <summary>
		/// This is the text and buttons the comms UI shows. GetSurrenderDialogue rewrites a single
		/// cached instance of it in place.
		/// </summary>
		public class DialogueExchange
		{
			public string PrimaryDialogue { get; set; } = "";

			public List<DialogueButton> Buttons { get; set; } = new List<DialogueButton>();
		}

		/// <summary>
		/// A single choice in an exchange. OnClick carries its action, and in this class
		/// CloseOnClick is set only on the decline button.
		/// </summary>
		public class DialogueButton
		{
			public string Text { get; set; } = "";

			public string? Tooltip { get; set; }

			public EventHandler<EventArgs>? OnClick { get; set; }

			public bool CloseOnClick;
		}

		public AIDialogueModuleRules Rules { get; }

		/// <summary>
		/// This is read from the global game rules on each access, not from Rules.
		/// </summary>
		public DialogueRules DialogueRules => GameApp.Rules.CareerMode.Dialogue;

		/// <summary>
		/// Read by GetDialogueExchange, and it also gates the offering flag in FillWillingToValues.
		/// </summary>
		[Serialize(Optional = true)]
		public bool WouldConsiderSurrenderingToPlayer { get; set; }

		[Serialize(Optional = true)]
		public bool WouldConsiderAcceptingSurrenderFromPlayer { get; set; }

		/// <summary>
		/// This can be true only when the ship would also accept a player's surrender. It is
		/// cleared on this ship after any hail, and on nearby teammates after a demand.
		/// </summary>
		[Serialize(Optional = true)]
		public bool WouldConsiderDemandingSurrender { get; set; }

		/// <summary>
		/// This can be true only when the ship would also surrender to a player. It is cleared
		/// after any hail.
		/// </summary>
		[Serialize(Optional = true)]
		public bool WouldConsiderOfferingSurrender { get; set; }

		[Serialize(Optional = true)]
		public float ValueRatioDifferenceToSurrender { get; set; }

		/// <summary>
		/// It is serialized with the flags, so a loaded ship keeps its dispositions and does not
		/// roll them again.
		/// </summary>
		[Serialize(Optional = true)]
		private bool _surrenderConsiderationsSet;

		/// <summary>
		/// Not serialized. Each call returns this same instance, so anyone holding an earlier
		/// result sees later rewrites.
		/// </summary>
		private DialogueExchange? _currentDialogue;

		public AIDialogueModule(AIDialogueModuleRules rules)
		{
			if (rules == null)
			{
				throw new ArgumentNullException("rules");
			}
			Rules = rules;
		}

		public override void OnAITick(Ship ship, ShipAI ai)
		{
			// Rolling happens here rather than in the constructor because the roll needs the
			// ship's unique ID and the ShipAI parameters.
			if (!_surrenderConsiderationsSet)
			{
				FillWillingToValues(ship, ai);
			}
			// Outside career mode there is nothing to do, and the same applies while this ship
			// already has an entry in OpenComms.
			if (!(ship.Sim?.Mode is CareerSimModeManager careerSimModeManager) || careerSimModeManager.OpenComms.ContainsKey(ship))
			{
				return;
			}
			// Gathers same-team ships within SurrenderAreaCheckRadius. They choose the dialogue
			// leader, and after a demand they lose their own demand flag.
			Circle circle = new Circle(ship.DetWorldCenter, careerSimModeManager.Rules.Dialogue.SurrenderAreaCheckRadius);
			using TempList<Ship> nearbyTeammates = TempList<Ship>.Alloc();
			ship.Sim.Ships.DetFindIntersectingWith(circle, nearbyTeammates, true, false, (Ship s) => s.Metadata.Team == ship.Metadata.Team);
			bool shouldStopDialogue = false;
			using TempHashSet<int> hailedPlayers = TempHashSet<int>.Alloc();
			foreach (Ship humanPlayerSignificantShip in careerSimModeManager.Sim.Ships.HumanPlayerSignificantShips)
			{
				// A human ship is skipped if it is not an enemy, if its player was already hailed
				// this tick, or if it is beyond its own comms radius. Squared distances are
				// compared, so no square root is needed. Example: a radius of 100 and a distance
				// of 120 give 14400 > 10000, so that ship is skipped.
				if (!careerSimModeManager.AreEnemies(ship.Metadata.PlayerIndex, humanPlayerSignificantShip.Metadata.PlayerIndex) || hailedPlayers.Contains(humanPlayerSignificantShip.Metadata.PlayerIndex) || humanPlayerSignificantShip.DetWorldCenter.DistanceSquaredTo(ship.DetWorldCenter) > humanPlayerSignificantShip.Sensors.CommsRadius.Squared())
				{
					continue;
				}
				// When the mode names no leader, this ship leads itself.
				Ship dialogueLeader = careerSimModeManager.GetDialogueLeaderAgainstPlayer(ship, nearbyTeammates) ?? ship;
				// Offering this ship's surrender is checked first and does not require leadership.
				// It needs a price for this ship surrendering to that player.
				if (WouldConsiderOfferingSurrender && careerSimModeManager.GetSurrenderForPrice(ship, humanPlayerSignificantShip).HasValue)
				{
					AIHailPlayer(ship, humanPlayerSignificantShip);
					hailedPlayers.Add(humanPlayerSignificantShip.Metadata.PlayerIndex);
				}
				else if (dialogueLeader == ship && WouldConsiderDemandingSurrender && careerSimModeManager.GetSurrenderForPrice(humanPlayerSignificantShip, ship, out var isSuppressed).HasValue && !isSuppressed)
				{
					// Only the leader demands, and only when the price is present and not
					// suppressed. The shouldStopDialogue flag then triggers the clearing of
					// teammates' flags below.
					AIHailPlayer(ship, humanPlayerSignificantShip);
					shouldStopDialogue = true;
					hailedPlayers.Add(humanPlayerSignificantShip.Metadata.PlayerIndex);
				}
			}
			// If no hail was sent, both flags stay set, so the checks run again on the next tick.
			if (hailedPlayers.Count <= 0)
			{
				return;
			}
			// Any hail clears both hail flags on this ship. FillWillingToValues does not run
			// again, so this ship starts no further hails.
			WouldConsiderOfferingSurrender = false;
			WouldConsiderDemandingSurrender = false;
			if (!shouldStopDialogue)
			{
				return;
			}
			// After a demand, nearby teammates drop their demand flag, so the group sends a single
			// demand instead of one per ship.
			foreach (Ship teammate in nearbyTeammates)
			{
				if (teammate.AI?.GetCommsModule<AIDialogueModule>() is AIDialogueModule otherModule)
				{
					otherModule.WouldConsiderDemandingSurrender = false;
				}
			}
		}

		public override bool? WillProvideDialogue(Ship caller, Ship callee)
		{
			// The full exchange is built only to test it for null, and doing so also rewrites the
			// cached instance.
			return GetDialogueExchange(caller, callee) != null;
		}

		/// <summary>
		/// The surrender the hail checks for: this ship's own, at its price, while it would still
		/// surrender to the player, or else the player's, while it would still accept it.
		/// </summary>
		public override DialogueExchange GetDialogueExchange(Ship player, Ship aiShip)
		{
			// Outside career mode there is no surrender to offer.
			if (!(aiShip.Sim?.Mode is CareerSimModeManager simMode))
			{
				return null;
			}
			// The AI's own surrender wins. The player's surrender is offered only when the first
			// check fails.
			if (WouldConsiderSurrenderingToPlayer && simMode.GetSurrenderForPrice(aiShip, player) is int aiPrice)
			{
				return GetSurrenderDialogue(simMode, player, aiShip, false, aiPrice);
			}
			if (WouldConsiderAcceptingSurrenderFromPlayer && simMode.GetSurrenderForPrice(player, aiShip) is int playerPrice)
			{
				return GetSurrenderDialogue(simMode, player, aiShip, true, playerPrice);
			}
			return null;
		}

		private DialogueExchange GetSurrenderDialogue(CareerSimModeManager simMode, Ship player, Ship ai, bool playerSurrendering, int surrenderPrice)
		{
			if (_currentDialogue == null)
			{
				_currentDialogue = new DialogueExchange();
			}
			// Buttons are filled by index, and the list grows only when it is too short, so the
			// cached list is reused. buttonCount counts the buttons in use, so any extras are
			// trimmed at the end.
			int buttonCount = 0;
			if (_currentDialogue.Buttons.Count <= buttonCount)
			{
				_currentDialogue.Buttons.Add(new DialogueButton());
			}
			buttonCount++;
			if (playerSurrendering)
			{
				// If the player is wanted by the AI's player, the bounty versions of the text and
				// tooltip are used. When a faction is found for the AI's player, its icon and name
				// are added.
				bool isWanted = simMode.Wanted.IsPlayerWantedBy(player.Metadata.PlayerIndex, ai.Metadata.PlayerIndex);
				string factionText = "";
				if (Factions.FactionRules.GetFaction(ai.Metadata.PlayerIndex) is Factions.FactionRules factionRules)
				{
					factionText = $"{factionRules.TextIconXml}<s16><gray>{factionRules.NameKey}</gray></s16>";
				}
				_currentDialogue.PrimaryDialogue = (isWanted ? Strings.FormatText("Dialogue/Surrender/PlayerSurrenderPayBountyDialogue", ai.Name, surrenderPrice, factionText) : Strings.FormatText("Dialogue/Surrender/PlayerSurrenderDialogue", ai.Name, surrenderPrice));
				_currentDialogue.Buttons[0].Text = Strings.FormatText("Dialogue/Surrender/PlayerSurrender");
				_currentDialogue.Buttons[0].Tooltip = (isWanted ? Strings.FormatText("Dialogue/Surrender/PlayerSurrenderPayBountyTip", surrenderPrice, factionText) : Strings.FormatText("Dialogue/Surrender/PlayerSurrenderTip", surrenderPrice));
			}
			else
			{
				_currentDialogue.PrimaryDialogue = Strings.FormatText("Dialogue/Surrender/AISurrenderDialogue", ai.Name, surrenderPrice);
				_currentDialogue.Buttons[0].Text = Strings.FormatText("Dialogue/Surrender/AISurrender");
				_currentDialogue.Buttons[0].Tooltip = Strings.FormatText("Dialogue/Surrender/AISurrenderTip", surrenderPrice);
			}
			// The click handler captures these locals and the price, then sends the surrender
			// through the multiplayer input queue instead of applying it directly.
			Ship surendererShip = (playerSurrendering ? player : ai);
			Ship surrenderingToShip = (playerSurrendering ? ai : player);
			_currentDialogue.Buttons[0].OnClick = delegate
			{
				ShipSurrendered(surendererShip, surrenderingToShip, surrenderPrice);
			};
			if (_currentDialogue.Buttons.Count <= buttonCount)
			{
				_currentDialogue.Buttons.Add(new DialogueButton());
			}
			buttonCount++;
			_currentDialogue.Buttons[1].Text = (playerSurrendering ? Strings.FormatText("Dialogue/Surrender/DeclinePlayerSurrender") : Strings.FormatText("Dialogue/Surrender/DeclineAISurrender"));
			_currentDialogue.Buttons[1].Tooltip = (playerSurrendering ? Strings.FormatText("Dialogue/Surrender/DeclinePlayerSurrenderTip") : Strings.FormatText("Dialogue/Surrender/DeclineAISurrenderTip"));
			// In this method the decline button gets no OnClick, so clicking it only closes the
			// dialogue.
			_currentDialogue.Buttons[1].CloseOnClick = true;
			// Removes buttons left over from a longer exchange. With two in use, a list of three
			// loses its last button.
			if (_currentDialogue.Buttons.Count > buttonCount)
			{
				_currentDialogue.Buttons.RemoveRange(buttonCount, _currentDialogue.Buttons.Count - buttonCount);
			}
			return _currentDialogue;
		}

		public override AICommsModule Clone(AIParameters parameters)
		{
			// The clone shares only the rules object. Its dispositions start unrolled and are
			// rolled on its first tick.
			return new AIDialogueModule(Rules);
		}

		public float GetChanceToSurrenderToPlayer(ShipAI ai)
		{
			// Per-ship AI parameters override the rules' default chance whenever the parameters
			// exist.
			return ai.Parameters?.ChanceToConsiderSurrenderingToPlayer ?? Rules.DefaultChanceToConsiderSurrenderingToPlayer;
		}

		private void FillWillingToValues(Ship aiShip, ShipAI ai)
		{
			// A value is drawn only when its chance is above zero, and for offering and demanding
			// only when the prerequisite flag is set. Which random value each later roll receives
			// therefore depends on the earlier outcomes.
			Rand fastRand = new FastRand((uint)aiShip.UniqueID);
			float chanceToSurrenderToPlayer = GetChanceToSurrenderToPlayer(ai);
			// Example: a chance of 0.25 and a draw of 0.2 set the flag, while a draw of 0.3 does
			// not. A chance of 0 leaves the flag false without drawing.
			WouldConsiderSurrenderingToPlayer = chanceToSurrenderToPlayer > 0f && fastRand.Single() <= chanceToSurrenderToPlayer;
			WouldConsiderAcceptingSurrenderFromPlayer = Rules.ChanceToConsiderAcceptingSurrenderFromPlayer > 0f && fastRand.Single() <= Rules.ChanceToConsiderAcceptingSurrenderFromPlayer;
			// Offering requires willingness to surrender, and demanding requires willingness to
			// accept, so a hail flag can never be set without its prerequisite.
			WouldConsiderOfferingSurrender = WouldConsiderSurrenderingToPlayer && Rules.ChanceToConsiderOfferingSurrender > 0f && fastRand.Single() <= Rules.ChanceToConsiderOfferingSurrender;
			WouldConsiderDemandingSurrender = WouldConsiderAcceptingSurrenderFromPlayer && Rules.ChanceToConsiderDemandingSurrender > 0f && fastRand.Single() <= Rules.ChanceToConsiderDemandingSurrender;
			ValueRatioDifferenceToSurrender = fastRand.Single(Rules.ValueRatioDifferenceRangeToSurrender);
			_surrenderConsiderationsSet = true;
		}

		private void ShipSurrendered(Ship surendererShip, Ship surrenderingToShip, int cost)
		{
			surendererShip.Game.NetManager.EnqueueInput(new MPShipSurrenderedInput(surendererShip, surrenderingToShip, cost));
		}

		private void AIHailPlayer(Ship ship, Ship playerShip)
		{
			((CareerSimModeManager)ship.Sim.Mode).AIHailPlayer(ship, playerShip);
		}
	}
}
