/*
 * Builds a dialog whose centered Box grows to fit its content, with a Close button docked along
 * the bottom. Box is public so results content can be added to it after construction. Clicking
 * Close, or pressing the general Cancel input bound as its hotkey, pops this dialog from the app
 * director.
 */
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Garvetix.Localization;

namespace Garvetix.Gui.Multiplayer
{
    class MatchResultsDialog : DialogBase
    {
        #region Instance Properties

        public LayoutBox Box
        {
            get;
        }

        #endregion

        #region Constructors

        public MatchResultsDialog()
        {
            Box = new LayoutBox();
            Box.AnchorRect = AnchorPresets.Center;
            Box.AutoSize.AutoWidthMode = AutoSizeMode.Maximum;
            Box.AutoSize.AutoHeightMode = AutoSizeMode.Maximum;
            Box.AutoSize.Anchor = new Halfling.Geometry.Vector2( 0.5f, 0.5f );
            Box.DockedChildren.BorderPadding = new Borders( 20 );
            Box.Children.BorderPadding = new Borders( 0, 0, 0, 20 );
            AddChild( Box );

            // The button strip is a docked child rather than a regular one, so it stays under the
            // content at a fixed height of 32.
            var dlgButtonBox = new LayoutBox();
            dlgButtonBox.NineSlice.Flags = NineSliceFlags.None;
            dlgButtonBox.DockMode = DockMode.Bottom;
            dlgButtonBox.Height = 32;
            Box.DockedChildren.Add( dlgButtonBox );

            var closeBtn = new Button();
            closeBtn.TextProvider = Strings.KeyString( "Misc/Close" );
            closeBtn.AnchorRect = new Halfling.Geometry.Rect( 0.5f, 0, 0, 1 );
            closeBtn.AutoSize.AutoWidthMode = AutoSizeMode.Maximum;
            closeBtn.AutoSize.WidthPadding = 40;
            closeBtn.AutoSize.Anchor = new Halfling.Geometry.Vector2( 0.5f, 0 );
            // Binding Cancel lets the usual back input close the dialog the same way a click does.
            closeBtn.Hotkey = Garvetix.Input.Inputs.General.Cancel;
            closeBtn.Clicked += OnCloseClicked;
            dlgButtonBox.AddChild( closeBtn );

            WidgetRules.AddDialogTweens( this );
        }

        #endregion

        #region Event Handlers

        void OnCloseClicked( object sender, System.EventArgs e )
        {
            // PopState is given this dialog, so it is this dialog that leaves the director's
            // stack.
            Halfling.App.Director.PopState( this );
        }

        #endregion
    }
}
