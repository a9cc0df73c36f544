/*
 * Tracks which ships' parts, doors and toggle choices are still locked behind career techs, and
 * which techs have been unlocked. The constructor fills the locked sets from the rules: every part
 * and door keyed in TechsByPart and TechsByDoor, and every toggle choice that any tech lists.
 * UnlockTech removes a tech's items from those sets, raises TechUnlocked and flags the blueprints
 * of human player ships for a validity update. ReadFrom replays saved tech IDs through UnlockTech,
 * and WriteTo saves the unlocked set.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling.Collections;
using Halfling.Serialization.Generic;

namespace Garvetix.Modes.Career.TechTree
{
	class TechManager
	{
		public CareerModeRules Rules => GameApp.Rules.CareerMode;

		public GameRoot Game { get; }
		public SimRoot Sim => Game.Sim;

		public event EventHandler<ID<TechRules>> TechUnlocked;

		// Anything not in the set is either not in the tech tree, or already unlocked.
		private readonly HashSet<ID<PartRules>> _lockedParts = new HashSet<ID<PartRules>>();
		private readonly HashSet<ID<DoorRules>> _lockedDoors = new HashSet<ID<DoorRules>>();
		private readonly HashSet<(ID<PartToggleGuiRules> toggleID, int choice)> _lockedToggleChoices = new HashSet<(ID<PartToggleGuiRules> toggleID, int choice)>();
		private readonly HashSet<ID<TechRules>> _unlockedTechs = new HashSet<ID<TechRules>>();

		public TechManager(GameRoot game)
		{
			Game = game ?? throw new ArgumentNullException(nameof(game));

			_lockedParts.AddRange(Rules.TechsByPart.Keys);
			_lockedDoors.AddRange(Rules.TechsByDoor.Keys);
			foreach(var tech in Rules.Techs)
			{
				if(tech.ToggleChoicesUnlocked is not null)
					foreach(var pair in tech.ToggleChoicesUnlocked)
						_lockedToggleChoices.Add(pair);
			}
		}

		public bool IsPartLocked(ID<PartRules> part)
		{
			return _lockedParts.Contains(part);
		}

		public bool IsDoorLocked(ID<DoorRules> door)
		{
			return _lockedDoors.Contains(door);
		}

		public bool IsToggleChoiceLocked(ID<PartToggleGuiRules> toggleID, int choice)
		{
			return _lockedToggleChoices.Contains((toggleID, choice));
		}

		public bool IsTechUnlocked(ID<TechRules> tech)
		{
			return _unlockedTechs.Contains(tech);
		}

		public void UnlockTech(ID<TechRules> tech)
		{
			TechRules techRules;
			// HashSet.Add returns false for a tech that is already unlocked, so unlocking it again
			// does nothing: no sets change, no event is raised and no ships are flagged. The set
			// stores techRules.ID from the rules entry, not the argument that was passed in.
			if(Rules.TechsByID.TryGetValue(tech, out techRules) && techRules is not null && _unlockedTechs.Add(techRules.ID))
			{
				if(techRules.PartsUnlocked is not null)
					_lockedParts.RemoveRange(techRules.PartsUnlocked);
				if(techRules.DoorsUnlocked is not null)
					_lockedDoors.RemoveRange(techRules.DoorsUnlocked);
				if (techRules.ToggleChoicesUnlocked is not null)
					_lockedToggleChoices.RemoveRange(techRules.ToggleChoicesUnlocked);
				TechUnlocked?.Invoke(this, techRules.ID);
				
				if (Sim is not null)
				{
					// We existed before this tech was unlocked, so we might have locked parts. Update their validity.
					foreach(var ship in Sim.Ships.HumanPlayerShips)
					{
						ship.BlueprintParts.FlagAllForValidityUpdate();
						ship.BlueprintDoors.FlagAllForValidityUpdate();
					}
				}
			}
		}

		public bool HasPrerequisites(TechRules tech)
		{
			if(tech == null)
				throw new ArgumentNullException(nameof(tech));

			// A null or empty Prerequisites set counts as met. The method returns false at the
			// first prerequisite that is not yet unlocked.
			if (tech.Prerequisites is not null)
				foreach(var prereq in tech.Prerequisites)
					if(!IsTechUnlocked(prereq))
						return false;
			return true;
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			if(reader == null)
				throw new ArgumentNullException(nameof(reader));

			if(reader.HasValueAt("UnlockedTechs"))
			{
				var unlocked = reader.ReadFromPath<HashSet<ID<TechRules>>>("UnlockedTechs");
				foreach(var tech in unlocked)
				{
					// Saved IDs that no longer exist in the rules are skipped instead of failing
					// the load.
					if(Rules.TechsByID.ContainsKey(tech))
						UnlockTech(tech);
					
					// Techs that TechUpgrades lists for a saved ID are unlocked as well. This
					// happens even when the saved ID itself is not in TechsByID. Any of them that
					// are already unlocked are ignored by UnlockTech.
					if(Rules.TechUpgrades.TryGetValue(tech, out var upgrades))
					{
						foreach(var upgrade in upgrades)
							UnlockTech(upgrade.ID);
					}
				}
			}
		}

		public void WriteTo(GenericSerialWriter writer)
		{
			if(writer == null)
				throw new ArgumentNullException(nameof(writer));

			// Only the IDs taken from the rules entries are written, because UnlockTech adds
			// nothing else to the set.
			writer.WriteToPath("UnlockedTechs", _unlockedTechs);
		}
	}
}
