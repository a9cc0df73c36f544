using System;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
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
		if (BackgroundColor.A * GlobalBackgroundColorScale.A < 1f) drawParent();

		base.Draw(drawParent);
	}

	/// <summary>
	/// The dialog stays in limbo for as long as its root widget still renders.
	/// </summary>
	protected override bool KeepInLimbo() => RootWidget.IsRenderingActive;
}
