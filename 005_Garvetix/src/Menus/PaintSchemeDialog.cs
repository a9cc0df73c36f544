/*
 * Shows a modal dialog that lists the saved paint schemes as preview tiles and returns the one the
 * player confirms. Show builds the dialog, pushes it onto the director's state stack and awaits
 * that push; afterwards Response decides whether the selected tile's scheme or null is returned.
 * The OK button is inactive until a tile is selected, and OnConfirmed checks that flag, so the
 * hotkey and double-clicks do nothing without a selection. A context menu deletes the selected
 * scheme from Settings.PaintSchemes and its tile, then makes OK inactive again.
 */
using System;
using System.Threading.Tasks;
using Garvetix.Ships;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Dialogs;
using Halfling.Input;


namespace Garvetix.Menus
{
	internal class PaintSchemeDialog : DialogBase
	{
		const int DEFAULT_WIDTH = 800;
		const int DEFAULT_HEIGHT = 600;

		readonly WindowBox            _window;
		readonly Button               _okayBtn;
		readonly ListBox<ImageListItem> _schemes;

		public event EventHandler<EventArgs> Canceled;
		public event EventHandler<EventArgs> Confirmed;

		public enum DialogResponse
		{
			None,
			Confirmed,
			Canceled
		}

		public DialogResponse Response { get; private set; }

		/// <summary>
		/// Null when no tile is selected; each tile's UserData holds the scheme it was built from.
		/// </summary>
		public PaintScheme? PaintScheme {
			get {
				var item = _schemes.SelectedWidget;
				return (PaintScheme?)item?.UserData;
			}
		}

