/*
 * Shows the GIF recorder page of the settings screen: an enable toggle, three numeric rows for
 * length, framerate and width, and an estimated memory line. Four pending fields, seeded from
 * Settings at construction, are what the widgets edit; HasChanges and ApplySettings compare them
 * with Settings and copy them back. Each number field parses its text on every change and clamps
 * the result into a fixed range. When the field loses focus, it rewrites its text to the clamped
 * value. The three number rows and the memory label are each tied to the enable toggle through a
 * SelectionStateToggle.
 */
using System;
using Garvetix.Game.Gui;
using Garvetix.Localization;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.Toggles;
using Halfling.Input;

namespace Garvetix.Gui.SettingsConfig
{
	class RecorderSettingsTab : SettingsTab
	{
		/// <summary>
		/// The input handlers below keep the three numbers inside their clamp ranges before
		/// ApplySettings copies them.
		/// </summary>
		private bool _enable = Settings.EnableGifRecorder;
		private int _seconds = Settings.GifRecorderSeconds;
		private int _framerate = Settings.GifRecorderFramerate;
		private int _resolution = Settings.GifRecorderResolution;

		public override bool HasChanges()
		{
			return Settings.EnableGifRecorder != _enable
			   || Settings.GifRecorderSeconds != _seconds
			   || Settings.GifRecorderFramerate != _framerate
			   || Settings.GifRecorderResolution != _resolution;
		}

		/// <summary>
		/// Writes all four values without comparing them; HasChanges is what tells whether anything
		/// differs.
		/// </summary>
		public override void ApplySettings()
		{
			Settings.EnableGifRecorder = _enable;
			Settings.GifRecorderSeconds = _seconds;
			Settings.GifRecorderFramerate = _framerate;
			Settings.GifRecorderResolution = _resolution;
		}

