using System;
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;

namespace Garvetix.Modes.Career.Comms
{
	/// <summary>
	/// Shown at the top of the screen while a hail rings: the local player hailing a ship, or an
	/// AI ship hailing one of the player's ships. Whoever adds it removes it when the ringing ends.
	/// </summary>
	internal class CommsCallWidget : SimpleBox
	{
		public Ship Callee { get; }

		/// <summary>
		/// The AI ship hailing the player, or null when the player is the caller.
		/// </summary>
		public Ship AICaller { get; }

		public CommsGuiRules Rules => GameApp.Rules.CareerMode.Gui.Comms;

		/// <summary>
		/// The local player hails <paramref name="callee"/>.
		/// </summary>
		public CommsCallWidget(Ship callee)
			: this(callee, null)
		{
		}

		/// <summary>
		/// <paramref name="aiCaller"/> hails the player's ship <paramref name="callee"/>; with a
		/// null caller the player is the one hailing.
		/// </summary>
		public CommsCallWidget(Ship callee, Ship aiCaller)
		{
			if (callee == null) throw new ArgumentNullException(nameof(callee));
			Callee = callee;
			AICaller = aiCaller;

			AnchorRect = new Rect(0.5f, 0f, 0.5f, 0f);
			Rect = new Rect(-200, 80, 400, 48);
			SelfInputActive = false;

			var icon = new Image(aiCaller != null ? Rules.AIHailingIcon : Rules.HailingIcon);
			icon.Rect = new Rect(4, 4, 40, 40);
			AddChild(icon);

			var text = new Label();
			text.AnchorRect = AnchorPresets.Fill;
			text.Left = 52;
			text.Right = -4;
			text.TextRenderer.HAlignment = HAlignment.Left;
			text.TextRenderer.VAlignment = VAlignment.Middle;
			text.TextRenderer.OversizeMode = OversizeMode.ShrinkFont;
			text.TextProvider = aiCaller != null
				? Strings.KeyStringFmt("CommsBox/AIHailingFmt", aiCaller.Metadata.ShipName, callee.Metadata.ShipName)
				: Strings.KeyStringFmt("CommsBox/HailingFmt", callee.Metadata.ShipName);
			AddChild(text);
		}
	}
}
