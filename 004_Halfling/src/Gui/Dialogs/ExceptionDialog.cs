using System;
using System.Threading.Tasks;
using Halfling.Application;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Graphics.Text;
using Halfling.Serialization;

namespace Halfling.Gui.Dialogs;

/// <summary>A dialog that displays an exception.</summary>
[ReflectiveSerialization(Explicit = true)]
public partial class ExceptionDialog : DialogBase
{
	#region Events

	public event EventHandler<EventArgs>? ButtonClicked;

	#endregion

	#region Properties

	/// <summary>
	/// Built lazily on first read. It is the style source for every constructor that takes no
	/// copySettingsFrom. Assigning it changes the style of dialogs created afterwards, not existing
	/// ones.
	/// </summary>
	public static ExceptionDialog Default
	{
		get
		{
			if (p_default is null)
			{
				// Passing null here keeps construction from reading Default again, which would
				// recurse. The exception is only a placeholder, because the text is replaced per
				// dialog.
				p_default = new ExceptionDialog(null, new Exception("DEFAULT"));

				p_default.OuterBox.CopySettingsFrom(LayoutBox.Default);
				p_default.OuterBox.AnchorRect = AnchorPresets.Center;
				// Edges of ±400 and ±250 around the center anchor give an 800 by 500 box centered
				// on its parent.
				p_default.OuterBox.Rect = Rect.FromEdges(-400, -250, 400, 250);
				p_default.OuterBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
				p_default.OuterBox.Children.BorderPadding = new Borders(10f);
				p_default.OuterBox.DockedChildren.BorderPadding = new Borders(10f, 10f, 10f, 10f);

				p_default.ErrorLabel.CopySettingsFrom(Label.Default);
				p_default.ErrorLabel.Text = "An error has occurred.";
				p_default.ErrorLabel.TextRenderer.Color = Color.Red;
				p_default.ErrorLabel.DockMode = DockMode.Top;
				p_default.ErrorLabel.AutoSize.AutoHeightMode = AutoSizeMode.Enable;

				p_default.ExceptionField.CopySettingsFrom(TextEditField.DefaultMultiLine);
				p_default.ExceptionField.AnchorRect = AnchorPresets.Fill;
				p_default.ExceptionField.StateEnabledTextRenderer.OversizeMode = OversizeMode.Wrap;
				p_default.ExceptionField.StateDisabledTextRenderer.OversizeMode = OversizeMode.Wrap;
				// This handler runs on every field that copies its settings from this one. Each
				// such copy loses text editing because its edit controller is removed and
				// deactivated. The text can still be shown and wrapped.
				p_default.ExceptionField.SettingsCopied += (sender, args) =>
				{
					var field = (TextEditField)args.DestWidget;
					field.InternalTextField.ComponentToggles.Remove(field.TextEditController);
					field.TextEditController.SelfActive = false;
				};

				p_default.ButtonBox.CopySettingsFrom(LayoutBox.Default);
				p_default.ButtonBox.Height = 50f;
				p_default.ButtonBox.DockMode = DockMode.Bottom;
				p_default.ButtonBox.NineSlice.SelfActive = false;

				p_default.Button.CopySettingsFrom(Button.Default);
				p_default.Button.PercentileRect = new Rect(25f, 0, 50f, 100f);
				p_default.Button.Text = "Okay";
				p_default.Button.Hotkey = App.Keyboard.ViEnter;
			}

			return p_default;
		}
		set => p_default = value;
	}

	#endregion

	/// <summary>
	/// The field shows the full ToString() text, which includes the type, message and any stack
	/// trace.
	/// </summary>
	public ExceptionDialog(ExceptionDialog? copySettingsFrom, Exception exception, string? errorLabelText = null, string? buttonText = null) :
		this(copySettingsFrom, exception.ToString(), errorLabelText, buttonText)
	{ }

