using Garvetix.Game.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;
using System;

namespace Garvetix.Gui.Multiplayer
{
	/// <summary>
	/// A chat: the messages received so far above, a text field and a send button below, and,
	/// in team games, a toggle that sends to the own team only. The messages live in a list the
	/// owner passes in, so they outlast the box (from the lobby into the game and back).
	/// </summary>
	internal class ChatBox : LayoutBox
	{
		readonly IChatProvider _chatProvider;
		readonly ITextProvider _nameProvider;
		readonly Func<int> _getTeam;

		protected readonly ScrollBox<Label> _messagesBox;
		protected readonly TextEditField _textField;
		protected readonly Button _sendBtn;
		/// <summary>
		/// The backing drawn behind the send button.
		/// </summary>
		protected readonly WidgetNineSlice _sendBtnBacking;
		/// <summary>
		/// Null when the chat has no teams.
		/// </summary>
		protected readonly ToggleButton _teamToggle;

		/// <summary>
		/// Every message shown, oldest first; the children of the messages box follow it one to
		/// one.
		/// </summary>
		public ListDataSource<ChatRecord> Messages { get; }

		/// <param name="chatProvider">Where messages come from and go to.</param>
		/// <param name="nameProvider">The local player's name, sent with each message.</param>
		/// <param name="inputActive">Whether the chat is open for typing from the start. The box
		/// takes input as any widget does: a lobby's chat is always open (its callers give false),
		/// and the game's chat box opens and closes itself.</param>
		/// <param name="scrollToNewest">Whether the messages scroll down to each new one.</param>
		/// <param name="messages">The messages so far; new ones are added to it.</param>
		/// <param name="getTeam">The local player's team, or null for a chat without teams.</param>
		/// <param name="inGame">Whether the chat belongs to a game under way rather than a lobby;
		/// in a game the team toggle starts on.</param>
		/// <param name="showSendButton">Whether the send button is shown; Enter sends either way.</param>
		public ChatBox(IChatProvider chatProvider, ITextProvider nameProvider, bool inputActive, bool scrollToNewest,
			ListDataSource<ChatRecord> messages, Func<int> getTeam = null, bool inGame = false, bool showSendButton = true)
		{
			_chatProvider = chatProvider ?? throw new ArgumentNullException(nameof(chatProvider));
			_nameProvider = nameProvider ?? throw new ArgumentNullException(nameof(nameProvider));
			_getTeam = getTeam;
			Messages = messages ?? new ListDataSource<ChatRecord>();

			var bottomBox = new LayoutBox();
			bottomBox.NineSlice.Flags = NineSliceFlags.None;
			bottomBox.DockMode = DockMode.Bottom;
			bottomBox.Height = 30;
			bottomBox.DockedChildren.WidgetPadding = new Vector2(5);
			DockedChildren.Add(bottomBox);

			_sendBtn = new Button();
			_sendBtn.TextProvider = Strings.KeyString("Chat/Send");
			_sendBtn.DockMode = DockMode.Right;
			_sendBtn.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
			_sendBtn.AutoSize.WidthPadding = 20;
			_sendBtn.SelfActive = showSendButton;
			_sendBtn.Clicked += (a, b) => Send();
			_sendBtnBacking = new WidgetNineSlice(_sendBtn);
			_sendBtnBacking.CopySettingsFrom(WidgetRules.Instance.HollowWidget.NineSlice);
			_sendBtn.Components.Insert(0, _sendBtnBacking);
			bottomBox.DockedChildren.Add(_sendBtn);

			if (getTeam != null)
			{
				_teamToggle = new ToggleButton();
				_teamToggle.TextProvider = Strings.KeyString("Chat/TeamOnly");
				_teamToggle.ToolTips.TextProvider = Strings.KeyString("Chat/TeamOnlyTip");
				_teamToggle.DockMode = DockMode.Right;
				_teamToggle.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
				_teamToggle.IsSelected = inGame;
				bottomBox.DockedChildren.Add(_teamToggle);
			}

			_textField = new TextEditField();
			_textField.DockMode = DockMode.Fill;
			_textField.MaxTextLength = Garvetix.Multiplayer.MPConfig.MaxChatTextLength;
			_textField.TextEditController.EnterPressed += (a, b) => Send();
			bottomBox.DockedChildren.Add(_textField);
			if (_teamToggle != null)
			{
				// The team key flips the toggle while the player types. The game's chat field keeps
				// the keys from everything else while focused, so its filter is lifted to read it.
				_textField.BeforeInputWhileFocused(delegate
				{
					var inputFilter = App.Input.InputFilter;
					App.Input.InputFilter = null;
					bool wasPressed = Inputs.Multiplayer.ToggleTeamChat.WasPressed;
					App.Input.InputFilter = inputFilter;
					if (wasPressed)
						_teamToggle.IsSelected = !_teamToggle.IsSelected;
				});
			}

			_messagesBox = new ScrollBox<Label>();
			_messagesBox.AnchorRect = AnchorPresets.Fill;
			_messagesBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			_messagesBox.Children.BindToData(Messages, record => new Label
			{
				Text = record.Text,
				TextRenderer =
				{
					XmlFormatting = true,
					HAlignment = HAlignment.Left,
					OversizeMode = OversizeMode.Wrap,
				},
				AutoSize = { AutoHeightMode = AutoSizeMode.Automatic },
			});
			if (scrollToNewest)
			{
				_messagesBox.Children.ChildAdded += (a, b) =>
					Root?.AddOneTimePreInputOrDrawCallback(
						delegate { _messagesBox.VerticalScrollBar.Value = _messagesBox.VerticalScrollBar.MaxValue; },
						int.MaxValue);
			}
			AddChild(_messagesBox);

			_chatProvider.ChatReceived += OnChatReceived;
			Unparented += (a, b) => _chatProvider.ChatReceived -= OnChatReceived;
			Parented += (a, b) =>
			{
				_chatProvider.ChatReceived -= OnChatReceived;
				_chatProvider.ChatReceived += OnChatReceived;
			};
		}

		void Send()
		{
			string text = TextUtils.SanitizeChatText(_textField.Text);
			if (string.IsNullOrWhiteSpace(text) || !_chatProvider.CanSendChat)
			{
				return;
			}
			int? team = _teamToggle != null && _teamToggle.IsSelected ? _getTeam() : null;
			var message = new ChatMessage(_nameProvider.Text, text, team);
			_chatProvider.SendChat(message);
			// No provider hands a message back to its sender, so the own line is shown here.
			OnChatReceived(message);
			_textField.Text = "";
		}

		/// <summary>
		/// A message for a team reaches only that team's players.
		/// </summary>
		void OnChatReceived(ChatMessage message)
		{
			if (message.Team is int team && (_getTeam == null || _getTeam() != team))
			{
				return;
			}
			string name = StringTools.EscapeForXml(message.PlayerName);
			string text = StringTools.EscapeForXml(message.Text);
			string line = message.Team.HasValue
				? Strings.FormatText("Chat/TeamMessageFmt", name, text)
				: Strings.FormatText("Chat/MessageFmt", name, text);
			Messages.Add(new ChatRecord(line, App.Clock.Time));
		}
	}
}
