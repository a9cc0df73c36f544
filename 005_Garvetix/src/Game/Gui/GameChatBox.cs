/*
 * An in-game chat overlay that sits passive over the game until the chat key switches its own
 * input on. While inactive it blocks inputs below it, hides its scroll bar and frames through
 * inverted active-state toggles, and hides messages older than TIMEOUT on each input pass.
 * Activating shows every message, restores the scroll bar, stops blocking and focuses the text
 * field. Deactivating reverses this. Both switches scroll to the newest message on the next
 * pre-input or draw pass. _wasJustOpened links the chat-key handler to the field's SendChat check.
 */
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Garvetix.Input;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Input;
using System;

namespace Garvetix.Game.Gui;

internal class GameChatBox : ChatBox {
	/// <summary>
	/// Age, in App.Clock.Time units, after which a message is hidden while inactive; at time 100 a
	/// message stamped 65 is hidden and one stamped 75 stays.
	/// </summary>
	private const float TIMEOUT = 30;
	/// <summary>
	/// Set when the chat key opens the box, then cleared by the field's first input pass, so that
	/// pass can never close the box again.
	/// </summary>
	private bool _wasJustOpened;

	public GameChatBox(IChatProvider chatProvider, ITextProvider nameProvider,
	                   ListDataSource<ChatRecord> messages, Func<int> getTeam) :
		base(chatProvider, nameProvider, inputActive: true, true, messages, getTeam,
		     inGame: false, false) {
		Size = new Vector2(450, 250);
		SelfInputActive = false;
		InputBlockMode = InputBlockMode.BlockInputsBelow;
		_textField.BlockOtherInputWhileFocused = true;
		_textField.StateDisabledTextRenderer.Color = Color.TransparentWhite;
		// Clears the input filter only long enough to read SendChat, so the filter cannot hide
		// that press while the focused field blocks other input. It then puts the filter back. A
		// send press closes the box.
		_textField.BeforeInputWhileFocused(delegate {
			if (!_wasJustOpened) {
				IInputFilter inputFilter = App.Input.InputFilter;
				App.Input.InputFilter = null;
				bool wasPressed = Inputs.Multiplayer.SendChat.WasPressed;
				App.Input.InputFilter = inputFilter;
				if (wasPressed) {
					SelfInputActive = false;
				}
			}
			else {
				_wasJustOpened = false;
			}
		});
		// A zero width hides the scroll bar while inactive; activation restores the default width.
		_messagesBox.VerticalScrollBar.Width = 0;
		// Later labels get the shadow font here, and labels that already exist get it in the loop
		// below.
		_messagesBox.Children.ChildAdded += delegate(object sender,
			                             ChildEventArgs<Halfling.Gui.Label>
				                             args) {
			args.Child.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		};
		foreach (Halfling.Gui.Label child in _messagesBox.Children) {
			child.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		}

		_textField.ComponentToggles[_textField.NineSlice] =
			new SelfInputActiveStateToggle(this, inverted: true);
		// Wraps the existing toggle in an AndToggle instead of replacing it, so the button's own
		// disabled logic still applies alongside the active-state condition.
		_sendBtn.ComponentToggles[_sendBtn.StateDisabledNineSlice] =
			new AndToggle(new SelfInputActiveStateToggle(this, inverted: true),
			              _sendBtn.ComponentToggles[_sendBtn
				              .StateDisabledNineSlice]);
		_sendBtn.ComponentToggles[_sendBtn.StateDisabledTextRenderer] =
			new AndToggle(new SelfInputActiveStateToggle(this, inverted: true),
			              _sendBtn.ComponentToggles[_sendBtn
				              .StateDisabledTextRenderer]);
		_sendBtn.ComponentToggles[_sendBtnBacking] =
			new SelfInputActiveStateToggle(this, inverted: true);
		if (_teamToggle != null) {
			_teamToggle.ComponentToggles[_teamToggle.StateDisabledNineSlice]
				=
				new AndToggle(new SelfInputActiveStateToggle(this, inverted: true),
				              _teamToggle.ComponentToggles[_teamToggle
					              .StateDisabledNineSlice]);
			_teamToggle.ComponentToggles[_teamToggle
				.StateDisabledTextRenderer] =
				new AndToggle(new SelfInputActiveStateToggle(this, inverted: true),
				              _teamToggle.ComponentToggles[_teamToggle
					              .StateDisabledTextRenderer]);
			_teamToggle.ComponentToggles[_teamToggle.SelectedDisabledNineSlice]
				=
				new AndToggle(new SelfInputActiveStateToggle(this, inverted: true),
				              _teamToggle.ComponentToggles[_teamToggle
					              .SelectedDisabledNineSlice]);
			_teamToggle.ComponentToggles[_teamToggle
				.DeselectedDisabledNineSlice] =
				new AndToggle(new SelfInputActiveStateToggle(this, inverted: true),
				              _teamToggle.ComponentToggles[_teamToggle
					              .DeselectedDisabledNineSlice]);
		}

		_messagesBox.ComponentToggles[_messagesBox.NineSlice] =
			new SelfInputActiveStateToggle(this, inverted: true);
		SelfInputActivated += delegate {
			ShowAllMessages();
			_messagesBox.VerticalScrollBar.Width = ScrollBox.Default.VerticalScrollBar.Width;
			InputBlockMode = InputBlockMode.BlockNone;
			// Deferred with top priority so the scroll jumps to MaxValue after the re-shown
			// messages have changed the range.
			Root.AddOneTimePreInputOrDrawCallback(
				delegate { _messagesBox.VerticalScrollBar.Value = _messagesBox.VerticalScrollBar.MaxValue; },
				int.MaxValue);
		};
		SelfInputDeactivated += delegate {
			HideOldMessages();
			_messagesBox.VerticalScrollBar.Width = 0;
			InputBlockMode = InputBlockMode.BlockInputsBelow;
			Root.AddOneTimePreInputOrDrawCallback(
				delegate { _messagesBox.VerticalScrollBar.Value = _messagesBox.VerticalScrollBar.MaxValue; },
				int.MaxValue);
		};
		this.BeforeInputWhileActive(delegate {
			if (Inputs.Game.Chat.WasPressed) {
				SelfInputActive = !SelfInputActive;
				if (SelfInputActive) {
					// Drains characters already typed, so the key press that opened the box is not
					// entered into the field.
					while (App.Keyboard.TypedCharacterCount > 0) {
						App.Keyboard.DequeueTypedChar();
					}

					_textField.FocusController.RequestFocus();
					_wasJustOpened = true;
				}
			}

			// Runs on every pass while inactive, so messages disappear as they age, not only at
			// deactivation.
			if (!SelfInputActive) {
				HideOldMessages();
			}
		});
	}

