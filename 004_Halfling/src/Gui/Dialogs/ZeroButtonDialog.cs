/*
 * Builds a dialog that shows only a message: the constructor creates an outer box holding a label,
 * copies the styling of a source dialog onto both, then sets the message text. Default is a lazily
 * built template that the one-argument constructor copies from.
 */
using System;
using Halfling.Geometry;
using Halfling.Graphics.RenderTrees;
using Halfling.Serialization;

namespace Halfling.Gui.Dialogs;

/// <summary>A dialog with a message and no button: the code that shows it pops it when done.</summary>
[ReflectiveSerialization(Explicit = true)]
public class ZeroButtonDialog : DialogBase
{
	/// <summary>
	/// Null until Default is first read; assigning Default replaces the template that later
	/// one-argument dialogs copy.
	/// </summary>
	private static ZeroButtonDialog? p_default;

	/// <summary>
	/// Built lazily with a null source so reading it does not recurse: a 400 wide box centered on
	/// the screen, sized to the message.
	/// </summary>
	public static ZeroButtonDialog Default
	{
		get
		{
			if (p_default is null)
			{
				// A null source skips CopySettingsFrom, so building the template does not read
				// Default again.
				p_default = new ZeroButtonDialog(null, "");

				p_default.OuterBox.CopySettingsFrom(LayoutBox.Default);
				p_default.OuterBox.AnchorRect = AnchorPresets.Center;
				// With the centered anchor, X of -200 and width 400 put the box's middle on the
				// screen's center: -200 + 400 / 2 = 0.
				p_default.OuterBox.X = -200;
				p_default.OuterBox.Width = 400;
				p_default.OuterBox.AutoSize.AutoHeightMode = AutoSizeMode.Enable;
				p_default.OuterBox.AutoSize.Anchor = new Vector2(0.5f, 0.5f);
				p_default.OuterBox.AutoSize.MinHeight = 100;
				p_default.OuterBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
				p_default.OuterBox.Children.BorderPadding = new Borders(10f);
				p_default.OuterBox.RenderSettings.PerformanceMode = RenderPerformanceMode.Static;

				p_default.MessageLabel.CopySettingsFrom(Label.Default);
				p_default.MessageLabel.AnchorRect = AnchorPresets.Fill;
				p_default.MessageLabel.AutoSize.AutoHeightMode = AutoSizeMode.CalculateOnly;
			}
			return p_default;
		}
		set => p_default = value;
	}

	public LayoutBox OuterBox { get; }

	public Label MessageLabel { get; }

	public ZeroButtonDialog(ZeroButtonDialog? copySettingsFrom, string message)
	{
		if (message is null) throw new ArgumentNullException(nameof(message));

		OuterBox = new LayoutBox(null);
		AddChild(OuterBox);

		MessageLabel = new Label(null);
		OuterBox.AddChild(MessageLabel);

		// The message is set after the copy, so any label text copied from the source is
		// overwritten.
		if (copySettingsFrom is not null) CopySettingsFrom(copySettingsFrom);

		MessageLabel.Text = message;
	}

	/// <summary>
	/// Reading Default here builds the template on the first use.
	/// </summary>
	public ZeroButtonDialog(string message) : this(Default, message) { }

	public void CopySettingsFrom(ZeroButtonDialog other)
	{
		if (other is null) throw new ArgumentNullException(nameof(other));

		base.CopySettingsFrom(other);

		// Both parts already exist, because the constructor creates them before it calls this
		// method.
		OuterBox.CopySettingsFrom(other.OuterBox);
		MessageLabel.CopySettingsFrom(other.MessageLabel);
	}

	public override string ToString() =>
		base.ToString() + " \"" + MessageLabel.Text + "\"";
}
