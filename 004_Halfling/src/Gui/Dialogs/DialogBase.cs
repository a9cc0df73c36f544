using System;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Gui.Layout;
using Halfling.Serialization;

namespace Halfling.Gui.Dialogs;

/// <summary>Base class for things that should limbo the state behind it.</summary>
[ReflectiveSerialization(Explicit = true)]
public abstract partial class DialogBase : GuiRoot
{
	/// <summary>
	/// With the global scale opaque, the dialog's own background alpha alone decides in Draw
	/// whether the states behind it are drawn.
	/// </summary>
	static DialogBase() => GlobalBackgroundColorScale = Color.White;

	/// <summary>
	/// The default look of a message dialog: a 400 wide box centered on the screen, the message
	/// above and a 50 high row of buttons docked along the bottom.
	/// </summary>
	protected static void SetDefaultMessageLayout(LayoutBox outerBox, Label messageLabel, LayoutBox buttonBox)
	{
		outerBox.CopySettingsFrom(LayoutBox.Default);
		outerBox.AnchorRect = AnchorPresets.Center;
		// With the center anchor, X = -200 and Width = 400 put the box from 200 left of
		// center to 200 right of it. The height comes from auto-size around the vertical
		// middle and is never below 150.
		outerBox.X = -200;
		outerBox.Width = 400;
		outerBox.AutoSize.AutoHeightMode = AutoSizeMode.Enable;
		outerBox.AutoSize.Anchor = new Vector2(0.5f, 0.5f);
		outerBox.AutoSize.MinHeight = 150;
		outerBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		outerBox.Children.BorderPadding = new Borders(10f);
		outerBox.DockedChildren.BorderPadding = new Borders(10f, 0f, 10f, 10f);
		outerBox.RenderSettings.PerformanceMode = RenderPerformanceMode.Static;

		messageLabel.CopySettingsFrom(Label.Default);
		messageLabel.AnchorRect = AnchorPresets.Fill;
		messageLabel.AutoSize.AutoHeightMode = AutoSizeMode.CalculateOnly;

		buttonBox.CopySettingsFrom(LayoutBox.Default);
		buttonBox.Height = 50f;
		buttonBox.DockMode = DockMode.Bottom;
		buttonBox.NineSlice.SelfActive = false;
	}

	public void CopySettingsFrom(DialogBase other)
	{
		if (other is null) throw new ArgumentNullException(nameof(other));

		RootWidget.CopySettingsFrom(other.RootWidget);

		BackgroundColor = other.BackgroundColor;
		UpdateParent = other.UpdateParent;
	}

	protected override void PushedDelayed()
	{
		base.PushedDelayed();

		RootWidget.SelfActive = true;
	}

	protected override void PoppedDelayed()
	{
		base.PoppedDelayed();

		RootWidget.SelfActive = false;
	}

	protected override void Update(Action updateParent)
	{
		base.Update(updateParent);

		// States behind the dialog keep updating only when UpdateParent is set. Otherwise they are
		// frozen while it is shown.
		if (UpdateParent) updateParent();
	}

	protected override void Draw(Action drawParent)
	{
		// draw parent states underneath if the background is not fully opaque
		Color dim = BackgroundColor * GlobalBackgroundColorScale;
		if (dim.A < 1f) drawParent();

		// then dim them with the background, over the whole screen
		if (dim.A > 0f && App.Graphics is not null)
		{
			using (App.Graphics.PushTransform(Matrix.Identity))
			{
				App.Graphics.SetToMaterial(null);
				var quad = new Quad(new Rect(-1, -1, 2, 2), dim);
				App.Graphics.Draw(ref quad);
			}
		}

		base.Draw(drawParent);
	}

	/// <summary>
	/// The dialog stays in limbo for as long as its root widget still renders.
	/// </summary>
	protected override bool KeepInLimbo() => RootWidget.IsRenderingActive;
}
