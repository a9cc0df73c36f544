using System;
using System.Threading.Tasks;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;

namespace Garvetix.Game.Gui.Paint
{
    /// <summary>
    /// Modal list of saved paint schemes; the caller awaits Show for the pick.
    /// </summary>
    internal class PaintSchemeDialog : DialogBase
    {
        private const int DEFAULT_WIDTH = 800;
        private const int DEFAULT_HEIGHT = 600;

        private readonly WindowBox _window;
        private readonly Button _okayBtn;
        private readonly ListBox<ImageListItem> _schemes;
        
        public PaintGuiRules Rules => GameApp.Rules.Game.GameGui.Paint;

        public DialogResponse Response { get; private set; } = DialogResponse.None;

        /// <summary>
        /// Null when no row is selected; each row carries its scheme in UserData.
        /// </summary>
        public PaintScheme PaintScheme => (PaintScheme)_schemes.SelectedWidget?.UserData;

        public static async Task<PaintScheme> Show(ShipRules shipRules)
        {
            var psd = new PaintSchemeDialog(shipRules);
            
            await Halfling.App.Director.PushState(psd);

            // Any outcome but confirmation, including closing without choosing, yields null.
            return psd.Response == DialogResponse.Confirmed
                ? psd.PaintScheme
                : null;
        }
        
        private void OnCanceled(object sender, EventArgs e)
        {
            Response = DialogResponse.Canceled;
            Halfling.App.Director.PopState(this);
            Canceled?.Invoke(this, EventArgs.Empty);
        }
        
        private void OnConfirmed(object sender, EventArgs e)
        {
            // The okay button stays inactive until a scheme is chosen, so confirming with nothing
            // selected does nothing.
            if (!_okayBtn.SelfInputActive) return;
            
            Response = DialogResponse.Confirmed;
            Halfling.App.Director.PopState(this);
            Confirmed?.Invoke(this, EventArgs.Empty);
        }

        private void OnSchemeSelected(object sender, WidgetEventArgs e)
        {
            _okayBtn.SelfInputActive = true;
        }

        public event EventHandler<EventArgs> Canceled;

        public event EventHandler<EventArgs> Confirmed;


        private async void OnDeleteClicked(object a, EventArgs b)
        {
            // The suppress key skips the confirmation prompt.
            var suppressConfirm = Inputs.General.SuppressConfirmation;
            if (suppressConfirm || await TwoButtonDialog.Show(Strings.GetText("LoadPaintScheme/ConfirmDelete")) == TwoButtonDialog.DialogResponse.Button1)
            {
                // The selection is read after the awaited prompt, because it may have changed
                // while the prompt was open.
                var schemeWidget = _schemes.SelectedWidget;
                if (schemeWidget != null)
                {
                    var scheme = (PaintScheme) schemeWidget.UserData;
                    Settings.PaintSchemes.Remove(scheme);
                    _schemes.Children.Remove(schemeWidget);
                    // With the selected row gone, confirming is disabled until another scheme is
                    // picked.
                    _okayBtn.SelfInputActive = false;
                }
            }
        }

        public enum DialogResponse
        {
            None,
            Confirmed,
            Canceled
        }
    }
}
