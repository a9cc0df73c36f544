/*
 * Serves as the base scrollable page for configuring a game mode before the game is created.
 * Subclasses build the game in CreateGame and may override CanStartNewGame, calling
 * InvokeCanStartNewGameRefreshed whenever that answer changes. An attribute ties a mode's ID and
 * localized name key to a sort order.
 */
#nullable enable
using System;
using Garvetix.Game;
using Garvetix.Localization;
using Halfling.Gui;
using Halfling.Gui.Components.Text;

namespace Garvetix.Modes
{
	/// <summary>
	/// GUI for configuring game settings for a specific game mode, before actually creating that game
	/// </summary>
	internal abstract class GameModeConfigGui : ScrollBox
	{
		/// <summary>
		/// Carries no data, so handlers must re-read CanStartNewGame to learn the new answer.
		/// </summary>
		public event EventHandler<EventArgs>? CanStartNewGameRefreshed;
		public virtual bool CanStartNewGame => true;

		public abstract GameRoot CreateGame();

		protected GameModeConfigGui() : base(TabBox.DefaultPageBox)
		{
		}

		/// <summary>
		/// Adds a 32-high row to parent before filling it with the label and the widget, then
		/// returns that row.
		/// </summary>
		protected static LayoutBox WrapInLabeledBox(Widget toWrap, LayoutBox<Widget, Widget> parent, ITextProvider label, float labelPercWidth)
		{
			var box = new LayoutBox { Height = 32, NineSlice = { Flags = 0 } };
			box.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
			parent.AddChild(box);

			var labelWidget = new Label { PercentileWidth = labelPercWidth, TextProvider = label };
			box.AddChild(labelWidget);

			// The widget takes the rest of the row's width: for example, a labelPercWidth of 30
			// leaves it 70.
			toWrap.PercentileWidth = 100 - labelPercWidth;
			box.AddChild(toWrap);
			return box;
		}

		protected void InvokeCanStartNewGameRefreshed()
			=> CanStartNewGameRefreshed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Associates a game mode with its GUI
	/// </summary>
	internal class GameModeConfigAttribute : Attribute
	{
		public string ID { get; }
		public KeyString NameKey { get; }
		public int SortOrder { get; set; }

		public GameModeConfigAttribute(string id, string nameKey)
		{
			ID = id;
			NameKey = new KeyString(nameKey);
		}
	}
}
