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
			POIDoodadRules rules = (POIDoodadRules)GameApp.Rules.GetDoodadRules(GameApp.Rules.CareerMode.CustomMarkerDoodad);
			POIDoodad doodad = new POIDoodad(rules, Location, new POIDoodadRules.Parameters(), default(ObjectID), (ObjectID?)null, null, null)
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

	private static string s_lastMarkerName;

	private bool _dialogOpen;

	public POIDoodadRules Rules { get; }

	public PlaceCustomMarkerState(GameRoot game)
		: base(game)
	{
		Rules = (POIDoodadRules)GameApp.Rules.GetDoodadRules(GameApp.Rules.CareerMode.CustomMarkerDoodad);
	}

	public override void Input()
	{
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
		Vector2 loc = Sim.WorldMouseLoc;
		_dialogOpen = true;
		string text = GetDefaultMarkerName(loc);
		string text2 = await TwoButtonTextEntryDialog.Show(Strings.GetText("CareerMode/CustomMarkerName"), text);
		_dialogOpen = false;
		if (text2 != null)
		{
			if (text2 != text)
			{
				s_lastMarkerName = text2;
			}
			Game.NetManager.EnqueueInput(new MPCreateCustomMarkerInput(loc, text2));
			if (!Inputs.Game.AppendSelection)
			{
				Game.Gui.StateSelectionManager.ClearSelected();
			}
		}
	}

	private async void OnRenameMarker(POIDoodad doodad)
	{
		_dialogOpen = true;
		string text = Strings.GetText("CareerMode/CustomMarkerName");
		string text2 = doodad.CustomName ?? Rules.DescriptionKey?.Text;
		string text3 = await TwoButtonTextEntryDialog.Show(text, text2);
		_dialogOpen = false;
		if (text3 != null)
		{
			Game.NetManager.EnqueueInput(new MPRenameCustomMarkerInput(doodad.UniqueID, text3));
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
