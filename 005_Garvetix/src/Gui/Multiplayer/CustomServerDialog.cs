using System;
using System.Threading.Tasks;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Events;
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Dialogs;

namespace Garvetix.Gui.Multiplayer
{
	internal partial class CustomServerDialog : DialogBase
	{
		public enum DialogResponse
		{
			None,
			Okay, Cancel
		}



		private readonly TextEditField _nickname, _address, _port, _password;
		private readonly Button _okayBtn;



		public DialogResponse Response { get; private set; }
		public string? Nickname => _nickname.Text.Trim();
		public string? Address => _address.Text.Trim();
		public int? Port => int.TryParse(_port.Text.Trim(), out int port) ? port : null;
		/// <summary>
		/// An empty password is reported as null, not as an empty string.
		/// </summary>
		public string? Password => _password.Text != "" ? _password.Text : null;



		public static async Task<ServerInfo?> Show
			(string defaultNickname = "", string defaultAddress = "", int? defaultPort = null, string? defaultPassword = null)
		{
			var csd = new CustomServerDialog(defaultNickname, defaultAddress, defaultPort, defaultPassword);
			await App.Director.PushState(csd);
			// Only an Okay response yields server details; cancelling or closing another way
			// returns null.
			return csd.Response == DialogResponse.Okay ? new ServerInfo(csd.Nickname!, csd.Address!, csd.Port, csd.Password) : null;
		}



		private void RefreshOkayButton()
		{
			// Whitespace-only nickname or address keeps the button inactive, matching the trimmed
			// values returned later.
			_okayBtn.SelfInputActive = !string.IsNullOrWhiteSpace(_nickname.Text) && !string.IsNullOrWhiteSpace(_address.Text);
		}



		private void OnOkayClicked(object? sender, EventArgs e)
		{
			// Re-checks the enabled state so a click that arrives while disabled cannot confirm.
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
			// Normalises the field to the parsed number, or clears it when the text is not a valid
			// integer, e.g. "80a" becomes empty.
			_port.Text = Port?.ToString() ?? "";
		}
	}
}
