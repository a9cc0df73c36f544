using Garvetix.Game;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using System;

namespace Garvetix.Modes
{
	/// <summary>
	/// Base for single-player setup pages shown inside a tab page.
	/// </summary>
	internal abstract class SPModeConfigGui : ScrollBox
	{
		public event EventHandler<EventArgs> CanStartNewGameRefreshed;

		/// <summary>
		/// Subclasses that override this should call InvokeCanStartNewGameRefreshed when the answer
		/// changes.
		/// </summary>
		public virtual bool CanStartNewGame => true;

		public abstract GameRoot CreateGame();

		protected SPModeConfigGui() : base(TabBox.DefaultPageBox) { }


		/// <summary>
		/// Adds a 32-pixel row to parent with the label at labelPercWidth percent (45 unless given) and toWrap taking
		/// the rest; e.g. 40 gives label 40 and widget 60.
		/// </summary>
		protected static LayoutBox WrapInLabeledBox(Widget toWrap, LayoutBox<Widget, Widget> parent, ITextProvider label, float labelPercWidth = 45f)
		{
			LayoutBox box = new LayoutBox();
			box.Height = 32.0f;
			box.NineSlice.Flags = NineSliceFlags.None;
			box.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
			parent.AddChild(box);

			Label txtLabel = new Label();
			txtLabel.PercentileWidth = labelPercWidth;
			txtLabel.TextProvider = label;
			box.AddChild(txtLabel);

			toWrap.PercentileWidth = 100.0f - labelPercWidth;
			box.AddChild(toWrap);

			return box;
		}

		protected void InvokeCanStartNewGameRefreshed()
		{
			CanStartNewGameRefreshed?.Invoke(this, EventArgs.Empty);
		}
	}
}