		public PaintSchemeDialog( ShipRules shipRules )
		{
			if (shipRules == null)
				throw new ArgumentNullException( "shipRules" );

			_window           = new WindowBox();
			_window.Size      = new Vector2D( DEFAULT_WIDTH, DEFAULT_HEIGHT );
			// The minimum size is the 800x600 starting size, so the window can be enlarged but not
			// shrunk.
			_window.ResizeController.MinSize = _window.Size;
			_window.TitleTextProvider     = Strings.KeyString( "LoadPaintScheme/Title" );
			_window.CloseButton.Hotkey    = Inputs.General.Cancel;
			_window.CloseButton.Clicked  += OnCanceled;
			// The close button and the Cancel hotkey both go through OnCanceled, which sets
			// Response before popping the state.
			_window.AutoClose             = false;

			AddChild( _window );

			var windowContents = new LayoutBox {
				AnchorRect   = AnchorPresets.Fill,
				NineSlice = { Flags = NineSliceFlags.None },
				Children = {
					BorderPadding = new Borders( 0f, 0f, 0f, 10f )
				},
				DockedChildren = {
					BorderPadding = new Borders( 10f ),
					WidgetPadding = new Vector2D( 10f, 10f ),
				}
			};

			_window.AddChild( windowContents );

			var bottomPanel = new LayoutBox {
				DockMode = DockMode.Bottom,
				Height   = 48f,
				NineSlice = { Flags = NineSliceFlags.None },
				Children = {
					BorderPadding = new Borders( 0f, 0f, 10f, 0f )
				},
				DockedChildren = {
					WidgetPadding = new Vector2D( 10f, 10f ),
				}
			};

			windowContents.DockedChildren.Add( bottomPanel );

			_okayBtn               = new Button( WidgetRules.Instance.OkayButton );
			_okayBtn.DockMode      = DockMode.Right;
			_okayBtn.Width         = 128f;
			_okayBtn.TextProvider  = Strings.KeyString( "LoadPaintScheme/Okay" );
			_okayBtn.StateNormalTextRenderer     .XmlFormatting = true;
			_okayBtn.StateHighlightedTextRenderer.XmlFormatting = true;
			_okayBtn.StatePressedTextRenderer    .XmlFormatting = true;
			_okayBtn.StateDisabledTextRenderer   .XmlFormatting = true;
			_okayBtn.Hotkey        = Inputs.General.Confirm;
			// Starts inactive because nothing is selected; OnSchemeSelected turns it on and
			// deletion turns it off again.
			_okayBtn.SelfInputActive = false;
			_okayBtn.Clicked      += OnConfirmed;

			bottomPanel.DockedChildren.Add( _okayBtn );

			_schemes = new ListBox<ImageListItem>();
			_schemes.AnchorRect = AnchorPresets.Fill;
			_schemes.NineSlice.Flags                    = NineSliceFlags.None;
			_schemes.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap;
			_schemes.Children.WidgetPadding = new Vector2D( 5f, 5f );

			_schemes.SelectionManager.WidgetSelected += OnSchemeSelected;

			_schemes.Children.BorderPadding         = new Borders( 8f );
			_schemes.Children.ClipPadding           = new Borders( -8f );
			windowContents  .AddChild( _schemes );

			var contextMenu = new ContextMenu();
			contextMenu.AddItem(
				Strings.KeyString( "LoadPaintScheme/Delete" ),
				null,
				async ( a, b ) => {
					// The || short-circuits, so the confirmation dialog is skipped entirely when
					// SuppressConfirmation is set.
					if (Inputs.General.SuppressConfirmation || await TwoButtonDialog.Show(
						Strings.GetText( "LoadPaintScheme/ConfirmDelete" ), null, null
					) == TwoButtonDialog.DialogResponse.Confirmed)
					{
						var item = _schemes.SelectedWidget;
						// Null when no tile is selected once confirmation returns, in which case
						// nothing is removed.
						if (item != null)
						{
							var pl = (PaintScheme)item.UserData;
							Settings.PaintSchemes.Remove( pl );
							_schemes.Children.Remove( item );
							// The removed tile was the selection, so OK is inactive again until
							// another tile is picked.
							_okayBtn.SelfInputActive = false;
						}
					}
				} );

			foreach (PaintScheme paintScheme in Settings.PaintSchemes)
			{
				var iconItem = new ImageListItem( GameApp.Rules.Menus.PaintSchemeIcon, WidgetRules.Instance.ToolButton );
				iconItem.UserData = paintScheme;

				// ??= keeps any existing collection; these per-sprite constants drive the roof
				// colour, texture and decal colours of the preview.
				iconItem.ImageSprite.ShaderConstants ??= new ShaderConstantCollection();
				iconItem.ImageSprite.ShaderConstants.Add( ShaderConstantIDs.RoofBaseColor, ShaderConstantType.Vector4, paintScheme.RoofBaseColor );

				var texture = shipRules.Roofs.GetRoofTexture( paintScheme.RoofBaseTexture );
				iconItem.ImageSprite.ShaderConstants.Add( ShaderConstantIDs.RoofBaseTexture, ShaderConstantType.Texture, texture );
				// Scale is the texture size divided by the per-tile size, e.g. a 256x256 texture
				// over 128 per tile gives 2 on each axis; a missing texture makes ?. yield null
				// and ?? falls back to zero.
				iconItem.ImageSprite.ShaderConstants.Add( ShaderConstantIDs.RoofBaseTextureScale, ShaderConstantType.Vector2,
					texture?.ActualSize / shipRules.Roofs.RoofTextureSizePerTile ?? Vector2D.Zero );

				iconItem.ImageSprite.ShaderConstants.Add( ShaderConstantIDs.RoofDecalColor1, ShaderConstantType.Vector4, paintScheme.RoofDecalColor1 );
				iconItem.ImageSprite.ShaderConstants.Add( ShaderConstantIDs.RoofDecalColor2, ShaderConstantType.Vector4, paintScheme.RoofDecalColor2 );
				iconItem.Size               = new Vector2D( 122f, 122f );
				iconItem.ImageRectController.InnerRectMode = InnerRectMode.Stretch;
				// Double-clicks pass through OnConfirmed's check of the OK button, like the button
				// itself.
				iconItem.DoubleClicked         += OnConfirmed;

				// Alt-click selects the tile before opening the menu, so Delete acts on this tile.
				iconItem.ConfigureAltClick(
					Inputs.General.UIAltClick,
					( a, b ) => {
						iconItem.IsSelected = true;
						contextMenu.ShowNearCursor( this );
					} );

				var crewImage = new Image( GameApp.Rules.Menus.PaintSchemeCrewIcon );
				crewImage.Sprite.ShaderConstants ??= new ShaderConstantCollection();
				crewImage.Sprite.ShaderConstants.Add( ShaderConstantIDs.UniformColor, ShaderConstantType.Vector4, paintScheme.CrewUniformColor );
				crewImage.AnchorRect = AnchorPresets.BottomLeft;
				var desiredSize      = crewImage.Sprite.DesiredSize;
				// With a bottom-left anchor and a Y of minus its height, the crew icon sits on the
				// tile's bottom edge; a desired height of 32 spans Y from -32 to 0.
				crewImage.Rect       = new Rect( 0f, -desiredSize.Y, desiredSize.X, desiredSize.Y );
				crewImage.Sprite.ScaleMode = SpriteScaleMode.FillX;

				iconItem.Components.Add( new WidgetSingleChild<Image>( iconItem.StateNormalNineSlice, crewImage ) );
				_schemes.AddChild( iconItem );
			}

			WidgetRules.AddDialogTweens( RootWidget, _window );
		}

		/// <summary>
		/// Returns null unless the dialog ended with a confirmation, including when it was closed
		/// or cancelled.
		/// </summary>
		public static async Task<PaintScheme?> Show(ShipRules shipRules)
		{
			var psd = new PaintSchemeDialog( shipRules );
			await App.Director.PushState( psd );
			if (psd.Response != DialogResponse.Confirmed)
				return null;
			else
				return psd.PaintScheme;
		}

		protected override void Pushed()
		{
			base.Pushed();

			// Centres the window on screen; an 800x600 window on a 1920x1080 screen lands at (560,
			// 240).
			_window.Location = ScaledBoundsProvider.ScreenRect.Center - _window.Size / 2;
		}

		void OnCanceled( object sender, EventArgs e )
		{
			Response = DialogResponse.Canceled;
			// Response is set before the pop so Show reads the right value after its await
			// completes.
			App.Director.PopState( this );
			Canceled?.Invoke( this, EventArgs.Empty );
		}

		void OnConfirmed( object sender, EventArgs e )
		{
			// Ignores confirmation while OK is inactive, i.e. while nothing is selected.
			if (!_okayBtn.SelfInputActive)
				return;

			Response = DialogResponse.Confirmed;
			App.Director.PopState( this );
			Confirmed?.Invoke( this, EventArgs.Empty );
		}

		void OnSchemeSelected( object sender, WidgetEventArgs e )
		{
			_okayBtn.SelfInputActive = true;
		}
	}
}