	/// <summary>
	/// Whether the box offers the team-only toggle, i.e. the game has teams.
	/// </summary>
	public bool HasTeamToggle => _teamToggle != null;

	/// <summary>
	/// Shows a message from the game itself (a player left, was kicked ...) among the players'
	/// messages. The text is plain, not markup.
	/// </summary>
	public void DisplaySystemMessage(string text) {
		// Escaped because message text is treated as markup; time stamps the record for
		// HideOldMessages.
		Messages.Add(new ChatRecord(StringTools.EscapeForXml(text), App.Clock.Time));
	}

	/// <summary>
	/// Walks from the newest message back and stops at the first hidden label, since anything older
	/// was hidden earlier. Label i must match Messages[i], in time order.
	/// </summary>
	private void HideOldMessages() {
		for (int i = _messagesBox.Children.Count - 1; i >= 0; i--) {
			if (!_messagesBox.Children[i].SelfActive) {
				break;
			}

			if (Messages[i].Time < App.Clock.Time - TIMEOUT) {
				_messagesBox.Children[i].SelfActive = false;
			}
		}
	}

	/// <summary>
	/// Indexes labels by Messages.Count, so both lists must be the same length.
	/// </summary>
	private void ShowAllMessages() {
		for (int i = 0; i < Messages.Count; i++) {
			_messagesBox.Children[i].SelfActive = true;
		}
	}
}
