/*
 * Selection state for placing, renaming and deleting custom map markers, plus the three networked
 * inputs it sends. Input reads the cursor each frame: a click on empty space creates a marker, a
 * click on an existing marker renames it, and releasing alt-click deletes it. Create and rename
 * await a text dialog and only enqueue an input if the player confirms, so the sim changes only
 * when NetManager runs that input. Rename and delete check that the target is still a custom
 * marker doodad, so an ID that now points at another doodad or at nothing is ignored.
 */
using System;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.SelectionStates;
using Garvetix.Generators.Simulation;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.Career.Missions.Objectives;
using Garvetix.Simulation.Doodads;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Dialogs;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Career;

internal class PlaceCustomMarkerState : BaseSelectionState
{
	/// <summary>
	/// Adds a custom marker doodad at Location with the given name when run.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "CreateCustomMarker")]
	public class MPCreateCustomMarkerInput : MPInput
	{
		[Serialize]
		public Vector2 Location { get; private set; }

		[Serialize]
		public string CustomName { get; private set; }

		public MPCreateCustomMarkerInput(Vector2 loc, string customName)
		{
			Location = loc;
			CustomName = customName;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// Rules come from the career mode's custom marker doodad type, the same type the
			// rename and delete inputs check for.
			POIDoodadRules rules = (POIDoodadRules)GameApp.Rules.GetDoodadRules(GameApp.Rules.CareerMode.CustomMarkerDoodad);
			POIDoodad doodad = new POIDoodad(rules, Location, new POIDoodadRules.Parameters(), default(ObjectID), null, null, null)
			{
				CustomName = CustomName
			};
			game.Sim.Doodads.Add(doodad);
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "RenameCustomMarker")]
	public class MPRenameCustomMarkerInput : MPInput
	{
		[Serialize]
		public ObjectID DoodadID { get; private set; }

		[Serialize]
		public string CustomName { get; private set; }

		public MPRenameCustomMarkerInput(ObjectID doodadID, string customName)
		{
			DoodadID = doodadID;
			CustomName = customName;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// The as cast yields null when the ID resolves to a doodad that is not a POIDoodad.
			POIDoodad doodad = game.Sim.Doodads[DoodadID] as POIDoodad;
			if (doodad != null && doodad.Rules.ID == GameApp.Rules.CareerMode.CustomMarkerDoodad)
			{
				doodad.CustomName = CustomName;
			}
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "DeleteCustomMarker")]
	public class MPDeleteCustomMarkerInput : MPInput
	{
		[Serialize]
		public ObjectID DoodadID { get; private set; }

		public MPDeleteCustomMarkerInput(ObjectID doodadID)
		{
			DoodadID = doodadID;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			POIDoodad doodad = game.Sim.Doodads[DoodadID] as POIDoodad;
			if (doodad != null && doodad.Rules.ID == GameApp.Rules.CareerMode.CustomMarkerDoodad)
			{
				game.Sim.Doodads.Remove(doodad, true);
			}
		}
	}

	/// <summary>
	/// Static, so every instance shares the last name the player typed and offers it as a default.
	/// </summary>
	private static string s_lastMarkerName;

	/// <summary>
	/// True while a name dialog is being awaited.
	/// </summary>
	private bool _dialogOpen;

	public POIDoodadRules Rules { get; }

	public PlaceCustomMarkerState(GameRoot game)
		: base(game)
	{
		Rules = (POIDoodadRules)GameApp.Rules.GetDoodadRules(GameApp.Rules.CareerMode.CustomMarkerDoodad);
	}

	public override void Input()
	{
		// A marker under the cursor takes precedence, so a click there renames rather than
		// creates.
		POIDoodad customMarkerUnderCursor = GetCustomMarkerUnderCursor();
		if (customMarkerUnderCursor == null)
		{
			if (Inputs.General.UIClick.WasPressed)
			{
				OnCreateMarker();
			}
		}
		else if (Inputs.General.UIClick.WasPressed)
		{
			OnRenameMarker(customMarkerUnderCursor);
		}
		else if (Inputs.General.UIAltClick.WasReleased)
		{
			OnDeleteMarker(customMarkerUnderCursor);
		}
	}

	private POIDoodad GetCustomMarkerUnderCursor()
	{
		POIDoodad doodad = Game.Gui.GetMouseOverIndicatorPOIDoodad();
		if (doodad != null && doodad.Rules.ID == GameApp.Rules.CareerMode.CustomMarkerDoodad)
		{
			return doodad;
		}
		return null;
	}

	/// <summary>
	/// Name fallback order: the plain name of a ship the local player can see under the cursor,
	/// then the last typed name, then the rules' description text.
	/// </summary>
	private string GetDefaultMarkerName(Vector2 worldMouseLoc)
	{
		string plainShipName = Sim.Ships.FindUnderPoint(worldMouseLoc, usePhysicsLocation: false, (Ship s) => s.IsWithinSightOfLocalPlayer)?.Metadata.PlainShipName ?? s_lastMarkerName ?? Rules.DescriptionKey?.Text;
		if (plainShipName == null)
		{
			return null;
		}
		return plainShipName;
	}

	private async void OnCreateMarker()
	{
		// The location is taken before the await, so the marker lands where the player clicked
		// even if the mouse moves while the dialog is open.
		Vector2 loc = Sim.WorldMouseLoc;
		_dialogOpen = true;
		string defaultName = GetDefaultMarkerName(loc);
		string markerName = await TwoButtonTextEntryDialog.Show(Strings.GetText("CareerMode/CustomMarkerName"), defaultName);
		_dialogOpen = false;
		// A null result is treated as cancelling the dialog, and nothing is sent.
		if (markerName != null)
		{
			// Only a name the player changed is remembered, so suggested ship names do not become
			// the stored default.
			if (markerName != defaultName)
			{
				s_lastMarkerName = markerName;
			}
			Game.NetManager.EnqueueInput(new MPCreateCustomMarkerInput(loc, markerName));
			// Holding the append-selection modifier keeps the current selection; otherwise it is
			// cleared.
			if (!Inputs.Game.AppendSelection)
			{
				Game.Gui.StateSelectionManager.ClearSelected();
			}
		}
	}

	private async void OnRenameMarker(POIDoodad doodad)
	{
		_dialogOpen = true;
		string title = Strings.GetText("CareerMode/CustomMarkerName");
		// An unnamed marker shows the rules' description text as its current name.
		string currentName = doodad.CustomName ?? Rules.DescriptionKey?.Text;
		string newName = await TwoButtonTextEntryDialog.Show(title, currentName);
		_dialogOpen = false;
		if (newName != null)
		{
			Game.NetManager.EnqueueInput(new MPRenameCustomMarkerInput(doodad.UniqueID, newName));
			if (!Inputs.Game.AppendSelection)
			{
				Game.Gui.StateSelectionManager.ClearSelected();
			}
		}
	}

	private void OnDeleteMarker(POIDoodad doodad)
	{
		Game.NetManager.EnqueueInput(new MPDeleteCustomMarkerInput(doodad.UniqueID));
		if (!Inputs.Game.AppendSelection)
		{
			Game.Gui.StateSelectionManager.ClearSelected();
		}
	}
}
