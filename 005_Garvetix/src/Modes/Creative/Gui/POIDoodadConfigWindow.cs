/*
 * Provides a creative-mode window that edits one point-of-interest doodad's custom name, fog-only
 * flag and undiscovered flag. On each quick-GUI pass it reads the doodad's current values and
 * draws widgets seeded with them. When a widget returns a different value, it enqueues a
 * serializable input on the game's net manager instead of writing to the doodad. Each nested input
 * class carries the doodad's ID and the new value. Its Execute looks the doodad up again and
 * applies the value only if the doodad is still a POI doodad.
 */
using System;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling.Developer.Editing;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Serialization;
using SlColor = SixLabors.ImageSharp.Color;
using SysMath = System.Math;

namespace Garvetix.Modes.Creative.Gui
{
	internal class POIDoodadConfigWindow : QuickWindowBox
	{
		private readonly GameRoot _game;
		private readonly POIDoodad _doodad;

		/// <summary>
		/// A window of <paramref name="game"/>'s GUI that edits <paramref name="doodad"/>.
		/// </summary>
		public POIDoodadConfigWindow(GameRoot game, POIDoodad doodad)
		{
			_game = game ?? throw new ArgumentNullException(nameof(game));
			_doodad = doodad ?? throw new ArgumentNullException(nameof(doodad));
			BoundsProvider = game.Gui.RootWidget;
			// OnQuickGui is registered here and then runs on every quick-GUI pass.
			QuickWidgetManager.Callback += OnQuickGui;
		}

		private void OnQuickGui(QuickGui gui)
		{
			// When the doodad is not part of the game's current simulation, the window turns
			// itself off and draws nothing on this pass.
			if (_doodad.Sim != _game.Sim)
			{
				SelfActive = false;
				return;
			}
			gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

			using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/POIConfig/CustomName")))
			{
				// A null name is shown as an empty field. Comparing against "" keeps an unchanged
				// null name from enqueueing an input on every pass.
				string oldCustomName = _doodad.CustomName ?? "";
				string newCustomName = gui.TextEditField(TextEditField.Style.Standard, oldCustomName, QuickWidgetModifiers.BlockOtherInputWhileFocused);
				if (newCustomName != oldCustomName)
				{
					// An emptied field sends null, so a cleared name is stored as no custom name
					// rather than as an empty string.
					if (newCustomName == "")
					{
						_game.NetManager.EnqueueInput(new MPSetPOICustomNameInput(_doodad.UniqueID, null));
					}
					else
					{
						_game.NetManager.EnqueueInput(new MPSetPOICustomNameInput(_doodad.UniqueID, newCustomName));
					}
				}
			}
			
			// The checkbox appears only when the doodad has parameters. The input's Execute checks
			// this again because it runs against whatever doodad the ID resolves to at that time.
			if (_doodad.Parameters != null)
			{
				bool oldShowOnlyInFog = _doodad.Parameters.ShowOnlyInFog;
				bool newShowOnlyInFog = gui.ToggleButton(ToggleButton.Style.NormalCheckbox,
					Strings.GetText("CreativeMode/POIConfig/ShowOnlyInFog"),
					oldShowOnlyInFog);
				if (newShowOnlyInFog != oldShowOnlyInFog)
				{
					// A toggle that changed can only have flipped, so sending the negation of the
					// old value is the same as sending the new one.
					_game.NetManager.EnqueueInput(new MPSetPOIShowOnlyInFogInput(_doodad.UniqueID, !oldShowOnlyInFog));
				}
			}

			// The undiscovered checkbox is offered only for rules that define an undiscovered HUD
			// icon.
			if (_doodad.Rules.UndiscoveredHudIcon != null)
			{
				bool oldUndiscovered = _doodad.IsUndiscovered;
				bool newUndiscovered = gui.ToggleButton(ToggleButton.Style.NormalCheckbox,
					Strings.GetText("CreativeMode/POIConfig/Undiscovered"),
					oldUndiscovered);
				if (newUndiscovered != oldUndiscovered)
				{
					_game.NetManager.EnqueueInput(new MPSetPOIUndiscoveredInput(_doodad.UniqueID, !oldUndiscovered));
				}
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "SetPOICustomName")]
		public class MPSetPOICustomNameInput : MPInput
		{
			[Serialize] public ObjectID DoodadID { get; private set; }
			/// <summary>
			/// The nullable serializer lets a null name travel in the input, which is how a cleared
			/// name reaches Execute.
			/// </summary>
			[Serialize(OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer),
				OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
			public string CustomName { get; private set; }

			public MPSetPOICustomNameInput(ObjectID doodadID, string customName)
			{
				DoodadID = doodadID;
				CustomName = customName;
			}
			
			public override void Execute(GameRoot game, int playerIndex, Halfling.Network.MessengerID playerID, bool force = false)
			{
				if (game.Sim.Doodads[DoodadID] is POIDoodad doodad)
				{
					doodad.CustomName = CustomName;
				}
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "SetPOIShowOnlyInFog")]
		public class MPSetPOIShowOnlyInFogInput : MPInput
		{
			[Serialize] public ObjectID DoodadID { get; private set; }
			[Serialize] public bool ShowOnlyInFog { get; private set; }

			public MPSetPOIShowOnlyInFogInput(ObjectID doodadID, bool showOnlyInFog)
			{
				DoodadID = doodadID;
				ShowOnlyInFog = showOnlyInFog;
			}

			public override void Execute(GameRoot game, int playerIndex, Halfling.Network.MessengerID playerID, bool force = false)
			{
				if (game.Sim.Doodads[DoodadID] is POIDoodad doodad && doodad.Parameters != null)
				{
					doodad.Parameters.ShowOnlyInFog = ShowOnlyInFog;
				}
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "SetPOIUndiscovered")]
		public class MPSetPOIUndiscoveredInput : MPInput
		{
			[Serialize] public ObjectID DoodadID { get; private set; }
			[Serialize] public bool IsUndiscovered { get; private set; }

			public MPSetPOIUndiscoveredInput(ObjectID doodadID, bool isUndiscovered)
			{
				DoodadID = doodadID;
				IsUndiscovered = isUndiscovered;
			}

			public override void Execute(GameRoot game, int playerIndex, Halfling.Network.MessengerID playerID, bool force = false)
			{
				if (game.Sim.Doodads[DoodadID] is POIDoodad doodad)
				{
					doodad.IsUndiscovered = IsUndiscovered;
				}
			}
		}
	}
}
