/*
 * Builds a modal feedback form and sends the user's text, an optional reply address and optional
 * attachments to a web service as one multipart POST. The constructor lays out the window, wires
 * the close and cancel paths to OnCanceled and leaves submit disabled until OnTextChanged sees
 * text. OnSubmitClicked gathers the attachments first, shows a sending dialog, posts, and then
 * replaces the dialogs according to the outcome. The saved-game option is offered only when a
 * GameRoot on the state stack allows saving, and Popped writes the email field into Settings
 * whenever the dialog leaves the stack.
 */
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.ObjectBits;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Garvetix.Gui
{
    class FeedbackDialog : DialogBase
    {

        /// <summary>
        /// Raised by OnSubmitClicked just before the screenshot is captured; static, so listeners
        /// subscribe without holding a dialog instance.
        /// </summary>
        public static event EventHandler<EventArgs> TakingScreenshot;
        /// <summary>
        /// Raised after the capture on both the normal path and the catch path, so each
        /// TakingScreenshot is followed by one TookScreenshot.
        /// </summary>
        public static event EventHandler<EventArgs> TookScreenshot;

        const int DEFAULT_WIDTH = 600;
        const int DEFAULT_HEIGHT = 600;

        /// <summary>
        /// Static, so the last typed text outlives the dialog instance; OnTextChanged overwrites it
        /// on every edit.
        /// </summary>
        static string s_rememberedText;

        readonly WindowBox _window;
        readonly TextEditField _textBox;
        readonly TextEditField _emailBox;
        readonly ToggleButton _screenshotToggle;
        readonly ToggleButton _savedGameToggle;
        readonly ToggleButton _errorLogToggle;
        readonly Button _submitBtn;

        public FeedbackDialog()
        {
            // The label is registered as a drop target and set as ToolTipDisplay, which is where
            // the tool tips set on the toggles, email field and email label are shown.
            var toolTipLabel = new ToolTipLabel();
            AddDropTarget(toolTipLabel);
            ToolTipDisplay = toolTipLabel;

            _window = new WindowBox {
                Size = new(DEFAULT_WIDTH, DEFAULT_HEIGHT)
            };

            // Minimum size equals the starting size, so the window can grow but never shrink below
            // 600 by 600.
            _window.ResizeController.MinSize = _window.Size;
            _window.BoundsProvider = RootWidget;
            _window.TitleTextProvider = Strings.KeyString("Feedback/Title");
            // The close button shares the Cancel hotkey and the OnCanceled handler with the cancel
            // button, so both simply pop this dialog.
            _window.CloseButton.Hotkey = Inputs.General.Cancel;
            _window.CloseButton.Clicked += OnCanceled;
            // Closing is not left to the window itself; OnCanceled pops the dialog's state
            // instead.
            _window.AutoClose = false;
            _window.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            AddChild(_window);

            // Main layout
            var mainLayout = new LayoutBox { 
                NineSlice = { Flags = NineSliceFlags.None },
                AnchorRect = AnchorPresets.Fill
            };
            mainLayout.DockedChildren.BorderPadding = new(10);
            mainLayout.DockedChildren.RemainderPadding = new(0, 10, 0, 10);
            mainLayout.DockedChildren.WidgetPadding = new(0, 10);
            _window.AddChild(mainLayout);

            // Description text
            {
                var newLabel = new Label {
                    TextProvider = Strings.KeyString("Feedback/Desc"),
                    AutoSize = { AutoHeightMode = AutoSizeMode.Grow },
                    DockMode = DockMode.Top
                };
                mainLayout.DockedChildren.Add(newLabel);
            }

            // Added with AddChild rather than to DockedChildren, and anchored to Fill, unlike the
            // docked labels, buttons and toggles around it.
            _textBox = new TextEditField(TextEditField.Style.MultiLine)
            {
                AnchorRect = AnchorPresets.Fill,
                Height = 0
            };
            _textBox.TextChanged += OnTextChanged;
            mainLayout.AddChild(_textBox);

            {
                var newLabel = new Label() {
                    TextProvider = Strings.KeyString("Feedback/Hint"),
                    TextRenderer = { XmlFormatting = true },
                    AutoSize = { AutoHeightMode = AutoSizeMode.Grow },
                    DockMode = DockMode.Bottom
                };
                mainLayout.DockedChildren.Add(newLabel);
            }

            // Button layout
            var buttonLayout = new SimpleBox { NineSlice = { Flags = NineSliceFlags.None }, DockMode = DockMode.Bottom, Height = 50 };
            mainLayout.DockedChildren.Add(buttonLayout);

            _submitBtn = new Button(WidgetRules.Instance.OkayButton) {
                PercentileRect = new(0, 0, 50, 100)
            };
            // Each button takes half the width; trimming 5 from the submit button's right and
            // adding 5 to the cancel button's left leaves a 10-unit gap between them.
            _submitBtn.Right -= 5;
            _submitBtn.TextProvider = Strings.KeyString("Feedback/Submit");
            // Starts inactive because the text box starts empty; OnTextChanged turns it on once
            // any text is typed.
            _submitBtn.SelfInputActive = false;
            _submitBtn.Clicked += OnSubmitClicked;
            buttonLayout.AddChild(_submitBtn);

            var cancelBtn = new Button {
                PercentileRect = new(50, 0, 50, 100)
            };
            cancelBtn.Left += 5;
            cancelBtn.TextProvider = Strings.KeyString("Misc/Cancel");
            cancelBtn.Hotkey = Inputs.General.Cancel;
            cancelBtn.Clicked += OnCanceled;
            buttonLayout.AddChild(cancelBtn);

            // Options
            _errorLogToggle = new ToggleButton(ToggleButton.Style.CheckBox)
            {
                DockMode = DockMode.Bottom, Height = 28,
                TextProvider = Strings.KeyString("Feedback/AttachErrorLog"),
                ToolTips = { TextProvider = Strings.KeyString("Feedback/AttachErrorLogTip") },
            };
            mainLayout.DockedChildren.Add(_errorLogToggle);

            // The property pattern fails when no GameRoot is on the stack or saving is blocked,
            // and then _savedGameToggle stays null, which OnSubmitClicked checks before reading
            // it.
            if (GetGameRoot() is { IsGameSavingBlocked: false })
            {
                _savedGameToggle  = new ToggleButton(ToggleButton.Style.CheckBox)
                {
                    DockMode = DockMode.Bottom,
                    Height = 28,
                    TextProvider = Strings.KeyString("Feedback/AttachSavedGame"),
                    ToolTips = { TextProvider = Strings.KeyString("Feedback/AttachSavedGameTip") }
                };
                mainLayout.DockedChildren.Add(_savedGameToggle);
            }

            _screenshotToggle = new ToggleButton(ToggleButton.Style.CheckBox)
            { DockMode = DockMode.Bottom, Height = 28,
                TextProvider = Strings.KeyString("Feedback/AttachScreenshot"),
                ToolTips = { TextProvider = Strings.KeyString("Feedback/AttachScreenshotTip") }
            };
            mainLayout.DockedChildren.Add(_screenshotToggle);

            _emailBox = new TextEditField(TextEditField.Style.SingleLine)
            { Height = 28, DockMode = DockMode.Bottom, 
                ToolTips = { TextProvider = Strings.KeyString("Feedback/EmailTip") }
            };
            mainLayout.DockedChildren.Add(_emailBox);

            {
                var newLabel = new Label()
                {
                    TextProvider = Strings.KeyString("Feedback/Email"),
                    ToolTips = { TextProvider = Strings.KeyString("Feedback/EmailTip") },
                    AutoSize = { AutoHeightMode = AutoSizeMode.Grow },
                    DockMode = DockMode.Bottom
                };
                mainLayout.DockedChildren.Add(newLabel);
            }

            // Focus starts in the message box so the user can type at once.
            _textBox.FocusController.RequestFocus();

            WidgetRules.AddDialogTweens(this, _window);
        }

        protected override void Popped()
        {
            base.Popped();

            // Runs on every exit, submit or cancel, so the typed address is kept for the next time
            // even if nothing was sent.
            Settings.FeedbackEmail = _emailBox.Text;
        }

        void OnTextChanged(object sender, Halfling.Events.ValueChangedEventArgs<string> e)
        {
            // Only length is tested, so whitespace-only text still enables submit.
            _submitBtn.SelfInputActive = _textBox.Text.Length > 0;
            s_rememberedText = _textBox.Text;
        }

        private async void OnSubmitClicked(object sender, EventArgs e)
        {
            // With no address the user must confirm; a No answer ends the method before anything
            // is captured or sent.
            if (string.IsNullOrWhiteSpace(_emailBox.Text))
            {
                var result = await TwoButtonDialog.Show(Strings.GetText("Feedback/ConfirmNoEmail"), Strings.GetText("Feedback/SendAnyway"));
                if (result == TwoButtonDialog.DialogResponse.No)
                    return;
            }

            byte[] screenshotBytes = null;
            if (_screenshotToggle.IsSelected)
            {
                try
                {
                    // ColorScale is set to TransparentWhite for the capture and put back to White
                    // on both the success and failure paths.
                    RootWidget.RenderSettings.ColorScale = Halfling.Graphics.Color.TransparentWhite;
                    // Listeners get TakingScreenshot before the capture and TookScreenshot after
                    // it, also when the catch below handles an exception.
                    TakingScreenshot?.Invoke(this, EventArgs.Empty);
                    using var td = await App.Graphics.GetEndOfFrameScreenShot();
                    await using var ms = new MemoryStream();
                    // The captured frame is encoded as JPEG into memory; the using declarations
                    // release the frame and stream at the end of the try block.
                    td.SaveTo(ms, Halfling.Graphics.ImageFileFormat.Jpeg);
                    screenshotBytes = ms.ToArray();

                    TookScreenshot?.Invoke(this, EventArgs.Empty);
                    RootWidget.RenderSettings.ColorScale = Halfling.Graphics.Color.White;
                }
                catch (Exception ex)
                {
                    TookScreenshot?.Invoke(this, EventArgs.Empty);
                    RootWidget.RenderSettings.ColorScale = Halfling.Graphics.Color.White;
                    // A capture failure shows the exception message and abandons the whole
                    // submission, so no request is made.
                    OneButtonDialog.Show(ex.Message);
                    return;
                }
            }

            byte[] saveFileBytes = null;
            // Null check needed because the toggle exists only when saving was allowed at
            // construction time.
            if (_savedGameToggle != null && _savedGameToggle.IsSelected)
            {
                try
                {
                    var gameRoot = GetGameRoot();
                    await using var ms = new MemoryStream();
                    // The second output of SaveTo is discarded.
                    gameRoot.SaveTo(ms, out _);
                    saveFileBytes = ms.ToArray();
                }
                catch (Exception ex)
                {
                    // As with the screenshot, a failed save shows the message and nothing is sent.
                    OneButtonDialog.Show(ex.Message);
                    return;
                }
            }

            // Message body: the header line, a blank line, the user's text, and, when an address
            // is given, a blank line and a REPLY TO line.
            StringBuilder description = new StringBuilder("USER SUBMITTED FEEDBACK");
            description.AppendLine();
            description.AppendLine();
            description.AppendLine(_textBox.Text);

            ZeroButtonDialog zbd = new ZeroButtonDialog(Strings.GetText("Feedback/Sending"));
            // Pushed before the request; every later path, success, error status or exception,
            // pops it again.
            App.Director.PushState(zbd);

            string url = Settings.ServicesUrl + "feedback_report.php";

            if (!string.IsNullOrWhiteSpace(_emailBox.Text))
            {
                description.AppendLine();
                description.AppendLine("REPLY TO: " + _emailBox.Text);

                // The address also goes in the query string, URL-encoded; for example "a b@c"
                // becomes "?replyto=a+b%40c".
                url += "?replyto=" + WebUtility.UrlEncode(_emailBox.Text);
            }

            try
            {
                using HttpClient client = new HttpClient();
                using MultipartFormDataContent formData = new MultipartFormDataContent();

                formData.Add(new StringContent(description.ToString()), "message");

                if (screenshotBytes != null)
                    formData.Add(new ByteArrayContent(screenshotBytes), "screenshot.jpg", "screenshot.jpg");

                if (saveFileBytes != null)
                    formData.Add(new ByteArrayContent(saveFileBytes), "game.savedgame", "game.savedgame");

                if (_errorLogToggle.IsSelected)
                {
                    // The in-memory log history is sent as log.txt, separate from the log files on
                    // disk.
                    formData.Add(new StringContent(Halfling.Logging.Logger.History.ToString()), "log.txt", "log.txt");

                    string[] allFiles = Directory.GetFiles(Paths.LogsFolder, "*.txt");
                    // Sorts newest first by last write time, comparing lf2 to lf1.
                    Array.Sort(allFiles, (lf1, lf2) => File.GetLastWriteTime(lf2).CompareTo(File.GetLastWriteTime(lf1)));

                    // Starting at 1 skips the newest file and attaches at most the next two; with
                    // five files the second and third newest go, and with zero or one file none
                    // do.
                    for (int i = 1; i < allFiles.Length && i <= 2; i++)
                    {
                        try
                        {
                            var stringContent = File.ReadAllText(allFiles[i]);
                            string filename = Path.GetFileName(allFiles[i]);
                            formData.Add(new StringContent(stringContent), filename, filename);
                        }
                        catch { }
                    }
                }

                var response = await client.PostAsync(url, formData);
                if (response.IsSuccessStatusCode)
                {
                    // The response body is read as text and shown to the user as the result
                    // message.
                    string res = await response.Content.ReadAsStringAsync();

                    // The text is cleared only after a successful send.
                    _textBox.Text = "";

                    App.Director.PopState(zbd);
                    // On success both the sending dialog and this dialog are popped before the
                    // server's reply is shown.
                    App.Director.PopState(this);
                    App.Director.PushState(new OneButtonDialog(res));
                }
                else
                {
                    // On an error status only the sending dialog is popped, so the form stays open
                    // with its text for another attempt.
                    App.Director.PopState(zbd);
                    App.Director.PushState(new OneButtonDialog(Strings.GetText("Feedback/Error")));
                }
            }
            catch
            {
                App.Director.PopState(zbd);
                App.Director.PushState(new OneButtonDialog(Strings.GetText("Feedback/Error")));
            }
        }

        private void OnCanceled(object sender, EventArgs e)
        {
            App.Director.PopState(this);
        }

        /// <summary>
        /// Returns the first GameRoot among the director's states, or null when there is none.
        /// </summary>
        private static GameRoot GetGameRoot() => App.Director.States.OfType<GameRoot>().FirstOrDefault();
    }
}
