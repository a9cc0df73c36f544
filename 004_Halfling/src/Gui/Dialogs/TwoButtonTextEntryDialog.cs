using System;
using System.Threading.Tasks;
using Halfling.Application;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics.RenderTrees;
using Halfling.Serialization;

namespace Halfling.Gui.Dialogs;

/// <summary>
/// A dialog with a message, a text entry field, and two buttons: the first accepts the text (while
/// the validator passes it), the second cancels. Text is the accepted text, or null when the
/// dialog was cancelled; Response tells which button closed it.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class TwoButtonTextEntryDialog : DialogBase
{
	private static TwoButtonTextEntryDialog? p_default;
	private static TwoButtonTextEntryDialog? p_defaultPassword;

	public static TwoButtonTextEntryDialog Default
	{
		get
		{
			if (p_default is null)
			{
				p_default = new TwoButtonTextEntryDialog((TwoButtonTextEntryDialog?)null, "");

				p_default.OuterBox.CopySettingsFrom(LayoutBox.Default);
				p_default.OuterBox.AnchorRect = AnchorPresets.Center;
				p_default.OuterBox.X = -200;
				p_default.OuterBox.Width = 400;
				p_default.OuterBox.AutoSize.AutoHeightMode = AutoSizeMode.Enable;
				p_default.OuterBox.AutoSize.Anchor = new Vector2(0.5f, 0.5f);
				p_default.OuterBox.AutoSize.MinHeight = 150;
				p_default.OuterBox.DockedChildren.BorderPadding = new Borders(10f);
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

				p_default.Option1Button.CopySettingsFrom(Button.Default);
				p_default.Option1Button.PercentileRect = new Rect(5f, 0f, 40f, 100f);
				p_default.Option1Button.Text = "Okay";
				p_default.Option1Button.Hotkey = App.Keyboard.CreateHotkey(Halfling.Input.Key.ViEnter);

				p_default.Option2Button.CopySettingsFrom(Button.Default);
				p_default.Option2Button.PercentileRect = new Rect(55f, 0f, 40f, 100f);
				p_default.Option2Button.Text = "Cancel";
				p_default.Option2Button.Hotkey = App.Keyboard.CreateHotkey(Halfling.Input.Key.ViEscape);
			}
			return p_default;
		}
		set => p_default = value;
	}

	/// <summary>As <see cref="Default"/>, with a password field: the typed text shows as asterisks.</summary>
	public static TwoButtonTextEntryDialog DefaultPassword
	{
		get
		{
			if (p_defaultPassword is null)
			{
				p_defaultPassword = new TwoButtonTextEntryDialog(Default, "");

				p_defaultPassword.TextEditField.CopySettingsFrom(TextEditField.DefaultSingleLinePassword);
				p_defaultPassword.TextEditField.DockMode = DockMode.Top;
			}
			return p_defaultPassword;
		}
		set => p_defaultPassword = value;
	}

	/// <summary>Decides whether the current text may be accepted; null accepts any text.</summary>
	public Predicate<string>? Validator { get; }

	public LayoutBox OuterBox { get; }

	public Label MessageLabel { get; }

	public TextEditField TextEditField { get; }

	public LayoutBox ButtonBox { get; }

	public Button Option1Button { get; }

	public Button Option2Button { get; }

	/// <summary>Gets the accepted text, or null while the dialog is open or after it was cancelled.</summary>
	public string? Text { get; private set; }

	/// <summary>Gets which button closed the dialog (Option1 accepted, Option2 cancelled), or None while it is open.</summary>
	public TwoButtonDialog.DialogResponse Response { get; private set; }

	public TwoButtonTextEntryDialog(TwoButtonTextEntryDialog? copySettingsFrom, string message, string? initText = null,
		string? option1Text = null, string? option2Text = null, Predicate<string>? validator = null)
	{
		if (message is null) throw new ArgumentNullException(nameof(message));

		Validator = validator;

		OuterBox = new LayoutBox(null);
		AddChild(OuterBox);

		ButtonBox = new LayoutBox(null);
		OuterBox.DockedChildren.Add(ButtonBox);

		Option1Button = new Button(null);
		ButtonBox.AddChild(Option1Button);
		Option1Button.Clicked += (_, _) => Close(TextEditField.Text);

		Option2Button = new Button(null);
		ButtonBox.AddChild(Option2Button);
		Option2Button.Clicked += (_, _) => Close(null);

		MessageLabel = new Label(null);
		OuterBox.DockedChildren.Add(MessageLabel);

		TextEditField = new TextEditField(null);
		TextEditField.TextChanged += OnTextChanged;
		OuterBox.DockedChildren.Add(TextEditField);

		if (copySettingsFrom is not null) CopySettingsFrom(copySettingsFrom);

		MessageLabel.Text = message;
		if (initText is not null) TextEditField.Text = initText;
		if (option1Text is not null) Option1Button.Text = option1Text;
		if (option2Text is not null) Option2Button.Text = option2Text;

		TextEditField.FocusController.RequestFocus();
		TextEditField.TextSelection.SelectAll();
		OnTextChanged(null, null!);
	}

	public TwoButtonTextEntryDialog(string message, string? initText = null, string? option1Text = null, string? option2Text = null,
		Predicate<string>? validator = null) :
		this(Default, message, initText, option1Text, option2Text, validator) { }

	/// <summary>Shows a dialog with the settings of <paramref name="copySettingsFrom"/> and completes with the
	/// accepted text, or null when cancelled.</summary>
	public static async Task<string?> Show(TwoButtonTextEntryDialog copySettingsFrom, string message, string? initText = null,
		string? option1Text = null, string? option2Text = null, Predicate<string>? validator = null)
	{
		var dialog = new TwoButtonTextEntryDialog(copySettingsFrom, message, initText, option1Text, option2Text, validator);
		await App.Director.PushState(dialog, PopTaskMode.Immediate);
		return dialog.Text;
	}

	/// <summary>Shows the dialog and completes with the accepted text, or null when cancelled.</summary>
	public static async Task<string?> Show(string message, string? initText = null, string? option1Text = null, string? option2Text = null,
		Predicate<string>? validator = null)
	{
		var dialog = new TwoButtonTextEntryDialog(message, initText, option1Text, option2Text, validator);
		await App.Director.PushState(dialog, PopTaskMode.Immediate);
		return dialog.Text;
	}

	public void CopySettingsFrom(TwoButtonTextEntryDialog other)
	{
		if (other is null) throw new ArgumentNullException(nameof(other));

		base.CopySettingsFrom(other);

		OuterBox.CopySettingsFrom(other.OuterBox);
		MessageLabel.CopySettingsFrom(other.MessageLabel);
		TextEditField.CopySettingsFrom(other.TextEditField);
		ButtonBox.CopySettingsFrom(other.ButtonBox);
		Option1Button.CopySettingsFrom(other.Option1Button);
		Option2Button.CopySettingsFrom(other.Option2Button);
	}

	public override string ToString() =>
		base.ToString() + " \"" + MessageLabel.Text + "\"";

	private void Close(string? text)
	{
		if (!App.Director.ContainsState(this)) return;
		Text = text;
		Response = text is null ? TwoButtonDialog.DialogResponse.Option2 : TwoButtonDialog.DialogResponse.Option1;
		App.Director.PopState(this);
	}

	/// <summary>The accept button takes input only while the validator passes the text.</summary>
	private void OnTextChanged(object? sender, ValueChangedEventArgs<string> e) =>
		Option1Button.SelfInputActive = Validator is null || Validator(TextEditField.Text);
}
