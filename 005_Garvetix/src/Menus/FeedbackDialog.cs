/*
 * Shows a modal dialog for sending feedback, with free text, an optional reply email, and
 * checkboxes to attach a screenshot, the running game's save, and logs. The save checkbox exists
 * only when a GameRoot state is on the director's stack when the dialog is built. Typed text is
 * kept in a static field across instances, and the email is loaded from Settings on push and
 * written back on pop. Submit stays disabled until the text is non-empty. Clicking it gathers the
 * attachments, shows a wait dialog, and posts a multipart form. On success it clears the text,
 * pops both the wait dialog and itself, and shows the server's reply; otherwise it shows an error
 * dialog.
 */
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.IO;
using Halfling.Logging;
using Halfling.ObjectBits;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Garvetix.Menus
{
	internal class FeedbackDialog : DialogBase
	{
		private const int DEFAULT_WIDTH = 600;
		private const int DEFAULT_HEIGHT = 600;

		/// <summary>
		/// Static, so text survives the dialog being closed and reopened; it is written on every
		/// text change and read back in Pushed.
		/// </summary>
		private static string s_rememberedText;

		private readonly WindowBox _window;
		private readonly TextEditField _textBox;
		private readonly TextEditField _emailBox;
		private readonly ToggleButton _screenshotToggle;
		private readonly ToggleButton _savedGameToggle;
		private readonly ToggleButton _errorLogToggle;
		private readonly Button _submitBtn;

		/// <summary>
		/// Raised around screenshot capture; TookScreenshot fires on both the success and the
		/// failure path, so handlers can always undo what they did for TakingScreenshot.
		/// </summary>
		public static event EventHandler<EventArgs> TakingScreenshot;
		public static event EventHandler<EventArgs> TookScreenshot;

		public FeedbackDialog()
		{
			ToolTipLabel tooltipLabel = new ToolTipLabel();
			AddDropTarget(tooltipLabel);
			ToolTipDisplay = tooltipLabel;

			_window = new WindowBox
			{
				Size = new IntVector2D(DEFAULT_WIDTH, DEFAULT_HEIGHT),
				TitleTextProvider = Strings.KeyString("Feedback/Title"),
			};
			// Pinning the minimum to the initial size means the window can be enlarged but never
			// shrunk below 600 by 600.
			_window.ResizeController.MinSize = _window.Size;
			_window.CloseButton.Hotkey = Inputs.General.Cancel;
			_window.CloseButton.Clicked += OnCanceled;
			// Closing goes through OnCanceled, which pops the whole dialog state rather than just
			// the window.
			_window.AutoClose = false;
			_window.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			AddChild(_window);

			{
				var box = new LayoutBox
				{
					NineSlice = { Flags = 0 },
					AnchorRect = AnchorPresets.Fill,
					DockedChildren = { BorderPadding = new Borders(10f) },
				};
				box.DockedChildren.RemainderPadding = new Borders(0, 10, 0, 10f);
				box.DockedChildren.WidgetPadding = new Vector2D(0, 10);
				_window.AddChild(box);

				{
					Label l = new Label
					{
						TextProvider = Strings.KeyString("Feedback/Desc"),
						AutoSize = { AutoHeightMode = AutoSizeMode.GrowAndShrink },
						DockMode = DockMode.Top,
					};
					box.DockedChildren.Add(l);
				}

				// The multi-line field is added as an ordinary child filling the box, not as a
				// docked child like the labels and toggles.
				_textBox = new TextEditField(TextEditField.Style.MultiLineScrolling)
				{
					AnchorRect = AnchorPresets.Fill,
				};
				_textBox.TextChanged += OnTextChanged;
				box.AddChild(_textBox);

				{
					var l = new Label()
					{
						TextProvider = Strings.KeyString("Feedback/Hint"),
						TextRenderer = { XmlFormatting = true, },
						AutoSize = { AutoHeightMode = AutoSizeMode.GrowAndShrink },
						DockMode = DockMode.Bottom,
					};
					box.DockedChildren.Add(l);
				}

				var bottomButtonBox = new SimpleBox
				{
					NineSlice = { Flags = 0 },
					DockMode = DockMode.Bottom,
					Height = 50
				};
				box.DockedChildren.Add(bottomButtonBox);

				_submitBtn = new Button(WidgetRules.Instance.OkayButton)
				{
					PercentileRect = new Rect(0, 0, 50, 100),
					TextProvider = Strings.KeyString("Feedback/Submit"),
					SelfInputActive = false,
				};
				// Each button is pulled 5 pixels in from the centre line, leaving a 10-pixel gap
				// between Submit and Cancel.
				_submitBtn.Right -= 5;
				_submitBtn.Clicked += OnSubmitClicked;
				bottomButtonBox.AddChild(_submitBtn);

				var cancelButton = new Button
				{
					PercentileRect = new Rect(50, 0, 50, 100),
					TextProvider = Strings.KeyString("Misc/Cancel"),
				};
				cancelButton.Left += 5;
				cancelButton.Clicked += OnCanceled;
				bottomButtonBox.AddChild(cancelButton);

				// error log toggle
				_errorLogToggle = new ToggleButton(ToggleButton.Style.CheckBox)
				{
					DockMode = DockMode.Bottom,
					Height = 28,
					TextProvider = Strings.KeyString("Feedback/AttachErrorLog"),
					ToolTips =
					{
						TextProvider = Strings.KeyString("Feedback/AttachErrorLogTip"),
					},
				};
				box.DockedChildren.Add(_errorLogToggle);

				// save game toggle
				if (GetGameRoot() != null)
				{
					_savedGameToggle = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						DockMode = DockMode.Bottom,
						Height = 28,
						TextProvider = Strings.KeyString("Feedback/AttachSavedGame"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Feedback/AttachSavedGameTip"),
						},
					};
					box.DockedChildren.Add(_savedGameToggle);
				}

				// screenshot toggle
				_screenshotToggle = new ToggleButton(ToggleButton.Style.CheckBox)
				{
					DockMode = DockMode.Bottom,
					Height = 28,
					TextProvider = Strings.KeyString("Feedback/AttachScreenshot"),
					ToolTips =
					{
						TextProvider = Strings.KeyString("Feedback/AttachScreenshotTip"),
					},
				};
				box.DockedChildren.Add(_screenshotToggle);

				// email box
				_emailBox = new TextEditField(TextEditField.Style.Standard)
				{
					Height = 28,
					DockMode = DockMode.Bottom,
				};
				_emailBox.ToolTips.TextProvider = Strings.KeyString("Feedback/EmailTip");
				box.DockedChildren.Add(_emailBox);

				var emailBoxLabel = new Label
				{
					TextProvider = Strings.KeyString("Feedback/Email"),
					ToolTips =
					{
						TextProvider = Strings.KeyString("Feedback/EmailTip"),
					},
					AutoSize = { AutoHeightMode = AutoSizeMode.GrowAndShrink },
					DockMode = DockMode.Bottom,
				};
				box.DockedChildren.Add(emailBoxLabel);
			}

			_textBox.FocusController.RequestFocus();

			WidgetRules.AddDialogTweens(this, _window);
		}

		protected override void Pushed()
		{
			base.Pushed();

			// Re-centres the window on each push; for example, a screen centre of (960,540) with a
			// 600 by 600 window gives a location of (660,240).
			_window.Location = ScaledBoundsProvider.ScreenRect.Center - _window.Size / 2;

			_textBox.Text = s_rememberedText ?? "";
			_emailBox.Text = Settings.FeedbackEmail ?? "";
		}

		protected override void Popped()
		{
			base.Popped();
			// Saved even when empty, so clearing the field also clears the stored email.
			Settings.FeedbackEmail = _emailBox.Text;
		}

		private void OnTextChanged(object sender, Halfling.Events.ValueChangedEventArgs<string> e)
		{
			// Only Length is checked, so whitespace-only text still enables Submit.
			_submitBtn.SelfInputActive = _textBox.Text.Length > 0;
			s_rememberedText = _textBox.Text;
		}

		/// <summary>
		/// This is an async void handler, so every failure is caught here. Screenshot and save
		/// failures return before the wait dialog is pushed, while every path after the push pops
		/// it again.
		/// </summary>
		private async void OnSubmitClicked(object sender, EventArgs e)
		{
			byte[] screenshotBytes = null;

			if (_screenshotToggle.IsSelected)
			{
				try
				{
					// temporarily hide GUI for screenshot
					RootWidget.RenderSettings.ColorScale = Halfling.Graphics.Color.TransparentWhite;
					TakingScreenshot?.Invoke(this, EventArgs.Empty);

					// take screenshot
					using (Bitmap screenshot = await App.Graphics.GetEndOfFrameScreenShot())
					using (MemoryStream stream = new MemoryStream())
					{
						// The bitmap is encoded as JPEG into memory, and only the bytes are kept
						// after both are disposed.
						screenshot.Save(stream, ImageFormat.Jpeg);
						screenshotBytes = stream.ToArray();
					}

					// restore
					TookScreenshot?.Invoke(this, EventArgs.Empty);
					// Only reached on success; if the capture throws, the catch below restores
					// the colour scale.
					RootWidget.RenderSettings.ColorScale = Halfling.Graphics.Color.White;
				}
				catch (Exception ex)
				{
					TookScreenshot?.Invoke(this, EventArgs.Empty);
					RootWidget.RenderSettings.ColorScale = Halfling.Graphics.Color.White;
					OneButtonDialog.Show(ex.Message);
					return;
				}
			}

			byte[] savedGameBytes = null;

			if (_savedGameToggle != null && _savedGameToggle.IsSelected)
			{
				try
				{
					GameRoot gameRoot = GetGameRoot();

					using (MemoryStream stream = new MemoryStream())
					{
						// Serialises the current game into memory; the OBNode produced alongside
						// is discarded.
						gameRoot.SaveTo(stream, out OBNode _);
						savedGameBytes = stream.ToArray();
					}
				}
				catch (Exception ex)
				{
					OneButtonDialog.Show(ex.Message);
					return;
				}
			}

			// The body is a header line, a blank line, and then the user's text, with a reply-to
			// line appended below when an email is given.
			var sb = new StringBuilder("USER SUBMITTED FEEDBACK");
			sb.AppendLine();
			sb.AppendLine();
			sb.AppendLine(_textBox.Text);

			var wait = new ZeroButtonDialog(Strings.GetText("Feedback/Sending"));
			App.Director.PushState(wait);

			string url = "https://feedback.example/feedback_report.php";

			if (!string.IsNullOrWhiteSpace(_emailBox.Text))
			{
				sb.AppendLine();
				sb.AppendLine("REPLY TO: " + _emailBox.Text);
				// The email goes both into the body and URL-encoded into the query; for example,
				// "a b@x" becomes "a+b%40x".
				url += "?replyto=" + WebUtility.UrlEncode(_emailBox.Text);
			}

			try
			{
				using (HttpClient client = new HttpClient())
				using (MultipartFormDataContent formData = new MultipartFormDataContent())
				{
					// Each attachment below is added only when its bytes were captured or its
					// checkbox is set.
					formData.Add(new StringContent(sb.ToString()), "message");

					if (screenshotBytes != null)
						formData.Add(new ByteArrayContent(screenshotBytes), "screenshot.jpg", "screenshot.jpg");
					if (savedGameBytes != null)
						formData.Add(new ByteArrayContent(savedGameBytes), "game.savedgame", "game.savedgame");

					if (_errorLogToggle.IsSelected)
					{
						// Attaches the in-memory log history as log.txt.
						formData.Add(new StringContent(Logger.History.ToString()), "log.txt", "log.txt");

						// attach recent log files too
						string[] logFiles = System.IO.Directory.GetFiles(Paths.LogsFolder, "*.txt");
						// Sorts newest first by comparing the second file's time against the
						// first.
						Array.Sort(logFiles, (lf1, lf2) => File.GetLastWriteTime(lf2).CompareTo(File.GetLastWriteTime(lf1)));

						// Starts at index 1, so the newest file is skipped and at most the next
						// two are sent; with five files, the second and third newest are attached.
						for (int i = 1; i < logFiles.Length && i <= 2; i++)
						{
							try
							{
								string contents = System.IO.File.ReadAllText(logFiles[i]);
								string fileName = System.IO.Path.GetFileName(logFiles[i]);
								formData.Add(new StringContent(contents), fileName, fileName);
							}
							catch { }
						}
					}

					// A non-success status and a thrown exception both end in the same error
					// dialog.
					HttpResponseMessage response = await client.PostAsync(url, formData);

					if (response.IsSuccessStatusCode)
					{
						string responseText = await response.Content.ReadAsStringAsync();
						_textBox.Text = "";
						App.Director.PopState(wait);
						App.Director.PopState(this);
						// The server's response body is shown verbatim as the confirmation
						// message.
						App.Director.PushState(new OneButtonDialog(responseText, null));
					}
					else
					{
						App.Director.PopState(wait);
						App.Director.PushState(new OneButtonDialog(Strings.GetText("Feedback/Error"), null));
					}
				}
			}
			// ReSharper disable once CatchAllClause
			catch (Exception)
			{
				App.Director.PopState(wait);
				App.Director.PushState(new OneButtonDialog(Strings.GetText("Feedback/Error"), null));
			}
		}

		private void OnCanceled(object sender, EventArgs e)
		{
			App.Director.PopState(this);
		}

		private static GameRoot GetGameRoot()
		{
			// Returns the first GameRoot among the director's states, or null when none is
			// running.
			return App.Director.States.OfType<GameRoot>().FirstOrDefault();
		}
	}
}
