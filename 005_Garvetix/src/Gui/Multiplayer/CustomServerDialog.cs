/*
 * A modal dialog that collects a nickname, an address, an optional port and an optional password
 * for a server connection. Show builds the dialog, pushes it onto the director's state stack and
 * awaits it. The Okay and Cancel handlers set Response and pop the state, which lets Show
 * continue. Show returns a ServerInfo only when Response is Okay, and null otherwise. The nickname
 * and address change handlers keep the Okay button active only while both fields are non-blank.
 */
using System;
using System.Threading.Tasks;
using Garvetix.Multiplayer;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Dialogs;

namespace Garvetix.Gui.Multiplayer
{
	internal partial class CustomServerDialog : DialogBase
	{
		/// <summary>
		/// Response starts as None, and only the Okay and Cancel handlers change it.
		/// </summary>
		public enum DialogResponse
		{
			None,
			Okay, Cancel
		}



		private readonly TextEditField _nickname, _address, _port, _password;
		private readonly Button _okayBtn;



		public DialogResponse Response { get; private set; }
		/// <summary>
		/// Trimmed, so the ServerInfo built in Show gets values without surrounding whitespace.
		/// </summary>
		public string? Nickname => _nickname.Text.Trim();
		public string? Address => _address.Text.Trim();
		/// <summary>
		/// Blank or non-numeric text gives null, and no range check is made: " 8080 " gives 8080,
		/// "80a" gives null.
		/// </summary>
		public int? Port => int.TryParse(_port.Text.Trim(), out int port) ? port : null;
		/// <summary>
		/// Not trimmed: an empty field maps to null, but a whitespace-only password is returned as
		/// typed.
		/// </summary>
		public string? Password => _password.Text != "" ? _password.Text : null;



		/// <summary>
		/// A window with the four fields (each prefilled from the arguments) and Okay/Cancel; Okay
		/// stays inactive until the nickname and the address are filled in.
		/// </summary>
		public CustomServerDialog(string defaultNickname, string defaultAddress, int? defaultPort, string? defaultPassword)
		{
			var window = new WindowBox
			{
				Size = (400, 300),
			};
			window.BoundsProvider = RootWidget;
			window.TitleTextProvider = Strings.KeyString("CustomServerDialog/DialogName");
			// With AutoClose off, the close button goes through OnCancelClicked, so closing the
			// window also records Cancel and pops the state.
			window.AutoClose = false;
			window.CloseButton.Clicked += OnCancelClicked;
			window.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			window.Children.BorderPadding = new Borders(10);
			window.Children.WidgetPadding = new Vector2(10);
			AddChild(window);

			_nickname = new TextEditField { Text = defaultNickname ?? "" };
			_nickname.TextChanged += OnNicknameChanged;
			window.AddChild(UITools.WrapInLabeledBox(_nickname, Strings.KeyString("CustomServerDialog/Nickname"), 40));

			_address = new TextEditField { Text = defaultAddress ?? "" };
			_address.TextChanged += OnAddressChanged;
			window.AddChild(UITools.WrapInLabeledBox(_address, Strings.KeyString("CustomServerDialog/Address"), 40));

			_port = new TextEditField { Text = defaultPort?.ToString() ?? "" };
			// Normalised on defocus rather than on every keystroke, so partial input is not
			// rewritten while typing.
			_port.FocusController.Defocused += OnPortEditFinished;
			window.AddChild(UITools.WrapInLabeledBox(_port, Strings.KeyString("CustomServerDialog/Port"), 40));

			_password = new TextEditField(TextEditField.DefaultSingleLinePassword) { Text = defaultPassword ?? "" };
			window.AddChild(UITools.WrapInLabeledBox(_password, Strings.KeyString("CustomServerDialog/Password"), 40));

			var bottomBar = new SimpleBox
			{
				DockMode = DockMode.Bottom,
				Height = 50,
			};
			window.DockedChildren.Add(bottomBar);

			_okayBtn = new Button(WidgetRules.Instance.GoodButton)
			{
				PercentileRect = new Rect(0, 0, 45, 100),
				TextProvider = Strings.KeyString("Misc/Okay"),
				Hotkey = Inputs.General.Confirm,
			};
			_okayBtn.Clicked += OnOkayClicked;
			bottomBar.AddChild(_okayBtn);

			var cancelBtn = new Button
			{
				PercentileRect = new Rect(55, 0, 45, 100),
				TextProvider = Strings.KeyString("Misc/Cancel"),
				Hotkey = Inputs.General.Cancel,
			};
			cancelBtn.Clicked += OnCancelClicked;
			bottomBar.AddChild(cancelBtn);

			WidgetRules.AddDialogTweens(this, window);

			// Applies the prefilled defaults to the button's initial state, so empty default
			// nickname or address leaves Okay inactive.
			RefreshOkayButton();
		}

		public static async Task<ServerInfo?> Show
			(string defaultNickname = "", string defaultAddress = "", int? defaultPort = null, string? defaultPassword = null)
		{
			var csd = new CustomServerDialog(defaultNickname, defaultAddress, defaultPort, defaultPassword);
			await App.Director.PushState(csd);
			// Okay is only recorded while nickname and address are non-blank, so the
			// null-forgiving Nickname and Address pass the trimmed field texts.
			return csd.Response == DialogResponse.Okay ? new ServerInfo(csd.Nickname!, csd.Address!, csd.Port, csd.Password) : null;
		}



		private void RefreshOkayButton()
		{
			_okayBtn.SelfInputActive = !string.IsNullOrWhiteSpace(_nickname.Text) && !string.IsNullOrWhiteSpace(_address.Text);
		}



		private void OnOkayClicked(object? sender, EventArgs e)
		{
			// Checked again here, so Okay is not recorded while nickname or address is blank,
			// whatever raised Clicked.
			if (_okayBtn.SelfInputActive)
			{
				Response = DialogResponse.Okay;
				App.Director.PopState(this);
			}
		}

		private void OnCancelClicked(object? sender, EventArgs e)
		{
			Response = DialogResponse.Cancel;
			App.Director.PopState(this);
		}

		private void OnNicknameChanged(object? sender, ValueChangedEventArgs<string> e)
		{
			RefreshOkayButton();
		}

		private void OnAddressChanged(object? sender, ValueChangedEventArgs<string> e)
		{
			RefreshOkayButton();
		}

		private void OnPortEditFinished(object? sender, EventArgs e)
		{
			// Rewrites the field from the parsed value: "08080" becomes "8080", and unparsable
			// text such as "abc" is cleared.
			_port.Text = Port?.ToString() ?? "";
		}
	}
}
