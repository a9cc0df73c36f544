using System;
using System.Threading.Tasks;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Halfling.Gui.Dialogs;

/// <summary>A dialog with a message and two buttons; Response tells which one closed it.</summary>
[ReflectiveSerialization(Explicit = true)]
public class TwoButtonDialog : DialogBase
{
	/// <summary>Which button closed the dialog.</summary>
	public enum DialogResponse
	{
		/// <summary>The dialog was closed without a button.</summary>
		None,
		Option1,
		Option2,

		Yes = Option1,
		No = Option2,
		Ok = Option1,
		Okay = Option1,
		OK = Option1,

		// Other names the game's widgets use for these values, each as its callers read it.
		Button1 = Option1,
		Confirm = Option1,
		First = Option1,
		FirstButton = Option1,
		Left = Option1,
		One = Option1,
		Positive = Option1,
		Response1 = Option1,
		// The scoreboard's ban and the repair box's forget confirmations go on with these.
		Button0 = Option1,
		SecondButton = Option1,
		Button2 = Option2,
		// The second button (Cancel, or Escape) is the answer the game reads as cancel.
		Cancel = Option2,
		UserCanceled = Option2,
	}

	private static TwoButtonDialog? p_default;

	public event EventHandler<EventArgs>? ButtonClicked;

	/// <summary>
	/// Built lazily with a null source so reading it does not recurse: a 400 wide box centered on
	/// the screen, the message above, "Okay" and "Cancel" side by side along the bottom.
	/// </summary>
	public static TwoButtonDialog Default
	{
		get
		{
			if (p_default is null)
			{
				p_default = new TwoButtonDialog((TwoButtonDialog?)null, "");

				SetDefaultMessageLayout(p_default.OuterBox, p_default.MessageLabel, p_default.ButtonBox);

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

	public LayoutBox OuterBox { get; }

	public Label MessageLabel { get; }

	public LayoutBox ButtonBox { get; }

	public Button Option1Button { get; }

	public Button Option2Button { get; }

	/// <summary>Gets which button closed the dialog, or None while it is open.</summary>
	public DialogResponse Response { get; private set; }

	public TwoButtonDialog(TwoButtonDialog? copySettingsFrom, string message, string? option1Text = null, string? option2Text = null)
	{
		if (message is null) throw new ArgumentNullException(nameof(message));

		OuterBox = new LayoutBox(null);
		AddChild(OuterBox);

		ButtonBox = new LayoutBox(null);
		OuterBox.DockedChildren.Add(ButtonBox);

		Option1Button = new Button(null);
		ButtonBox.AddChild(Option1Button);
		Option1Button.Clicked += (_, _) => Answer(DialogResponse.Option1);

		Option2Button = new Button(null);
		ButtonBox.AddChild(Option2Button);
		Option2Button.Clicked += (_, _) => Answer(DialogResponse.Option2);

		MessageLabel = new Label(null);
		OuterBox.AddChild(MessageLabel);

		// The style is copied once every part exists; the texts are set after so they win.
		if (copySettingsFrom is not null) CopySettingsFrom(copySettingsFrom);

		MessageLabel.Text = message;
		if (option1Text is not null) Option1Button.Text = option1Text;
		if (option2Text is not null) Option2Button.Text = option2Text;
	}

	public TwoButtonDialog(string message, string? option1Text = null, string? option2Text = null) : this(Default, message, option1Text, option2Text) { }

	/// <summary>Shows the dialog and completes with the button that closed it.</summary>
	public static async Task<DialogResponse> Show(TwoButtonDialog copySettingsFrom, string message, string? option1Text = null, string? option2Text = null)
	{
		var dialog = new TwoButtonDialog(copySettingsFrom, message, option1Text, option2Text);
		await App.Director.PushState(dialog, PopTaskMode.Immediate);
		return dialog.Response;
	}

	public static async Task<DialogResponse> Show(string message, string? option1Text = null, string? option2Text = null)
	{
		var dialog = new TwoButtonDialog(message, option1Text, option2Text);
		await App.Director.PushState(dialog, PopTaskMode.Immediate);
		return dialog.Response;
	}

	public void CopySettingsFrom(TwoButtonDialog other)
	{
		if (other is null) throw new ArgumentNullException(nameof(other));

		base.CopySettingsFrom(other);

		OuterBox.CopySettingsFrom(other.OuterBox);
		MessageLabel.CopySettingsFrom(other.MessageLabel);
		ButtonBox.CopySettingsFrom(other.ButtonBox);
		Option1Button.CopySettingsFrom(other.Option1Button);
		Option2Button.CopySettingsFrom(other.Option2Button);
	}

	public override string ToString() =>
		base.ToString() + " \"" + MessageLabel.Text + "\"";

	/// <summary>
	/// The first answer wins: the response is kept, the dialog popped, then ButtonClicked raised.
	/// </summary>
	private void Answer(DialogResponse response)
	{
		if (Response != DialogResponse.None) return;
		Response = response;
		App.Director.PopState(this);
		ButtonClicked?.Invoke(this, EventArgs.Empty);
	}
}
