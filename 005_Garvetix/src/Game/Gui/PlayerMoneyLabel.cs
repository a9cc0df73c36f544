/*
 * A HUD label showing the local player's money. Like the fuel label, it counts toward the new
 * value over LERP_DURATION seconds, but its target is Money plus DisplayDelta. The text is
 * formatted through OverrideTextFormat when that is set. The text colour marks a negative figure.
 * While the shown value lags behind the target, a looping tick-up or tick-down sound plays; the
 * sound is released once the two match.
 */
using System;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling.Gui;
using Halfling.Gui.Components.Text;

namespace Garvetix.Game.Gui;

internal class PlayerMoneyLabel : Label
{
	private const float LERP_DURATION = 0.5f;

	private int _prevMoney;

	private int _newMoney;

	private Halfling.Audio.SoundInstance _tickUpSound;

	private Halfling.Audio.SoundInstance _tickDownSound;

	private Halfling.Timing.Time _prevMoneyTime = Halfling.Timing.Time.MinValue;

	public GameRoot Game
	{
		get;
	}

	public bool UpdatingEnabled
	{
		get;
		set;
	} = true;


	/// <summary>
	/// Added to the player's money for display, so a reward can hold back an amount and count
	/// it up later.
	/// </summary>
	public int DisplayDelta
	{
		get;
		set;
	}

	/// <summary>
	/// Builds the label text from the animated amount when set; when it is null, ToMoneyString is
	/// used.
	/// </summary>
	public Func<int, string> OverrideTextFormat
	{
		get;
		set;
	}

	public PlayerMoneyLabel(GameRoot game)
	{
		if (game == null)
		{
			throw new ArgumentNullException(nameof(game));
		}
		Game = game;
		PlayerState localPlayerState = game.LocalPlayerState;
		_prevMoney = localPlayerState.Money;
		_newMoney = localPlayerState.Money;
		base.Text = localPlayerState.Money.ToMoneyString();
		base.ToolTips.TextProvider = Strings.KeyString("Hud/MoneyTip");
		base.BeforeFrameDraw += OnBeforeFrameDraw;
	}

	private void OnBeforeFrameDraw(object sender, EventArgs e)
	{
		if (!UpdatingEnabled)
		{
			return;
		}
		double t = Halfling.Mathx.InverseLerp(_prevMoneyTime, _prevMoneyTime + LERP_DURATION, Halfling.App.Clock.Time);
		int shownMoney = Halfling.Mathx.Lerp(_prevMoney, _newMoney, t);
		PlayerState localPlayerState = Game.LocalPlayerState;
		int money = localPlayerState.Money + DisplayDelta;
		// Starting the new animation from the shown amount avoids a jump when the target changes
		// mid-count.
		if (money != _newMoney)
		{
			_prevMoney = shownMoney;
			_prevMoneyTime = Halfling.App.Clock.Time;
			_newMoney = money;
		}
		base.Text = (OverrideTextFormat?.Invoke(shownMoney) ?? shownMoney.ToMoneyString());
		// The colour follows the animated value, so the insufficient-money colour appears only
		// once the count goes below zero.
		base.TextRenderer.Color = ((shownMoney >= 0) ? WidgetRules.Instance.MoneyTextColor : WidgetRules.Instance.InsufficientMoneyTextColor);
		// Compares the target with the value on screen: counting up, counting down, or settled.
		if (money > shownMoney)
		{
			PlayTickUpSound();
		}
		else if (money < shownMoney)
		{
			PlayTickDownSound();
		}
		else
		{
			StopTickSounds();
		}
	}

	/// <summary>
	/// Turns off looping on the down sound so it ends, and starts a looping up sound only if none
	/// is playing. The field is cleared after the sound stops so a later call can start a new one.
	/// </summary>
	private async void PlayTickUpSound()
	{
		if (_tickDownSound != null)
		{
			_tickDownSound.Loop = false;
		}
		if (_tickUpSound == null)
		{
			_tickUpSound = Halfling.App.Audio.Play(GameApp.Rules.Game.GameGui.MoneyTickUpSound, Game.Gui.InterfaceAudioGroup, true);
			await _tickUpSound.UntilStopped();
			_tickUpSound = null;
		}
	}

	private async void PlayTickDownSound()
	{
		if (_tickUpSound != null)
		{
			_tickUpSound.Loop = false;
		}
		if (_tickDownSound == null)
		{
			_tickDownSound = Halfling.App.Audio.Play(GameApp.Rules.Game.GameGui.MoneyTickDownSound, AudioGroups.Interface, true);
			await _tickDownSound.UntilStopped();
			_tickDownSound = null;
		}
	}

	/// <summary>
	/// Clearing Loop lets each sound finish its current play instead of being cut off.
	/// </summary>
	private void StopTickSounds()
	{
		if (_tickDownSound != null)
		{
			_tickDownSound.Loop = false;
		}
		if (_tickUpSound != null)
		{
			_tickUpSound.Loop = false;
		}
	}
}
