/*
 * Provides a creative-mode window that edits one planet doodad's style, seed and distance. Each
 * quick-GUI pass shows the Displayed part of each value. When a widget returns something
 * different, the window enqueues an input on the net manager. Each input updates the doodad in two
 * ways. ExecuteLocalImmediate replaces the value with the sent one while carrying over the
 * existing Confirmed part. Execute builds the value from the sent field alone. The window
 * deactivates itself once the doodad is no longer in the game's current simulation.
 */
using System;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Pooling;
using Halfling.Serialization;
using SlColor = SixLabors.ImageSharp.Color;

namespace Garvetix.Modes.Creative.Gui
{
	internal class PlanetDoodadConfigWindow : QuickWindowBox
	{
		private readonly GameRoot _game;
		private readonly PlanetDoodad _doodad;

		/// <summary>
		/// A window of <paramref name="game"/>'s GUI that edits <paramref name="doodad"/>.
		/// </summary>
		public PlanetDoodadConfigWindow(GameRoot game, PlanetDoodad doodad)
		{
			_game = game ?? throw new ArgumentNullException(nameof(game));
			_doodad = doodad ?? throw new ArgumentNullException(nameof(doodad));
			BoundsProvider = game.Gui.RootWidget;
			QuickWidgetManager.Callback += OnQuickGui;
		}

		private void OnQuickGui(QuickGui gui)
		{
			// A doodad outside the current simulation closes the window rather than being edited.
			if (_doodad.Sim != _game.Sim)
			{
				SelfActive = false;
				return;
			}
			gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

			using (gui.LayoutRegion(b: new IQuickWidgetModifier<LayoutBox<Widget, Widget>>[]
			{
				QuickWidgetModifiers.Height(28f),
				QuickWidgetModifiers.DisableAutoHeight,
				QuickWidgetModifiers.BorderPadding(10, 0, 0, 0)
			}))
			{
				gui.Label(Strings.GetText("CreativeMode/PlanetConfig/Style"), QuickWidgetModifiers.Dock(DockMode.Left), QuickWidgetModifiers.PercentileWidth(30));

				// Both temporary lists are filled in the same order, so index i in the drop list's
				// keys names the rules ID at idList[i]. That index is what maps the user's choice
				// back to a style.
				using (TempList<ID<DoodadRules>> idList = TempList<ID<DoodadRules>>.Alloc())
				using (TempList<string> keyList = TempList<string>.Alloc())
				{
					foreach (PlanetDoodadRules rule in GameApp.Rules.Doodads.OfType<PlanetDoodadRules>())
					{
						// Each planet rule's description key supplies its drop-list text, so a
						// rule without one throws while the window is being drawn.
						if (rule.DescriptionKey == null) throw new Exception($"Planet doodad '{rule.ID}' does not have a {nameof(rule.DescriptionKey)}.");
						idList.Add(rule.ID);
						keyList.Add(rule.DescriptionKey.ToString());
					}

					// IndexOf gives -1 when the displayed style is not one of the planet rules
					// collected above.
					int styleIndex = idList.IndexOf(_doodad.Style.Displayed);
					int newStyleIndex = gui.DropList(keyList, styleIndex, QuickWidgetModifiers.PercentileRect(0, 0, 100, 100));
					if (newStyleIndex != styleIndex)
					{
						_game.NetManager.EnqueueInput(new MPSetPlanetDoodadStyleInput(_doodad.UniqueID, idList[newStyleIndex]));
					}
				}
			}
			
			using (gui.LayoutRegion(b: new IQuickWidgetModifier<LayoutBox<Widget, Widget>>[]
			{
				QuickWidgetModifiers.Height(28f),
				QuickWidgetModifiers.DisableAutoHeight,
				QuickWidgetModifiers.BorderPadding(10, 0, 10, 0)
			}))
			{
				gui.Label(Strings.GetText("CreativeMode/PlanetConfig/Seed"), QuickWidgetModifiers.Dock(DockMode.Left), QuickWidgetModifiers.PercentileWidth(30));
				// The field starts from the displayed seed. Pressing Random on the same pass
				// replaces whatever was typed. Either way, an input is sent only when the result
				// differs from the displayed seed.
				uint seed = gui.UInt32EditField(_doodad.Seed.Displayed, QuickWidgetModifiers.PercentileRect(0, 0, 100, 100), QuickWidgetModifiers.BlockOtherInputWhileFocused);
				if (gui.Button(Strings.GetText("CreativeMode/PlanetConfig/Random"), QuickWidgetModifiers.Dock(DockMode.Right), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.AutoWidthPadding(10)))
				{
					seed = App.Rand.UInt32();
				}
				if (seed != _doodad.Seed.Displayed)
				{
					_game.NetManager.EnqueueInput(new MPSetPlanetDoodadSeedInput(_doodad.UniqueID, seed));
				}
			}

			// When the rules' distance range is a single value, the slider would have nothing to
			// choose, so the row is left out.
			if (!_doodad.Rules.DistanceRange.Min.Equals(_doodad.Rules.DistanceRange.Max))
			{
				using (gui.LayoutRegion(b: new IQuickWidgetModifier<LayoutBox<Widget, Widget>>[]
				{
					QuickWidgetModifiers.Height(32f),
					QuickWidgetModifiers.DisableAutoHeight,
					QuickWidgetModifiers.BorderPadding(10, 0, 0, 0)
				}))
				{
					gui.Label(Strings.GetText("CreativeMode/PlanetConfig/Distance"), QuickWidgetModifiers.Dock(DockMode.Left), QuickWidgetModifiers.PercentileWidth(30));
					var distance = gui.HorizontalSlider(_doodad.Distance.Displayed, 
						QuickWidgetModifiers.MinValue(_doodad.Rules.DistanceRange.Min), 
						QuickWidgetModifiers.MaxValue(_doodad.Rules.DistanceRange.Max),
						QuickWidgetModifiers.PercentileRect(0, 0, 100, 100));
					// Any slider movement that changes the float at all enqueues an input, so
					// dragging can send one input per pass.
					if (!distance.Equals(_doodad.Distance.Displayed))
					{
						_game.NetManager.EnqueueInput(new MPSetPlanetDoodadDistanceInput(_doodad.UniqueID, distance));
					}
				}
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "SetPlanetDoodadStyle")]
		public class MPSetPlanetDoodadStyleInput : MPInput
		{
			[Serialize] public ObjectID DoodadID { get; private set; }
			[Serialize] public ID<DoodadRules> Style { get; private set; }
			
