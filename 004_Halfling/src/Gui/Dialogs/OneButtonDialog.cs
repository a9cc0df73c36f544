using System;
using System.Threading.Tasks;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Serialization;

namespace Halfling.Gui.Dialogs;

/// <summary>A dialog with a message and one button.</summary>
[ReflectiveSerialization(Explicit = true)]
public partial class OneButtonDialog : DialogBase
{
	#region Events

	public event EventHandler<EventArgs>? ButtonClicked;

	#endregion

	#region Properties

	public static OneButtonDialog Default
	{
		get
		{
			if (p_default is null)
			{
				// Built with null so that reading Default does not recurse. The empty message is
				// replaced per dialog.
				p_default = new OneButtonDialog((OneButtonDialog?)null, "");

				SetDefaultMessageLayout(p_default.OuterBox, p_default.MessageLabel, p_default.ButtonBox);

				p_default.Button.CopySettingsFrom(Button.Default);
				p_default.Button.PercentileRect = new Rect(25f, 0, 50f, 100f);
				p_default.Button.Text = "Okay";
				p_default.Button.Hotkey = App.Keyboard.CreateHotkey(Halfling.Input.Key.ViEnter);
			}

			return p_default;
		}
		set => p_default = value;
	}

	#endregion

	public OneButtonDialog(OneButtonDialog? copySettingsFrom, string message, string? buttonText = null)
	{
		if (message is null) throw new ArgumentNullException(nameof(message));

		// create outer box that holds the label (and button)
		// note: cannot just have a label without this so we can initialize everything
		OuterBox = new LayoutBox(null);
		AddChild(OuterBox);

		// create the button box so we can initialize it if it was brought in
		ButtonBox = new LayoutBox(null);
		OuterBox.DockedChildren.Add(ButtonBox);

		// create the context button so we can initialize it if it was brought in
		Button = new Button(null);
		ButtonBox.AddChild(Button);
		// The dialog is popped first, then ButtonClicked is raised, so handlers see it already
		// being removed.
		Button.Clicked += (_, _) =>
		{
			App.Director.PopState(this);
			ButtonClicked?.Invoke(this, EventArgs.Empty);
		};

		// create the message label so we can initialize it if it was brought in
		MessageLabel = new Label(null);
		OuterBox.AddChild(MessageLabel);

		//
		// copy the settings
		// must do this after the sub-widgets are created so we can copy the settings into them (otherwise one could be null)
		//
		if (copySettingsFrom is not null) CopySettingsFrom(copySettingsFrom);

		//
		// copy the dialog
		// must do this after copying the settings so we're not overriden
		//
		MessageLabel.Text = message;
		if (buttonText is not null) Button.Text = buttonText;
	}

	/// <summary>
	/// Uses Default as the style source, which builds Default on first use.
	/// </summary>
	public OneButtonDialog(string message, string? buttonText = null) : this(Default, message, buttonText) { }

	public static Task Show(OneButtonDialog copySettingsFrom, string message, string? buttonText = null)
	{
		var dialog = new OneButtonDialog(copySettingsFrom, message, buttonText);
		return App.Director.PushState(dialog, PopTaskMode.Immediate);
	}

	public static Task Show(string message, string? buttonText = null)
	{
		var dialog = new OneButtonDialog(message, buttonText);
		return App.Director.PushState(dialog, PopTaskMode.Immediate);
	}

	public void CopySettingsFrom(OneButtonDialog other)
	{
		if (other is null) throw new ArgumentNullException(nameof(other));

		base.CopySettingsFrom(other);

		OuterBox.CopySettingsFrom(other.OuterBox);
		MessageLabel.CopySettingsFrom(other.MessageLabel);
		ButtonBox.CopySettingsFrom(other.ButtonBox);
		Button.CopySettingsFrom(other.Button);
	}

	/// <summary>
	/// Appends the message so dialogs can be told apart in logs and debug views.
	/// </summary>
	public override string ToString() =>
		base.ToString() + " \"" + MessageLabel.Text + "\"";
}
