using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.Creative;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Performance;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Garvetix.Gui
{
	/// <summary>
	/// The ship library as a modal dialog: the library folders on top, the ships of the selected
	/// folder below, and the ship's name with the okay and cancel buttons at the bottom. One
	/// dialog serves every <see cref="ShipDialogMode"/>.
	/// </summary>
	internal class ShipLibraryDialog : DialogBase, IDisposable
	{
		const int DEFAULT_WIDTH = 720;
		const int DEFAULT_HEIGHT = 560;

		readonly ShipDialogMode _mode;
		readonly int _minCost, _maxCost;
		readonly WindowBox _window;
		readonly DropList<ShipFolderItem> _folders;
		readonly ScrollBox<ImageListItem> _shipList;
		readonly TextEditField _shipName;
		readonly Button _okayBtn;
		readonly Dictionary<SavedShip, ImageListItem> _shipWidgets = new Dictionary<SavedShip, ImageListItem>();

		ShipLibrary _library;
		ShipMetricsCache _cache;
		ThreadedTaskQueue _taskQueue;
		SavedShip _selectedShip;
		bool _confirmed;

		/// <summary>
		/// Shows the dialog and completes when it closes: with the file path of the chosen ship,
		/// or, in <see cref="ShipDialogMode.Save"/>, the path to save the ship to; null when the
		/// dialog was cancelled. Ships costing less than <paramref name="minCost"/> or more than
		/// <paramref name="maxCost"/> are listed but cannot be chosen.
		/// </summary>
		public static async Task<string> Show(ShipDialogMode mode, string name = null, int minCost = 0, int maxCost = int.MaxValue)
		{
			var dialog = new ShipLibraryDialog(mode, name, minCost, maxCost);
			await App.Director.PushState(dialog);

			// Textures still on screen are freed only once the dialog stops rendering.
			if(!dialog.RootWidget.IsRenderingActive)
				dialog.Dispose();
			else
				dialog.RootWidget.RenderingDeactivated += (a, b) => dialog.Dispose();

			return dialog._confirmed ? dialog.GetResultPath() : null;
		}

		ShipLibraryDialog(ShipDialogMode mode, string name, int minCost, int maxCost)
		{
			_mode = mode;
			_minCost = minCost;
			_maxCost = maxCost;

			_window = new WindowBox();
			_window.Size = new Vector2(DEFAULT_WIDTH, DEFAULT_HEIGHT);
			_window.ResizeController.MinSize = _window.Size;
			_window.BoundsProvider = RootWidget;
			_window.TitleTextProvider = Strings.KeyString("ShipLibrary/Title/" + mode);
			_window.AutoClose = false;
			_window.CloseButton.Hotkey = Inputs.General.Cancel;
			_window.CloseButton.Clicked += OnCanceled;
			AddChild(_window);

			_folders = new DropList<ShipFolderItem>();
			_folders.DockMode = DockMode.Top;
			_folders.ListBox.SelectionManager.WidgetSelected += OnFolderSelected;
			_window.DockedChildren.Insert(1, _folders);
			foreach(ShipLibrary.Params param in ShipLibrary.Libraries)
			{
				// A ship can only be saved where the library may be changed.
				if(!param.ShowInLibrary || (mode == ShipDialogMode.Save && !param.AllowModifications))
					continue;
				try
				{
					Directory.CreateDirectory(param.Folder);
				}
				catch(Exception ex)
				{
					Logger.Log(ex.ToString());
				}
				if(Directory.Exists(param.Folder))
					_folders.AddChild(new ShipFolderItem(param, true));
			}

			var bottomBox = new LayoutBox();
			bottomBox.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
			bottomBox.NineSlice.Flags = NineSliceFlags.FlipVertical;
			bottomBox.DockMode = DockMode.Bottom;
			bottomBox.Height = 60;
			bottomBox.DockedChildren.BorderPadding = new Borders(10);
			bottomBox.DockedChildren.WidgetPadding = new Vector2(10);
			_window.DockedChildren.Insert(0, bottomBox);

			var cancelBtn = new Button();
			cancelBtn.TextProvider = Strings.KeyString(mode == ShipDialogMode.Organize ? "Misc/Close" : "Misc/Cancel");
			cancelBtn.DockMode = DockMode.Right;
			cancelBtn.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
			cancelBtn.AutoSize.WidthPadding = 40;
			cancelBtn.Clicked += OnCanceled;
			bottomBox.DockedChildren.Add(cancelBtn);

			_okayBtn = new Button(WidgetRules.Instance.OkayButton);
			_okayBtn.TextProvider = Strings.KeyString("ShipLibrary/Okay/" + mode);
			_okayBtn.DockMode = DockMode.Right;
			_okayBtn.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
			_okayBtn.AutoSize.WidthPadding = 40;
			_okayBtn.Hotkey = Inputs.General.Confirm;
			_okayBtn.Clicked += OnConfirmed;
			// Organizing only moves, renames and deletes ships; nothing is chosen.
			_okayBtn.SelfActive = mode != ShipDialogMode.Organize;
			bottomBox.DockedChildren.Add(_okayBtn);

			_shipName = new TextEditField();
			_shipName.DockMode = DockMode.Fill;
			_shipName.TextEditController.CharFilter = CharFilters.FileName;
			_shipName.Text = name ?? "";
			// Only a ship being saved gets its name typed; otherwise it shows the chosen ship.
			_shipName.SelfInputActive = mode == ShipDialogMode.Save;
			bottomBox.DockedChildren.Add(_shipName);

			_shipList = new ScrollBox<ImageListItem>();
			_shipList.AnchorRect = AnchorPresets.Fill;
			_shipList.NineSlice.Flags = NineSliceFlags.None;
			_shipList.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap;
			_shipList.Children.BorderPadding = new Borders(10);
			_shipList.Children.WidgetPadding = new Vector2(10);
			_window.AddChild(_shipList);

			RootWidget.BeforeInputWhileActive(OnUpdatingUIState);

			if(_folders.ListBox.Children.Count > 0)
				_folders.ListBox.Children[0].IsSelected = true;

			WidgetRules.AddDialogTweens(this, _window);
			WidgetRules.AddBlur(_window);
		}

		public void Dispose()
		{
			foreach(ShipFolderItem folder in _folders.ListBox.Children)
				folder.Dispose();
			CloseFolder();
		}

		string GetResultPath()
		{
			if(_mode == ShipDialogMode.Save)
				return _folders.SelectedWidget.LibraryParams.Folder / (_shipName.Text + ".ship.png");
			return _selectedShip == null ? null : (string)_selectedShip.FilePath;
		}

		void OnUpdatingUIState(object sender, EventArgs e)
		{
			_okayBtn.SelfInputActive = _mode == ShipDialogMode.Save
				? _folders.SelectedWidget != null && _shipName.Text.Length > 0 && FilePath.IsValidFileName(_shipName.Text + ".ship.png")
				: _selectedShip != null;
		}

		void OnFolderSelected(object sender, WidgetEventArgs e)
		{
			CloseFolder();
			_library = new ShipLibrary(_folders.SelectedWidget.LibraryParams);
			_library.ShipAdded += OnShipAdded;
			_library.ShipRemoved += OnShipRemoved;
			_cache = new ShipMetricsCache(_library.Parameters.Folder);
			_taskQueue = new ThreadedTaskQueue(1, ThreadPriority.Normal);
			foreach(SavedShip ship in _library)
				OnShipAdded(ship);
		}

		/// <summary>
		/// Drops the ships of the folder shown so far, with their textures, library and cache.
		/// </summary>
		void CloseFolder()
		{
			_taskQueue?.Dispose(false);
			_taskQueue = null;
			foreach(var widget in _shipWidgets.Values)
				widget.ImageSprite.Texture?.Dispose();
			_shipWidgets.Clear();
			_shipList.Children.Clear();
			_selectedShip = null;
			_library?.Dispose();
			_library = null;
			_cache?.SaveCacheFile();
			_cache = null;
		}

		async void OnShipAdded(SavedShip ship)
		{
			var item = new ImageListItem(WidgetRules.Instance.ToolButton);
			item.UserData = ship;
			item.Size = new Vector2(96, 96);
			item.ImageRectController.InnerRectMode = InnerRectMode.KeepAspectFit;
			item.ToolTips.Text = StringTools.EscapeForXml(ship.ShipName);
			_shipWidgets.Add(ship, item);
			_shipList.AddChild(item);

			item.Selected += (a, b) =>
			{
				_selectedShip = ship;
				if(_mode != ShipDialogMode.Save)
					_shipName.Text = ship.ShipName;
			};
			item.DoubleClicked += OnConfirmed;

			var queue = _taskQueue;
			var cache = _cache;
			int cost = 0, crew = 0;
			Texture icon = null;
			try
			{
				await queue.Run(ttq =>
				{
					cache.GetShipInfo(ship.FilePath.Filename, out cost, out crew, out _, out _);
					if(ttq.IsAborting)
						throw new TaskCanceledException();
					using(var textureData = TextureData.LoadFrom(ship.FilePath))
					{
						if(ttq.IsAborting)
							throw new TaskCanceledException();
						// Icons are scaled down before upload to bound texture memory per ship.
						textureData.Resize(128, 128, ResizeMode.Linear);
						icon = App.Graphics.Textures.Create(textureData);
					}
				});
			}
			catch(Exception)
			{
				// The folder was switched, the dialog closed, or the file could not be read.
				return;
			}

			// The ship may have been removed, or the folder switched, while it loaded.
			if(!_shipWidgets.TryGetValue(ship, out var current) || current != item)
			{
				icon?.Dispose();
				return;
			}
			item.ImageSprite.CopySpriteFrom(icon);

			bool affordable = cost >= _minCost && cost <= _maxCost;
			item.SelfInputActive = affordable || _mode == ShipDialogMode.Organize;
			item.ToolTips.Text = $"<b>{StringTools.EscapeForXml(ship.ShipName)}</b>\n{cost.ToXmlMoneyString()}, "
				+ Strings.FormatText("CreativeMode/SavedShips/CrewCountFmt", crew)
				+ (affordable ? "" : "\n" + Strings.GetText(cost > _maxCost ? "ShipLibrary/TooExpensive" : "ShipLibrary/TooCheap"));
		}

		void OnShipRemoved(SavedShip ship)
		{
			if(!_shipWidgets.TryGetValue(ship, out var widget))
				return;
			_shipWidgets.Remove(ship);
			_shipList.Children.Remove(widget);
			widget.ImageSprite.Texture?.Dispose();
			if(_selectedShip == ship)
				_selectedShip = null;
		}

		void OnCanceled(object sender, EventArgs e)
		{
			_confirmed = false;
			App.Director.PopState(this);
		}

		async void OnConfirmed(object sender, EventArgs e)
		{
			if(!_okayBtn.SelfActive || !_okayBtn.SelfInputActive)
				return;
			// Saving over a ship asks first; declining leaves the dialog open.
			if(_mode == ShipDialogMode.Save && File.Exists(GetResultPath()))
			{
				var overwrite = await TwoButtonDialog.Show(Strings.FormatText("ShipLibrary/ConfirmOverwriteFmt", StringTools.EscapeForXml(_shipName.Text)));
				if(overwrite != TwoButtonDialog.DialogResponse.Okay)
					return;
			}
			_confirmed = true;
			App.Director.PopState(this);
			if(_mode == ShipDialogMode.PlayTest)
				PlayTest(_selectedShip);
		}

		/// <summary>
		/// Starts a Creative game, made as the Creative setup makes it, with the ship in it for the
		/// player (player 0, as a ship placed in Creative mode); a ship that fails to load is shown
		/// and no game starts.
		/// </summary>
		static async void PlayTest(SavedShip savedShip)
		{
			var configGui = new CreativeSPModeConfigGui();
			var loading = new ZeroButtonDialog(Strings.GetText("NewGame/Starting"));
			App.Director.PushState(loading);
			GameRoot game;
			try
			{
				game = await Task.Run(() =>
				{
					Ship prototype = savedShip.LoadShipBlueprints();
					GameRoot newGame = configGui.CreateGame();
					newGame.Sim.Ships.Add(Ship.CloneFromBlueprints(prototype, 0, true, false, true), true);
					return newGame;
				});
			}
			catch(Exception ex)
			{
				Logger.Log(ex.ToString());
				App.Director.PopState(loading);
				OneButtonDialog.Show(Strings.FormatText("Misc/LoadShipError", StringTools.EscapeForXml(ex.GetBaseException().Message)));
				return;
			}
			App.Director.PopState(loading);
			game.SetMainThread(Thread.CurrentThread);
			App.Director.PushState(game);
			Metrics.OnNewGameStarted(game.Mode.GetType().Name, false);
			App.Clock.ResetThisFrameElapsedTime();
		}
	}
}
