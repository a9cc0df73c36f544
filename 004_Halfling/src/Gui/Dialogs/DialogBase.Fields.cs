namespace Halfling.Gui.Dialogs;

public abstract partial class DialogBase
{
	/// <summary>
	/// A dialog covers the states behind it with a translucent black background.
	/// </summary>
	protected DialogBase()
	{
		BackgroundColor = new Graphics.Color(0f, 0f, 0f, 0.5f);
	}
}
