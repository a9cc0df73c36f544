/*
 * Builds a 40-high strip of main-menu-styled buttons, adding one button for each constructor flag
 * that is true, with each button labelled from a localization key and sized to fit its text. The
 * settings, tutorials, credits and community buttons dock left in that order, and the feedback
 * button docks right. Each click handler is static and pushes a new dialog or menu state onto the
 * application director, so the bar itself holds no state. The community handler first asks for
 * confirmation, and only a positive answer minimizes the window and starts an external process for
 * a web address.
 */
using System;
using System.Diagnostics;
using Garvetix.Localization;
using Garvetix.Tutorials;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Dialogs;

namespace Garvetix.Menus
{
    internal class ExtrasBar : LayoutBox
    {
        /// <summary>
        /// Each flag adds its button independently. The order of the if-blocks sets the
        /// left-to-right order, and passing false for every flag leaves an empty bar.
        /// </summary>
        public ExtrasBar(bool settings, bool tutorials, bool credits, bool community, bool feedback)
        {
            DockMode = (DockMode)3;
            Height = 40;
            NineSlice.Flags = (NineSliceFlags)18;

            if (settings)
            {
                var button = new Button(WidgetRules.Instance.MainMenuButton);
                button.DockMode = DockMode.Left;
                button.AutoSize.AutoWidthMode = AutoSizeMode.FitContents;
                // The label is set through a localization key rather than fixed text.
                button.TextProvider = Strings.KeyString("ExtrasBar/Settings");
                button.Clicked += OnSettingsClicked;
                DockedChildren.Add(button);
            }
            if (tutorials)
            {
                var button = new Button(WidgetRules.Instance.MainMenuButton);
                button.DockMode = DockMode.Left;
                button.AutoSize.AutoWidthMode = AutoSizeMode.FitContents;
                button.TextProvider = Strings.KeyString("ExtrasBar/Tutorials");
                // Unlike the settings button, which keeps the style's default size, this button
                // and the ones after it set font size 18 for all four visual states. Setting the
                // size for only some states would make the text change size when the button is
                // hovered, pressed or disabled.
                button.StateNormalTextRenderer.FontSize = 18;
                button.StateHighlightedTextRenderer.FontSize = 18;
                button.StatePressedTextRenderer.FontSize = 18;
                button.StateDisabledTextRenderer.FontSize = 18;
                button.Clicked += OnTutorialsClicked;
                DockedChildren.Add(button);
            }
            if (credits)
            {
                var button = new Button(WidgetRules.Instance.MainMenuButton);
                button.DockMode = DockMode.Left;
                button.AutoSize.AutoWidthMode = AutoSizeMode.FitContents;
                button.TextProvider = Strings.KeyString("ExtrasBar/Credits");
                button.StateNormalTextRenderer.FontSize = 18;
                button.StateHighlightedTextRenderer.FontSize = 18;
                button.StatePressedTextRenderer.FontSize = 18;
                button.StateDisabledTextRenderer.FontSize = 18;
                button.Clicked += OnCreditsClicked;
                DockedChildren.Add(button);
            }
            if (community)
            {
                var button = new Button(WidgetRules.Instance.MainMenuButton);
                button.DockMode = DockMode.Left;
                button.AutoSize.AutoWidthMode = AutoSizeMode.FitContents;
                button.TextProvider = Strings.KeyString("ExtrasBar/Community");
                button.StateNormalTextRenderer.FontSize = 18;
                button.StateHighlightedTextRenderer.FontSize = 18;
                button.StatePressedTextRenderer.FontSize = 18;
                button.StateDisabledTextRenderer.FontSize = 18;
                button.Clicked += OnCommunityClicked;
                DockedChildren.Add(button);
            }
            if (feedback)
            {
                var button = new Button(WidgetRules.Instance.MainMenuButton);
                // Docking right keeps feedback at the far end, separate from the left-docked
                // group.
                button.DockMode = DockMode.Right;
                button.AutoSize.AutoWidthMode = AutoSizeMode.FitContents;
                button.TextProvider = Strings.KeyString("ExtrasBar/Feedback");
                button.StateNormalTextRenderer.FontSize = 18;
                button.StateHighlightedTextRenderer.FontSize = 18;
                button.StatePressedTextRenderer.FontSize = 18;
                button.StateDisabledTextRenderer.FontSize = 18;
                // Only the feedback label has XML formatting enabled, and it is turned on for
                // every state so any markup in its localized text renders the same however the
                // button looks.
                button.StateNormalTextRenderer.XmlFormatting = true;
                button.StateHighlightedTextRenderer.XmlFormatting = true;
                button.StatePressedTextRenderer.XmlFormatting = true;
                button.StateDisabledTextRenderer.XmlFormatting = true;
                button.Clicked += OnFeedbackClicked;
                DockedChildren.Add(button);
            }
        }

        static void OnSettingsClicked(object sender, EventArgs e)
        {
            // A new dialog instance is pushed on every click, so repeated clicks each push a fresh
            // state.
            App.Director.PushState(new SettingsDialog());
        }

        static void OnTutorialsClicked(object sender, EventArgs e)
        {
            App.Director.PushState(new TutorialsDialog());
        }

        static void OnCreditsClicked(object sender, EventArgs e)
        {
            App.Director.PushState(new CreditsMenu());
        }

        /// <summary>
        /// The handler is async void because it must match the event signature. Control returns to
        /// the button at the await, and the rest of the handler runs once the dialog gives its
        /// response.
        /// </summary>
        static async void OnCommunityClicked(object sender, EventArgs e)
        {
            var task = await TwoButtonDialog.Show(Strings.GetText("ExtrasBar/CommunityConfirm"), null, null);
            if (task == TwoButtonDialog.DialogResponse.Positive)
            {
                // The window is minimized before the process starts. Any response other than
                // Positive leaves the application untouched.
                App.Window.IsMinimized = true;
                Process.Start("http://forum.spacegame.example");
            }
        }

    static void OnFeedbackClicked(object sender, EventArgs e)
        {
        App.Director.PushState(new FeedbackDialog());
    }
    }
}
