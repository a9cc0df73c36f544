/*
 * Shows a modal list of paint schemes for the player to pick from, and lets them delete schemes
 * from the saved settings. Show pushes the dialog, awaits it, and returns the selected scheme only
 * when the confirm path ran. Selecting an item enables the okay button, and deleting an item
 * disables it again.
 */
using System;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Geometry;
using Halfling.Gui.Components.Hierarchy;

namespace Garvetix.Gui;

partial class PaintSchemeDialog : DialogBase
{
	const int DEFAULT_WIDTH = 800;
	const int DEFAULT_HEIGHT = 600;

	public enum DialogResponse
	{
		None,
		Confirmed,
		Canceled
	}

	public event EventHandler<EventArgs> Canceled;
	public event EventHandler<EventArgs> Confirmed;

	public PaintGuiRules Rules => GameApp.Rules.Game.GameGui.Paint;
	public DialogResponse Response { get; private set; }
	/// <summary>
	/// Null when nothing is selected; each item's UserData must hold a PaintScheme.
	/// </summary>
	public PaintScheme? PaintScheme => (PaintScheme?)_schemes.SelectedWidget?.UserData;

	readonly WindowBox _window;
	readonly Button _okayBtn;
	readonly ListBox<ImageListItem> _schemes;

	public static async Task<PaintScheme?> Show(ShipRules shipRules)
	{
		var psd = new PaintSchemeDialog(shipRules);
		await App.Director.PushState(psd);
		// Response stays None unless OnCanceled or OnConfirmed set it, so any outcome other than
		// confirmation returns null.
		return psd.Response == DialogResponse.Confirmed ? psd.PaintScheme : null;
	}

	void OnCanceled(object sender, EventArgs e)
	{
		Response = DialogResponse.Canceled;
		// Response is set before the pop, so the awaiting Show already sees it.
		App.Director.PopState(this);
		Canceled?.Invoke(this, EventArgs.Empty);
	}

	void OnConfirmed(object sender, EventArgs e)
	{
		// Confirmation is ignored while the okay button is inactive, which keeps a null selection
		// from being returned as confirmed.
		if(!_okayBtn.SelfInputActive)
		{
			return;
		}
		Response = DialogResponse.Confirmed;
		App.Director.PopState(this);
		Confirmed?.Invoke(this, EventArgs.Empty);
	}

	void OnSchemeSelected(object sender, WidgetEventArgs e)
	{
		_okayBtn.SelfInputActive = true;
	}

	async void OnDeleteClicked(object sender, EventArgs e)
	{
		// The suppress input skips the prompt and deletes at once.
		bool confirmed = Inputs.General.SuppressConfirmation;
		if(!confirmed)
		{
			var response = await TwoButtonDialog.Show(Strings.GetText("LoadPaintScheme/ConfirmDelete"));
			confirmed = response == TwoButtonDialog.DialogResponse.Yes1;
		}
		if(confirmed)
		{
			var selected = _schemes.SelectedWidget;
			if(selected is not null)
			{
				var scheme = (PaintScheme)selected.UserData;
				Settings.PaintSchemes.Remove(scheme);
				_schemes.Children.Remove(selected);
				// The deleted item was the selection, so confirming stays blocked until another
				// scheme is picked.
				_okayBtn.SelfInputActive = false;
			}
		}
	}
}
