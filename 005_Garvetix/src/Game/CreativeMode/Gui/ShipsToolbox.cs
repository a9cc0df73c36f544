/*
 * Window listing the saved ships of one ship library as icon buttons that pick a saved-ship
 * placement state. The library is opened lazily on first activation and bound to the children, so
 * buttons follow its contents. It is updated before each frame's input and released by Dispose.
 * When the library allows deletion, alt-click offers a confirmed delete that marks the ship and
 * deactivates its button.
 */
using Garvetix.Game.CreativeMode.SelectionStates;
using Garvetix.Game.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Halfling;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Dialogs;
using System;

namespace Garvetix.Game.CreativeMode.Gui {
	class ShipsToolbox : WindowBox<SelectableButton>, IDisposable {
		public ShipsToolbox(GameRoot game, ShipLibrary.Params library) {
			if (game == null) throw new ArgumentNullException("game");
			if (library == null) throw new ArgumentNullException("library");
			_game = game;
			_libraryParams = library;
			TitleTextProvider = library.Name;
			Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap;
			Children.BorderPadding = new Borders(10);
			Children.WidgetPadding = new Halfling.Geometry.Vector2D(10, 10);
			CloseButton.StateNormalTextRenderer.Color = Color.Red;
			CloseButton.StateHighlightedTextRenderer.Color = Color.Red;
			CloseButton.StatePressedTextRenderer.Color = Color.Red;

			Activated += OnActivated;
			BeforeFrameInput += OnBeforeInput;
		}

		// Fields

		readonly GameRoot _game;
		readonly ShipLibrary.Params _libraryParams;
		ShipLibrary _library;


		// Lifetime

		public void Dispose() {
			// _library stays null until the first activation, so disposing an unopened toolbox
			// does nothing.
			_library?.Dispose(); 
		}

		void OnActivated(object sender, EventArgs e) {
			// The null check makes later activations reuse the existing library and binding
			// instead of rebuilding buttons.
			if(_library == null) {
				_library = new ShipLibrary(_libraryParams);
				// BindToData builds one 66x66 icon button per saved ship with this factory.
				Children.BindToData(_library, savedShip => {
					var btn = new ImageListItem(savedShip.Icon) {
						StateNormalNineSlice = { Flags = NineSliceFlags.Width | NineSliceFlags.Height },
						StateHighlightedNineSlice = { Flags = NineSliceFlags.Width | NineSliceFlags.Height },
						StatePressedNineSlice = { Flags = NineSliceFlags.Width | NineSliceFlags.Height },
						StateDisabledNineSlice = { Flags = NineSliceFlags.Width | NineSliceFlags.Height },
						Size = new Halfling.Geometry.IntVector2D(66, 66),
						ToolTips = { Text = GetTooltipFor(savedShip) },
					};
					btn.ImageRectController.InnerRectMode = Halfling.Gui.Components.Rects.InnerRectMode.OriginalSize;
					btn.SelectionController.SelectionManager = _game.Gui.StateSelectionManager;
					btn.SelectionController.DeselectWhenDeactivated = true;
					if(_libraryParams.AllowDelete) {
						btn.ConfigureAltClick(Inputs.General.UIAltClick, (a, b) => {
							// Selecting the button first makes the deleted ship the one shown as
							// selected while the menu is open.
							btn.IsSelected = true;
							var cm = new ContextMenu();
							cm.AddItem(Strings.KeyString("LoadSaveShip/Delete"), null, async (d, f) => {
								// The confirmation dialog is skipped when SuppressConfirmation is
								// true; otherwise only the primary response deletes.
								if((bool)Inputs.General.SuppressConfirmation
									|| await TwoButtonDialog.Show(Strings.FormatText("LoadSaveShip/ConfirmDeleteFmt", savedShip.ShipName)) == TwoButtonDialog.DialogResponse.Primary
								) {
									// The ship is only marked for deletion, and its button is
									// deactivated rather than removed here.
									_library.MarkForDeletion(savedShip);
									btn.WidgetActive = false;
								}
							});
							cm.ShowNearCursor(Root);
						});
					}

					var shipPlacer = new PlaceSavedShipState(_game, savedShip);
					// Registration follows parenting, so a button removed from the window also
					// drops its selection-state entry.
					btn.Parented += (a, b) => { _game.Gui.SelectionStates.Add(btn, shipPlacer); };
					btn.Unparented += (a, b) => { _game.Gui.SelectionStates.Remove(btn); };

					return btn;
				});
			}
		}

		void OnBeforeInput(object sender, EventArgs e) {
			_library?.Update();
		}

		static string GetTooltipFor(SavedShip savedShip) {
			// The ship name is XML-escaped because it is inserted between markup tags with cost
			// and crew.
			return "<b>" + StringTools.EscapeForXml(savedShip.ShipName) + "</b>\n"
				+ "<green>" + savedShip.Cost.ToMoneyString() + "</green>, "
				+ "<yellow>" + Strings.KeyStringFmt("CreativeMode/SavedShips/CrewCountFmt", savedShip.Crew) + "</yellow>";
		}

		/// <summary>
		/// Closing deselects every button so none of this window's placement states stays selected.
		/// </summary>
		protected override void OnCloseClicked(object sender, EventArgs args) {
			base.OnCloseClicked(sender, args);
			foreach(var child in Children) {
				child.IsSelected = false;
			}
		}
	}
}