			public MPSetPlanetDoodadStyleInput(ObjectID doodadID, ID<DoodadRules> style)
			{
				DoodadID = doodadID;
				Style = style;
			}

			/// <summary>
			/// Only the displayed part changes here. The existing Confirmed style is passed through
			/// unchanged.
			/// </summary>
			public override void ExecuteLocalImmediate(GameRoot game)
			{
				if (game.Sim.Doodads[DoodadID] is PlanetDoodad doodad)
				{
					doodad.Style = new(Style, doodad.Style.Confirmed);
				}
			}

			/// <summary>
			/// The single-argument constructor builds the style value from the sent ID alone,
			/// without the previous Confirmed part.
			/// </summary>
			public override void Execute(GameRoot game, int playerIndex, Halfling.Network.MessengerID playerID, bool force = false)
			{
				if (game.Sim.Doodads[DoodadID] is PlanetDoodad doodad)
				{
					doodad.Style = new(Style);
				}
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "SetPlanetDoodadSeed")]
		public class MPSetPlanetDoodadSeedInput : MPInput
		{
			[Serialize] public ObjectID DoodadID { get; private set; }
			[Serialize] public uint Seed { get; private set; }
			
			public MPSetPlanetDoodadSeedInput(ObjectID doodadID, uint seed)
			{
				DoodadID = doodadID;
				Seed = seed;
			}

			public override void ExecuteLocalImmediate(GameRoot game)
			{
				if (game.Sim.Doodads[DoodadID] is PlanetDoodad doodad)
				{
					// Same two-part update as style: the new seed together with the old Confirmed
					// seed.
					doodad.Seed = new(Seed, doodad.Seed.Confirmed);
				}
			}

			public override void Execute(GameRoot game, int playerIndex, Halfling.Network.MessengerID playerID, bool force = false)
			{
				if (game.Sim.Doodads[DoodadID] is PlanetDoodad doodad)
				{
					doodad.Seed = new(Seed);
				}
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "SetPlanetDoodadDistance")]
		public class MPSetPlanetDoodadDistanceInput : MPInput
		{
			[Serialize] public ObjectID DoodadID { get; private set; }
			[Serialize] public float Distance { get; private set; }

			public MPSetPlanetDoodadDistanceInput(ObjectID doodadID, float distance)
			{
				DoodadID = doodadID;
				Distance = distance;
			}

			public override void ExecuteLocalImmediate(GameRoot game)
			{
				if (game.Sim.Doodads[DoodadID] is PlanetDoodad doodad)
				{
					// Same two-part update as style and seed, here for the distance float.
					doodad.Distance = new(Distance, doodad.Distance.Confirmed);
				}
			}

			public override void Execute(GameRoot game, int playerIndex, Halfling.Network.MessengerID playerID, bool force = false)
			{
				if (game.Sim.Doodads[DoodadID] is PlanetDoodad doodad)
				{
					doodad.Distance = new(Distance);
				}
			}
		}
	}
}
