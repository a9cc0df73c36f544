/*
 * Shows the saved ships of one ship library as a grid of icon buttons that place the chosen ship.
 * The library is created only when the window is first activated, is polled for changes before
 * each frame's input, and is disposed along with the toolbox. Buttons are produced through data
 * binding, and each one registers its placer when it is parented and removes it when unparented.
 * This keeps the selection-state table in step with the library's contents.
 */
using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Garvetix.Game.CreativeMode;
using Garvetix.Game.CreativeMode.SelectionStates;
using Garvetix.Game.Gui;
using Garvetix.Ships;

namespace Garvetix.Game.BountyMode.Gui
{
	class ShipsToolbox : WindowBox<SelectableButton>, IDisposable
	{
		readonly GameRoot _game;
		readonly ShipLibrary.Params _libraryParams;

		/// <summary>
		/// Stays null until the first activation. Dispose and OnBeforeInput both allow for that
		/// with the null-conditional.
		/// </summary>
		ShipLibrary _library;

		public ShipsToolbox(GameRoot game, ShipLibrary.Params library)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));

			if (library == null)
				throw new ArgumentNullException(nameof(library));

			_game = game;
			_libraryParams = library;

			TitleTextProvider = library.Name;
			Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap;
			Children.BorderPadding = new Borders(10);
			Children.WidgetPadding = new Vector2D(10, 10);

			Activated += OnActivated;
			BeforeFrameInput += OnBeforeInput;
		}

		public void Dispose()
		{
			_library?.Dispose();
		}

		/// <summary>
		/// The null check makes this run only once, so reactivating the window does not rebind the
		/// children or open a second library.
		/// </summary>
		void OnActivated(object sender, EventArgs e)
		{
			if (_library == null)
			{
				_library = new ShipLibrary(_libraryParams);
				// The factory runs for each SavedShip the library supplies, building its 66x66
				// button and PlaceSavedShipState.
				Children.BindToData<SavedShip>(_library,
					delegate (SavedShip savedShip)
					{
						var btn = new ImageListItem(savedShip.Icon);

						btn.StateNormalNineSlice.Flags = NineSliceFlags.All;
						btn.StateHighlightedNineSlice.Flags = NineSliceFlags.All;
						btn.StatePressedNineSlice.Flags = NineSliceFlags.All;
						btn.StateDisabledNineSlice.Flags = NineSliceFlags.All;

						btn.Size = new IntVector2D(66, 66);

						btn.ToolTips.Text = GetTooltipFor(savedShip);

						btn.ImageRectController.InnerRectMode = InnerRectMode.InsetByBorders;

						btn.SelectionController.SelectionManager = _game.Gui.StateSelectionManager;
						btn.SelectionController.DeselectWhenDeactivated = true;

						var shipPlacer = new PlaceSavedShipState(_game, savedShip);
						// Registration is tied to parenting instead of creation, so a button
						// removed by the binding also removes its selection state.
						btn.Parented += (a, b) => _game.Gui.SelectionStates.Add(btn, shipPlacer);
						btn.Unparented += (a, b) => _game.Gui.SelectionStates.Remove(btn);

						return btn;
					});
			}
		}

		/// <summary>
		/// Polls the library before input each frame, presumably so the bound children reflect
		/// changes. Nothing happens until the library exists.
		/// </summary>
		void OnBeforeInput(object sender, EventArgs e)
		{
			_library?.Update();
		}

		static string GetTooltipFor(SavedShip savedShip)
		{
			// The ship name is escaped because the tooltip text uses markup tags. Cost and crew
			// count follow in colored spans.
			return $"<b>{StringTools.EscapeForXml(savedShip.ShipName)}</b>\n" +
				$"<green>{savedShip.Cost.ToMoneyString()}</green>, " +
				$"<yellow>{Localization.Strings.KeyStringFmt("CreativeMode/SavedShips/CrewCountFmt", savedShip.Crew)}</yellow>";
		}

		protected override void OnCloseClicked(object sender, EventArgs args)
		{
			base.OnCloseClicked(sender, args);

			// Closing the window deselects every button, so no saved-ship placer stays armed after
			// the window is hidden.
			foreach (SelectableButton child in Children)
				child.IsSelected = false;
		}
	}
}