	public ExceptionDialog(ExceptionDialog? copySettingsFrom, string exception, string? errorLabelText = null, string? buttonText = null)
	{
		if (exception is null) throw new ArgumentNullException(nameof(exception));

		// create outer box that holds the widget (and button)
		// note: cannot just have a box without this so we can initialize everything
		OuterBox = new LayoutBox(null);
		AddChild(OuterBox);

		// create the error label so we can initialize it if it was brought in
		ErrorLabel = new Label(null);
		OuterBox.DockedChildren.Add(ErrorLabel);

		// create the button box so we can initialize it if it was brought in
		ButtonBox = new LayoutBox(null);
		OuterBox.DockedChildren.Add(ButtonBox);

		// create the context button so we can initialize it if it was brought in
		Button = new Button(null);
		ButtonBox.AddChild(Button);
		// The dialog is popped before ButtonClicked is raised, so handlers run after the pop has
		// been requested.
		Button.Clicked += (_, _) =>
		{
			App.Director.PopState(this);
			ButtonClicked?.Invoke(this, EventArgs.Empty);
		};

		// create the exception field so we can initialize it if it was brought in
		ExceptionField = new TextEditField(null);
		OuterBox.AddChild(ExceptionField);

		//
		// copy the settings
		// must do this after the sub-widgets are created so we can copy the settings into them (otherwise one could be null)
		//
		if (copySettingsFrom is not null) CopySettingsFrom(copySettingsFrom);

		//
		// copy the dialog
		// must do this after copying the settings so we're not overriden
		//
		ExceptionField.Text = exception;
		if (errorLabelText is not null) ErrorLabel.Text = errorLabelText;
		if (buttonText is not null) Button.Text = buttonText;
	}

	public ExceptionDialog(Exception exception, string? errorLabelText = null, string? buttonText = null) : this(exception.ToString(), errorLabelText, buttonText) { }
	/// <summary>
	/// Constructors without a style source copy from Default, which creates it on first use.
	/// </summary>
	public ExceptionDialog(string exception, string? errorLabelText = null, string? buttonText = null) : this(Default, exception, errorLabelText, buttonText) { }

	public static Task Show(ExceptionDialog copySettingsFrom, Exception exception, string? errorLabelText = null, string? buttonText = null)
	{
		var dialog = new ExceptionDialog(copySettingsFrom, exception, errorLabelText, buttonText);
		return App.Director.PushState(dialog, PopTaskMode.Immediate);
	}
	public static Task Show(ExceptionDialog copySettingsFrom, string exception, string? errorLabelText = null, string? buttonText = null)
	{
		var dialog = new ExceptionDialog(copySettingsFrom, exception, errorLabelText, buttonText);
		return App.Director.PushState(dialog, PopTaskMode.Immediate);
	}

	public static Task Show(Exception exception, string? errorLabelText = null, string? buttonText = null)
	{
		var dialog = new ExceptionDialog(exception, errorLabelText, buttonText);
		return App.Director.PushState(dialog, PopTaskMode.Immediate);
	}
	public static Task Show(string exception, string? errorLabelText = null, string? buttonText = null)
	{
		var dialog = new ExceptionDialog(exception, errorLabelText, buttonText);
		return App.Director.PushState(dialog, PopTaskMode.Immediate);
	}

	public void CopySettingsFrom(ExceptionDialog other)
	{
		if (other is null) throw new ArgumentNullException(nameof(other));

		base.CopySettingsFrom(other);

		OuterBox.CopySettingsFrom(other.OuterBox);
		ErrorLabel.CopySettingsFrom(other.ErrorLabel);
		// If the source field carries the SettingsCopied handler, as Default's does, this copy
		// makes the field non-editable.
		ExceptionField.CopySettingsFrom(other.ExceptionField);
		ButtonBox.CopySettingsFrom(other.ButtonBox);
		Button.CopySettingsFrom(other.Button);
	}
}
