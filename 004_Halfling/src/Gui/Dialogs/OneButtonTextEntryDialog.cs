using System;
using System.Threading.Tasks;
using Halfling.Application;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Serialization;

namespace Halfling.Gui.Dialogs;

/// <summary>A dialog with a message, a text entry field, and one button.</summary>
[ReflectiveSerialization(Explicit = true)]
public partial class OneButtonTextEntryDialog : DialogBase
{
	#region Events

	public event EventHandler<EventArgs>? ButtonClicked;

	#endregion

	#region Properties

	public static OneButtonTextEntryDialog Default
	{
		get
		{
			// Built with null so that reading Default does not recurse. The empty message is
			// replaced per dialog.
			if (p_default is null)
			{
				p_default = new OneButtonTextEntryDialog((OneButtonTextEntryDialog?)null, "");

				p_default.OuterBox.CopySettingsFrom(LayoutBox.Default);
				p_default.OuterBox.AnchorRect = AnchorPresets.Center;
				p_default.OuterBox.X = -200;
				p_default.OuterBox.Width = 400;
				p_default.OuterBox.AutoSize.AutoHeightMode = AutoSizeMode.Enable;
				p_default.OuterBox.AutoSize.Anchor = new Vector2(0.5f, 0.5f);
				p_default.OuterBox.AutoSize.MinHeight = 150;
				p_default.OuterBox.DockedChildren.BorderPadding = new Borders(10f);
				// The padding separates the docked label, field and button box from each other.
				// The remainder padding keeps a gap above the space left over after docking.
				p_default.OuterBox.DockedChildren.WidgetPadding = new Vector2(10f, 10f);
				p_default.OuterBox.DockedChildren.RemainderPadding = new Borders(0f, 10f, 0f, 0f);
				p_default.OuterBox.RenderSettings.PerformanceMode = RenderPerformanceMode.Static;

				p_default.MessageLabel.CopySettingsFrom(Label.Default);
				p_default.MessageLabel.DockMode = DockMode.Top;
				p_default.MessageLabel.AutoSize.AutoHeightMode = AutoSizeMode.Enable;

				p_default.TextEditField.CopySettingsFrom(TextEditField.DefaultSingleLine);
				p_default.TextEditField.DockMode = DockMode.Top;

				p_default.ButtonBox.CopySettingsFrom(LayoutBox.Default);
				p_default.ButtonBox.Height = 50f;
				p_default.ButtonBox.DockMode = DockMode.Bottom;
				p_default.ButtonBox.NineSlice.SelfActive = false;

				p_default.Button.CopySettingsFrom(Button.Default);
				p_default.Button.PercentileRect = new Rect(25f, 0, 50f, 100f);
				p_default.Button.Text = "Okay";
				p_default.Button.Hotkey = App.Keyboard.CreateHotkey(Halfling.Input.Key.ViEnter);
			}

			return p_default;
		}
		set => p_default = value;
	}

	/// <summary>The text of the text field.</summary>
	public string Text => TextEditField.Text;

	#endregion

	/// <summary>Creates an instance.</summary>
	/// <param name="copySettingsFrom">If not null then the style of this dialog is copied into the new one.</param>
	/// <param name="message">The message on the screen.</param>
	/// <param name="initText">What's initially in the text field if not null.</param>
	/// <param name="buttonText">The button's text if not null.</param>
	/// <param name="validator">An optional predicate that can be used to decide when to enable the button.</param>
	public OneButtonTextEntryDialog(OneButtonTextEntryDialog? copySettingsFrom, string message, string? initText = null,
		string? buttonText = null, Predicate<string>? validator = null)
	{
		if (message is null) throw new ArgumentNullException(nameof(message));

		// Assigned before any widget exists, because OnTextChanged reads it and may run as soon as
		// the field's text changes.
		Validator = validator;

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
		Button.Clicked += (_, _) =>
		{
			App.Director.PopState(this);
			ButtonClicked?.Invoke(this, EventArgs.Empty);
		};

		// create the message label so we can initialize it if it was brought in
		MessageLabel = new Label(null);
		OuterBox.DockedChildren.Add(MessageLabel);

		// create the text entry field so we can initialize it if it was brought in
		TextEditField = new TextEditField(null);
		// Subscribed before settings are copied and initText is set, so those changes also re-run
		// validation.
		TextEditField.TextChanged += OnTextChanged;
		OuterBox.DockedChildren.Add(TextEditField);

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
		if (initText is not null) TextEditField.Text = initText;
		if (buttonText is not null) Button.Text = buttonText;

		//
		// basic initialization
		//
		TextEditField.FocusController.RequestFocus();
		TextEditField.TextSelection.SelectAll();

		// Forces the first validation even if no TextChanged fired, for example when initText is
		// null. The handler ignores both arguments, so null is harmless here.
		OnTextChanged(null, null!);
	}
	public OneButtonTextEntryDialog(string message, string? initText = null, string? buttonText = null, Predicate<string>? validator = null) :
		this(Default, message, initText, buttonText, validator) { }

	/// <summary>
	/// The returned text is the field's content at the moment the dialog was popped. The caller
	/// receives no separate flag for how the dialog was closed.
	/// </summary>
	public static async Task<string> Show(OneButtonTextEntryDialog copySettingsFrom, string message, string? initText = null,
		string? buttonText = null, Predicate<string>? validator = null)
	{
		var dialog = new OneButtonTextEntryDialog(copySettingsFrom, message, initText, buttonText, validator);
		await App.Director.PushState(dialog, PopTaskMode.Immediate);
		return dialog.Text;
	}

	public static async Task<string> Show(string message, string? initText = null, string? buttonText = null, Predicate<string>? validator = null)
	{
		var dialog = new OneButtonTextEntryDialog(message, initText, buttonText, validator);
		await App.Director.PushState(dialog, PopTaskMode.Immediate);
		return dialog.Text;
	}

	public void CopySettingsFrom(OneButtonTextEntryDialog other)
	{
		if (other is null) throw new ArgumentNullException(nameof(other));

		base.CopySettingsFrom(other);

		OuterBox.CopySettingsFrom(other.OuterBox);
		MessageLabel.CopySettingsFrom(other.MessageLabel);
		TextEditField.CopySettingsFrom(other.TextEditField);
		ButtonBox.CopySettingsFrom(other.ButtonBox);
		Button.CopySettingsFrom(other.Button);
	}

	public override string ToString() =>
		base.ToString() + " \"" + MessageLabel.Text + "\"";

	/// <summary>
	/// With no validator the button always accepts input. Otherwise it accepts input only while the
	/// current text passes.
	/// </summary>
	private void OnTextChanged(object? sender, ValueChangedEventArgs<string> e) => Button.SelfInputActive = Validator is null || Validator(Text);
}
