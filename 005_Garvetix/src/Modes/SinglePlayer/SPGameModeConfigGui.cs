namespace Garvetix.Modes.SinglePlayer {
	using System;
	using Game;
	using Gui;
	using Halfling.Gui.Components.Text;
	using Halfling.Gui;
	
	/// <summary>The Single Player menu will wrap this Gui with some options that all modes have.</summary>
	internal abstract class SPGameModeConfigGui : ScrollBox {
		/// <summary>
		/// The base allows starting at any time; modes that can block a start override this and
		/// raise CanStartNewGameRefreshed whenever the answer may change.
		/// </summary>
		public virtual bool CanStartNewGame => true;
		/// <summary>When you override this gui for your mode, please call this when things happen that might put you in a bind if you want to start a new game!</summary>
		public event EventHandler<EventArgs> CanStartNewGameRefreshed;

		protected SPGameModeConfigGui() : base(TabBox.DefaultPageBox) {}

		/// <summary>Create whatever game you want right here!</summary>
		public abstract GameRoot CreateGame();

		/// <summary>
		/// The label takes labelPercWidth percent and the wrapped widget gets the rest, so with 45
		/// the control gets 55 percent of the row.
		/// </summary>
		protected static LayoutBox WrapInLabeledBox(Widget toWrap, LayoutBox<Widget, Widget> parent, ITextProvider label, float labelPercWidth) {
			var box = new LayoutBox { Height = 32, NineSlice = { Flags = NineSliceFlags.None }, Children = { LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight } };
			parent.AddChild(box);
			box.AddChild(new Label {PercentileWidth = labelPercWidth, TextProvider = label});
			toWrap.PercentileWidth = 100f - labelPercWidth;
			box.AddChild(toWrap);
			return box;
		}
		/// <summary>Sets off the <see cref="CanStartNewGameRefreshed"/> Event</summary>
		protected void InvokeCanStartNewGameRefreshed() => CanStartNewGameRefreshed?.Invoke(this, EventArgs.Empty);
	}
}