		public override void CreateSettingsGui(ScrollBox page)
		{
			Label lbl = new Label();
			lbl.AutoSize.AutoHeightMode = AutoSizeMode.AutoShrinkGrow;
			lbl.TextProvider = Strings.KeyString("Settings/GifRecorder/Info");
			lbl.TextRenderer.XmlFormatting = true;
			lbl.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Stretch;
			page.AddChild(lbl);

			ToggleButton enable = new ToggleButton(default(ToggleButton.Style));
			enable.TextProvider = Strings.KeyString("Settings/GifRecorder/Enable");
			enable.ToolTips.TextProvider = Strings.KeyString("Settings/GifRecorder/EnableTip");
			enable.Height = 32;
			enable.IsSelected = _enable;
			page.AddChild(enable);

			enable.SelectionChanged += (a, b) => _enable = enable.IsSelected;


			LayoutBox secondsBox = new LayoutBox();
			secondsBox.Height = 28;
			secondsBox.NineSlice.Flags = Halfling.Gui.NineSliceFlags.NoSlice;
			secondsBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
			page.AddChild(secondsBox);
			// Ties this row to the enable toggle's selection controller; the framerate, resolution
			// and memory rows get the same toggle.
			secondsBox.ComponentToggles[secondsBox] = new SelectionStateToggle(enable.SelectionController);

			Label seconds1 = new Label();
			seconds1.TextProvider = Strings.KeyString("Settings/GifRecorder/RecordSeconds1");
			seconds1.AutoSize.AutoWidthMode = AutoSizeMode.AutoShrinkGrow;
			secondsBox.AddChild(seconds1);

			TextEditField seconds = new TextEditField();
			seconds.Width = 50;
			seconds.Text = _seconds.ToString();
			seconds.ToolTips.TextProvider = Strings.KeyString("Settings/GifRecorder/RecordSecondsTip");
			// The filter admits only unsigned-integer characters, so no minus sign can be typed,
			// but the text can still be empty or too long for an int.
			seconds.TextEditController.CharFilter = new CharFilter(CharFilters.UnsignedInteger);
			secondsBox.AddChild(seconds);

			// A failed parse (empty text, or a number beyond int range) leaves res at 0, which the
			// clamp lifts to 5. For example, typing 45 stores 30 while the field still shows 45.
			seconds.TextChanged += (a, b) =>
			{
				int res;
				int.TryParse(seconds.Text, out res);
				_seconds = res.ClampedTo(5, 30);
			};

			// On defocus the field is rewritten with the clamped value, so the 45 above becomes 30
			// and empty text becomes 5.
			seconds.FocusController.Defocused += (a, b) =>
			{
				seconds.Text = _seconds.ToString();
			};

			Label seconds2 = new Label();
			seconds2.TextProvider = Strings.KeyString("Settings/GifRecorder/RecordSeconds2");
			seconds2.AutoSize.AutoWidthMode = AutoSizeMode.AutoShrinkGrow;
			secondsBox.AddChild(seconds2);


			LayoutBox framerateBox = new LayoutBox();
			framerateBox.Height = 28;
			framerateBox.NineSlice.Flags = Halfling.Gui.NineSliceFlags.NoSlice;
			framerateBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
			page.AddChild(framerateBox);
			framerateBox.ComponentToggles[framerateBox] = new SelectionStateToggle(enable.SelectionController);

			Label framerate1 = new Label();
			framerate1.TextProvider = Strings.KeyString("Settings/GifRecorder/Framerate1");
			framerate1.AutoSize.AutoWidthMode = AutoSizeMode.AutoShrinkGrow;
			framerateBox.AddChild(framerate1);

			TextEditField framerate = new TextEditField();
			framerate.Width = 50;
			framerate.Text = _framerate.ToString();
			framerate.ToolTips.TextProvider = Strings.KeyString("Settings/GifRecorder/FramerateTip");
			framerate.TextEditController.CharFilter = new CharFilter(CharFilters.UnsignedInteger);
			framerateBox.AddChild(framerate);

			// Same scheme as the seconds field, with range 10 to 60; for example, 5 is stored as
			// 10.
			framerate.TextChanged += (a, b) =>
			{
				int res;
				int.TryParse(framerate.Text, out res);
				_framerate = res.ClampedTo(10, 60);
			};

			framerate.FocusController.Defocused += (a, b) =>
			{
				framerate.Text = _framerate.ToString();
			};

			Label framerate2 = new Label();
			framerate2.TextProvider = Strings.KeyString("Settings/GifRecorder/Framerate2");
			framerate2.AutoSize.AutoWidthMode = AutoSizeMode.AutoShrinkGrow;
			framerateBox.AddChild(framerate2);


			LayoutBox resolutionBox = new LayoutBox();
			resolutionBox.Height = 28;
			resolutionBox.NineSlice.Flags = Halfling.Gui.NineSliceFlags.NoSlice;
			resolutionBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
			page.AddChild(resolutionBox);
			resolutionBox.ComponentToggles[resolutionBox] = new SelectionStateToggle(enable.SelectionController);

			Label resolution1 = new Label();
			resolution1.TextProvider = Strings.KeyString("Settings/GifRecorder/Resolution1");
			resolution1.AutoSize.AutoWidthMode = AutoSizeMode.AutoShrinkGrow;
			resolutionBox.AddChild(resolution1);

			TextEditField resolution = new TextEditField();
			resolution.Width = 50;
			resolution.Text = _resolution.ToString();
			resolution.ToolTips.TextProvider = Strings.KeyString("Settings/GifRecorder/ResolutionTip");
			resolution.TextEditController.CharFilter = new CharFilter(CharFilters.UnsignedInteger);
			resolutionBox.AddChild(resolution);

			// Clamps to 160 to 640. This handler is subscribed before the label updater below,
			// which reads the value it stores.
			resolution.TextChanged += (a, b) =>
			{
				int res;
				int.TryParse(resolution.Text, out res);
				_resolution = res.ClampedTo(160, 640);
			};

			resolution.FocusController.Defocused += (a, b) =>
			{
				resolution.Text = _resolution.ToString();
			};

			// Height that keeps the window's aspect ratio for the chosen width, rounded up; for
			// example, 320 in a 1920x1080 window gives 320 * 0.5625 = 180. The float cast avoids
			// integer division, which would give 0 for any window wider than it is tall.
			// _resolution is read at each call, not captured once.
			int GetResolutionYValue()
			{
				return (int)Mathx.Ceiling(_resolution * ((float)App.Window.Size.Y / App.Window.Size.X));
			}

			Label resolutionLbl2 = new Label();
			resolutionLbl2.TextProvider = Strings.KeyStringFmt("Settings/GifRecorder/Resolution2Fmt", GetResolutionYValue());
			resolutionLbl2.AutoSize.AutoWidthMode = AutoSizeMode.AutoShrinkGrow;
			resolutionBox.AddChild(resolutionLbl2);

			// Rebuilds the label after each edit so the shown height follows the newly clamped
			// width.
			resolution.TextChanged += (a, b) =>
			{
				resolutionLbl2.TextProvider = Strings.KeyStringFmt("Settings/GifRecorder/Resolution2Fmt", GetResolutionYValue());
			};


			Label vram = new Label();
			vram.Height = 28;
			vram.TextRenderer.XmlFormatting = true;
			vram.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Stretch;
			page.AddChild(vram);
			vram.ComponentToggles[vram] = new SelectionStateToggle(enable.SelectionController);

			// Recomputed in this callback rather than once, so the text follows the current fields
			// and window size.
			vram.BeforeInputWhileActive((a, b) =>
			{
				// Width times height times frames per second times seconds times 4, plus window
				// width times height times 4. For example, 320x180 at 30 fps for 10 s gives 57,600
				// * 30 * 10 * 4 = 69,120,000, plus 1920 * 1080 * 4 = 8,294,400, for 77,414,400
				// before ToFileSize formats it.
				int vramInt = _resolution * GetResolutionYValue() * _framerate * _seconds * 4;
				vramInt += App.Window.Size.X * App.Window.Size.Y * 4;
				vram.Text = Strings.FormatText("Settings/GifRecorder/VramFmt", vramInt.ToFileSize());
			});
		}
	}
}
