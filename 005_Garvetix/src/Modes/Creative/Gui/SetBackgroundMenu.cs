/*
 * Builds a creative-mode submenu of radio items that change the simulation's background, one item
 * per background style flagged for in-game use. Clicking an item enqueues an input carrying that
 * style's ID and a fresh random 64-bit seed. The input's Execute resolves the style and sets it on
 * the simulation's rendering. Before each frame's input, every item's selected state is recomputed
 * from the simulation's current background. The radio marks therefore follow the simulation's
 * state, not the last click.
 */
using System;
using System.Collections.Generic;
using Garvetix.Backgrounds;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Simulation;
using Halfling;
using Halfling.Gui;
using Halfling.Serialization;
using SlColor = SixLabors.ImageSharp.Color;

namespace Garvetix.Modes.Creative.Gui
{
	internal class SetBackgroundMenu : MenuSubCategory
	{
		private readonly GameRoot _game;
		private readonly Dictionary<ID<BackgroundStyleRules>, MenuToggleItem> _backgroundButtons = new();
		
		public SetBackgroundMenu(GameRoot game)
		{
			if (game is null) throw new ArgumentNullException(nameof(game));
			_game = game;
			TextProvider = Strings.KeyString("CreativeMode/SetBackground/Title");
			ToolTips.TextProvider = Strings.KeyString("CreativeMode/SetBackground/Tip");
			foreach (var style in game.Rules.Backgrounds.Styles)
			{
				if (!style.InGameBackground) continue;
				var button = new MenuToggleItem(ToggleButton.Style.RadioButton);
				button.TextProvider = style.NameKey;
				button.CloseWhenClicked = false;
				button.Clicked += (_, _) =>
				{
					// Each click draws a new seed, so picking the style that is already active
					// still enqueues a change, with a different seed.
					_game.NetManager.EnqueueInput(new MPSetBackgroundInput(style.ID, App.Rand.UInt64()));
				};
				MenuBox.AddChild(button);
				_backgroundButtons.Add(style.ID, button);
			}

			BeforeFrameInput += OnUpdatingUIState;
		}

		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			// An item is selected only when its style matches the simulation's current background.
			foreach ((ID<BackgroundStyleRules> styleKey, MenuToggleItem item) in _backgroundButtons)
			{
				item.IsSelected = _game.Sim.Rendering.Background.Key.Style == styleKey;
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "SetBackground")]
		public class MPSetBackgroundInput : MPInput
		{
			[Serialize] public ID<BackgroundStyleRules> StyleID { get; private set; }
			[Serialize] public ulong Seed { get; private set; }

			public MPSetBackgroundInput(ID<BackgroundStyleRules> styleID, ulong seed)
			{
				StyleID = styleID;
				Seed = seed;
			}

			public override void Execute(GameRoot game, int playerIndex, Halfling.Network.MessengerID playerID, bool force = false)
			{
				var style = game.Rules.Backgrounds.GetStyleByID(StyleID);
				// A style ID the rules cannot resolve is ignored.
				if (style != null)
				{
					game.Sim.Rendering.SetBackground(style, Seed);
				}
			}
		}
	}
}
