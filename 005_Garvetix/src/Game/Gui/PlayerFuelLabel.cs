/*
 * A HUD label showing the local player's FTL fuel. When the value changes, the label counts from
 * the shown figure to the new one over LERP_DURATION seconds. Before each frame is drawn it
 * interpolates between _prevFuel and _newFuel by the time elapsed since _prevFuelTime. If the
 * player's fuel differs from _newFuel, it restarts the animation from the value currently on
 * screen.
 */
using System;
using Garvetix.Localization;
using Halfling.Gui;
using Halfling.Gui.Components.Text;

namespace Garvetix.Game.Gui;

internal class PlayerFuelLabel : Label
{
	private const float LERP_DURATION = 0.5f;

	private int _prevFuel;

	private int _newFuel;

	private Halfling.Timing.Time _prevFuelTime = Halfling.Timing.Time.MinValue;

	public GameRoot Game
	{
		get;
	}

	public bool UpdatingEnabled
	{
		get;
		set;
	} = true;


	public PlayerFuelLabel(GameRoot game)
	{
		if (game == null)
		{
			throw new ArgumentNullException(nameof(game));
		}
		Game = game;
		PlayerState localPlayerState = game.LocalPlayerState;
		_prevFuel = localPlayerState.FtlFuel;
		_newFuel = localPlayerState.FtlFuel;
		base.TextRenderer.XmlFormatting = true;
		base.Text = localPlayerState.FtlFuel.ToXmlFuelString(base.TextRenderer.FontSize);
		base.ToolTips.TextProvider = Strings.KeyString("Hud/FtlFuelTip");
		base.BeforeFrameDraw += OnBeforeFrameDraw;
	}

	private void OnBeforeFrameDraw(object sender, EventArgs e)
	{
		if (!UpdatingEnabled)
		{
			return;
		}
		// Example: fuel goes from 10 to 20 and 0.25 s pass, so t is 0.5 and 15 is shown.
		double t = Halfling.Mathx.InverseLerp(_prevFuelTime, _prevFuelTime + LERP_DURATION, Halfling.App.Clock.Time);
		int shownFuel = Halfling.Mathx.Lerp(_prevFuel, _newFuel, t);
		PlayerState localPlayerState = Game.LocalPlayerState;
		// Restarting from shownFuel, not _newFuel, keeps a change that arrives mid-animation from
		// making the text jump.
		if (localPlayerState.FtlFuel != _newFuel)
		{
			_prevFuel = shownFuel;
			_prevFuelTime = Halfling.App.Clock.Time;
			_newFuel = localPlayerState.FtlFuel;
		}
		base.Text = shownFuel.ToXmlFuelString(base.TextRenderer.FontSize);
	}
}
