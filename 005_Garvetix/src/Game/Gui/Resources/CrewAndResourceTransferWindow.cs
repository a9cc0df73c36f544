/*
 * Builds a floating window where the local player picks a sending ship on the left and a receiving
 * ship on the right. The player sets signed amounts of crew and of each stackable resource, and
 * the window issues the moves as network inputs. On every frame while active, OnUpdatingUIState
 * rebuilds both ship lists, refreshes each row from ship totals and pending jobs, and picks which
 * bottom control shows. A positive Delta or InProgress on a row means left to right, and a
 * negative one means right to left. The transfer button runs DoCrewTransfer and
 * DoMultiResourceTransfer, which cancel opposing in-flight jobs through CancelTransfers before
 * scheduling new moves through DoTransfer.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Gui.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Resources;
using Garvetix.Simulation;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Dialogs;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
namespace Garvetix.Game.Gui.Resources
{
	internal partial class CrewAndResourceTransferWindow : WindowBox
	{
		/// <summary>
		/// Maps each GameRoot to its single open window. OpenWindow adds the entry and
		/// OnUnparenting removes it, and the weak keys let an entry go with its GameRoot.
		/// </summary>
		private static readonly ConditionalWeakTable<GameRoot, CrewAndResourceTransferWindow> s_openWindows = new ConditionalWeakTable<GameRoot, CrewAndResourceTransferWindow>();

		private readonly SelectCrewState _selectCrewState;

		/// <summary>
		/// Left-hand selector, listing ships the local player can send from; its choice is the
		/// 'ship1' side of every signed amount.
		/// </summary>
		private readonly ShipSelector _ship1;

		/// <summary>
		/// Right-hand selector, refilled each UI update with only the ships that can receive from
		/// the left choice.
		/// </summary>
		private readonly ShipSelector _ship2;

		/// <summary>
		/// Preferred initial selections. Each applies only while its selector has nothing selected
		/// and the ship is in that selector's eligible list.
		/// </summary>
		private readonly Ship _defaultShip1;

		private readonly Ship _defaultShip2;

		/// <summary>
		/// Crew row. Its Delta counts crew to move, positive for left to right, and it is kept
		/// apart from _transferWidgets.
		/// </summary>
		private readonly TransferWidget<object> _crewTransfer;

		/// <summary>
		/// One row per stackable resource. The constructor's background task fills this list, so
		/// loops over it can see fewer rows during the first frames.
		/// </summary>
		private readonly List<TransferWidget<ID<ResourceRules>>> _transferWidgets = new List<TransferWidget<ID<ResourceRules>>>();

		private readonly Button _doTransferBtn;

		private readonly Button _cancelTransferBtn;

		private readonly Label _tooFarLbl;

		private readonly Button _resetBtn;

		/// <summary>
		/// Set by the header menu's restock items and consumed by the next OnUpdatingUIState, which
		/// applies the restock to every visible resource row and then clears both flags.
		/// </summary>
		private bool _restockShip1;

		private bool _restockShip2;

		public GameRoot Game { get; }

		public SimRoot Sim => Game.Sim;

		/// <summary>
		/// Builds the header with both selectors and the restock menu, the crew row, the resource
		/// rows and the bottom bar, then hooks parenting and per-frame updates.
		/// </summary>
		private CrewAndResourceTransferWindow(GameRoot game, Ship defaultShip1, Ship defaultShip2 = null, SelectCrewState selectCrewState = null)
		{
			if (game == null)
			{
				throw new ArgumentNullException("game");
			}
			Game = game;
			_selectCrewState = selectCrewState;
			_defaultShip1 = defaultShip1;
			_defaultShip2 = defaultShip2;
			base.TitleTextProvider = Strings.KeyString("CrewAndResourceTransfer/Title");
			base.Size = new Vector2(700f, 600f);
			base.ResizeController.MinSize = new Vector2(700f, 400f);
			base.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			base.Children.BorderPadding = new Borders(10f);
			base.Children.WidgetPadding = new Vector2(10f);
			SimpleBox simpleBox = new SimpleBox();
			simpleBox.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
			simpleBox.DockMode = DockMode.Top;
			simpleBox.NineSlice.Flags = NineSliceFlags.NoTopSide;
			simpleBox.Height = 71f;
			simpleBox.Children.BorderPadding = new Borders(65f, 10f, 10f, 10f);
			base.DockedChildren.InsertAbove(base.TitleBox, simpleBox);
			_ship1 = new ShipSelector();
			_ship1.PercentileRect = new Rect(0f, 0f, 50f, 100f);
			_ship1.Right = -25f;
			simpleBox.AddChild(_ship1);
			_ship2 = new ShipSelector();
			_ship2.PercentileRect = new Rect(50f, 0f, 50f, 100f);
			_ship2.Left = 25f;
			simpleBox.AddChild(_ship2);
			// Arrow label centred between the two selectors, straddling the 50% line by 25 units
			// on each side.
			Label label = new Label();
			label.PercentileRect = new Rect(50f, 0f, 0f, 100f);
			label.Left = -25f;
			label.Right = 25f;
			label.Top = -35f;
			label.Text = "⇄";
			label.TextRenderer.FontSize = 40;
			simpleBox.AddChild(label);
			MenuCategory menuCategory = new MenuCategory(WidgetRules.Instance.HamburgerFlatButtonUp);
			menuCategory.Left = -12f;
			menuCategory.Right = 12f;
			menuCategory.Top = -24f;
			menuCategory.Bottom = 0f;
			menuCategory.AnchorRect = AnchorPresets.BottomCenter;
			simpleBox.AddChild(menuCategory);
			// Clicking only sets a flag; the restock itself is applied by the next
			// OnUpdatingUIState across all resource rows.
			MenuItem restockToCapacityShip1 = menuCategory.AddItem(Strings.KeyString("CrewAndResourceTransfer/RestockResourcesLeft"), null, delegate
			{
				_restockShip1 = true;
			});
			restockToCapacityShip1.ToolTips.TextProvider = Strings.KeyString("CrewAndResourceTransfer/RestockResourcesTip");
			restockToCapacityShip1.ToolTips.InputDisabledTextProvider = Strings.KeyString("CrewAndResourceTransfer/RestockResourcesDisabledTip");
			restockToCapacityShip1.SelfInputActive = false;
			// Recomputed on each activation. The item is enabled when the left ship has free crew
			// capacity, or when any resource row's confirmed total on that ship is below the
			// ship's desired amount.
			restockToCapacityShip1.Activated += delegate
			{
				restockToCapacityShip1.SelfInputActive = false;
				if (_ship1.SelectedShip != null)
				{
					if (_ship1.SelectedShip.Crew.RemainingCrewCapacity > 0)
					{
						restockToCapacityShip1.SelfInputActive = true;
					}
					else
					{
						foreach (TransferWidget<ID<ResourceRules>> widget in _transferWidgets)
						{
							int resourceTotal = _ship1.SelectedShip.Resources.GetResourceTotal(widget.ResourceType, true, true, false, false, false, MPValueType.Confirmed);
							int desired = _ship1.SelectedShip.Resources.GetDesired(widget.ResourceType, MPValueType.Confirmed);
							if (resourceTotal < desired)
							{
								restockToCapacityShip1.SelfInputActive = true;
								break;
							}
						}
					}
				}
			};
			MenuItem restockToCapacityShip2 = menuCategory.AddItem(Strings.KeyString("CrewAndResourceTransfer/RestockResourcesRight"), null, delegate
			{
				_restockShip2 = true;
			});
			restockToCapacityShip2.ToolTips.TextProvider = Strings.KeyString("CrewAndResourceTransfer/RestockResourcesTip");
			restockToCapacityShip2.ToolTips.InputDisabledTextProvider = Strings.KeyString("CrewAndResourceTransfer/RestockResourcesDisabledTip");
			restockToCapacityShip2.SelfInputActive = false;
			// Same rule as the left item, checked against the right ship.
			restockToCapacityShip2.Activated += delegate
			{
				restockToCapacityShip2.SelfInputActive = false;
				if (_ship2.SelectedShip != null)
				{
					if (_ship2.SelectedShip.Crew.RemainingCrewCapacity > 0)
					{
						restockToCapacityShip2.SelfInputActive = true;
					}
					else
					{
						foreach (TransferWidget<ID<ResourceRules>> widget in _transferWidgets)
						{
							int resourceTotal = _ship2.SelectedShip.Resources.GetResourceTotal(widget.ResourceType, true, true, false, false, false, MPValueType.Confirmed);
							int desired = _ship2.SelectedShip.Resources.GetDesired(widget.ResourceType, MPValueType.Confirmed);
							if (resourceTotal < desired)
							{
								restockToCapacityShip2.SelfInputActive = true;
								break;
							}
						}
					}
				}
			};
			// The crew row starts with its Delta set to the number of crew already picked in the
			// selection state, or 0 without one.
			_crewTransfer = new TransferWidget<object>(null, Strings.KeyString("CrewAndResourceTransfer/Crew"), Game.Rules.GameGui.Crew.TransferCrewIcon);
			_crewTransfer.Delta = _selectCrewState?.SelectedCrew.Count ?? 0;
			AddChild(_crewTransfer);
			// Rows are built off the main thread, and each one is attached and registered through
			// ExecuteOnMainThread, so the widget tree and _transferWidgets only change on the main
			// thread. Only stackable resources get a row.
			Task.Run(delegate
			{
				foreach (ResourceRules resource in GameApp.Rules.Resources)
				{
					if (resource.IsStackable)
					{
						// Passes 1 and then MaxStackSize when that exceeds 1, otherwise 10. The
						// plural name key is preferred over the singular one.
						TransferWidget<ID<ResourceRules>> resourceWidget = new TransferWidget<ID<ResourceRules>>(resource.ID, resource.PluralNameKey ?? resource.NameKey, resource.Icon, 1, (resource.MaxStackSize > 1) ? resource.MaxStackSize : 10, null, resource.DescriptionKey);
						resourceWidget.ToolTipDisplay = game.Gui.ToolTipLabelLeft;
						resourceWidget.ContextMenuOpened += OnTransferWidgetContextMenu;
						App.Director.ExecuteOnMainThread(delegate
						{
							AddChild(resourceWidget);
							_transferWidgets.Add(resourceWidget);
						});
					}
				}
			});
			LayoutBox layoutBox = new LayoutBox();
			layoutBox.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
			layoutBox.Height = 70f;
			layoutBox.DockMode = DockMode.Bottom;
			layoutBox.NineSlice.Flags = NineSliceFlags.NoBottomSide;
			layoutBox.Children.BorderPadding = new Borders(10f);
			base.DockedChildren.InsertAbove(simpleBox, layoutBox);
			// The transfer button, the cancel button and the too-far label share the right slot.
			// OnUpdatingUIState makes exactly one of the three visible.
			_doTransferBtn = new Button(WidgetRules.Instance.GoodButton);
			_doTransferBtn.AnchorRect = AnchorPresets.RightStretch;
			_doTransferBtn.TextProvider = Strings.KeyString("CrewAndResourceTransfer/InitiateTransfer");
			_doTransferBtn.AutoSize.AutoWidthMode = AutoSizeMode.Grow;
			_doTransferBtn.AutoSize.WidthPadding = 40f;
			_doTransferBtn.AutoSize.Anchor = new Vector2(1f, 0f);
			_doTransferBtn.Clicked += OnDoTransferClicked;
			layoutBox.AddChild(_doTransferBtn);
			_cancelTransferBtn = new Button(WidgetRules.Instance.BadButton);
			_cancelTransferBtn.SelfActive = false;
			_cancelTransferBtn.AnchorRect = AnchorPresets.RightStretch;
			_cancelTransferBtn.TextProvider = Strings.KeyString("CrewAndResourceTransfer/CancelTransfer");
			_cancelTransferBtn.AutoSize.AutoWidthMode = AutoSizeMode.Grow;
			_cancelTransferBtn.AutoSize.WidthPadding = 40f;
			_cancelTransferBtn.AutoSize.Anchor = new Vector2(1f, 0f);
			_cancelTransferBtn.Clicked += OnCancelTransferClicked;
			layoutBox.AddChild(_cancelTransferBtn);
			_tooFarLbl = new Label();
			_tooFarLbl.SelfActive = false;
			_tooFarLbl.AnchorRect = AnchorPresets.RightStretch;
			_tooFarLbl.TextProvider = Strings.KeyString("CrewAndResourceTransfer/ShipsTooFar");
			_tooFarLbl.TextRenderer.Color = WidgetRules.Instance.BadTextColor;
			_tooFarLbl.AutoSize.AutoWidthMode = AutoSizeMode.Grow;
			_tooFarLbl.AutoSize.WidthPadding = 40f;
			_tooFarLbl.AutoSize.Anchor = new Vector2(1f, 0f);
			layoutBox.AddChild(_tooFarLbl);
			_resetBtn = new Button();
			_resetBtn.AnchorRect = AnchorPresets.LeftStretch;
			_resetBtn.TextProvider = Strings.KeyString("CrewAndResourceTransfer/Reset");
			_resetBtn.AutoSize.AutoWidthMode = AutoSizeMode.Grow;
			_resetBtn.AutoSize.WidthPadding = 40f;
			_resetBtn.Clicked += OnResetClicked;
			layoutBox.AddChild(_resetBtn);
			// Parenting hooks bound the window to its parent and clear the open-window entry on
			// removal.
			base.Parented += OnParented;
			base.Unparenting += OnUnparenting;
			// Runs the state refresh before input on each frame the window is active. The direct
			// call below gives the controls a state before the first such frame.
			this.BeforeInputWhileActive(OnUpdatingUIState);
			WidgetRules.AddDialogTweens(this);
			WidgetRules.AddBlur(this);
			OnUpdatingUIState(null, null);
			if (_selectCrewState != null)
			{
				// Picking crew in the selection state rewrites the crew row's Delta through
				// OnCrewSelected.
				WeakEventHandler.Subscribe<SelectCrewState, CrewSoul>(_selectCrewState, "CrewSelected", OnCrewSelected);
			}
		}

		/// <summary>
		/// Opens the window for game. If one is already open for that game, it is only raised to
		/// the front and the ship and selection arguments are ignored.
		/// </summary>
		public static void OpenWindow(GameRoot game, Ship defaultShip, Ship defaultShip2 = null, SelectCrewState selectCrewState = null)
		{
			if (game == null)
			{
				throw new ArgumentNullException("game");
			}
			if (s_openWindows.TryGetValue(game, out var window))
			{
				game.Gui.FloatingWindows.Children.RaiseToFront(window);
				return;
			}
			window = new CrewAndResourceTransferWindow(game, defaultShip, defaultShip2, selectCrewState);
			game.Gui.FloatingWindows.AddChild(window);
			// Once rendering stops, the window is removed from FloatingWindows, which fires
			// Unparenting and drops the s_openWindows entry.
			window.SelfRenderingDeactivated += delegate
			{
				game.Gui.FloatingWindows.Children.Remove(window);
			};
			s_openWindows.Add(game, window);
		}

		/// <summary>
		/// Hides the open window for game, if there is one. Removal is left to the
		/// SelfRenderingDeactivated handler set in OpenWindow.
		/// </summary>
		public static void CloseAny(GameRoot game)
		{
			if (game == null)
			{
				throw new ArgumentNullException("game");
			}
			if (s_openWindows.TryGetValue(game, out var window))
			{
				window.SelfActive = false;
			}
		}

		/// <summary>
		/// Reports whether any sender and receiver pair exists in the sim. If no sender exists, it
		/// returns false without scanning receivers. Otherwise each receiver must first pass the
		/// check with no selected ship, and is then tested against every sender.
		/// </summary>
		public static bool HasValidShips(SimRoot sim)
		{
			if (sim == null)
			{
				throw new ArgumentNullException("sim");
			}
			using (TempList<Ship> sendShips = TempList<Ship>.Alloc())
			{
				foreach (Ship ship in sim.Ships)
				{
					if (IsValidSendShip(ship))
					{
						sendShips.Add(ship);
					}
				}
				if (sendShips.Count == 0)
				{
					return false;
				}
				foreach (Ship receiver in sim.Ships)
				{
					if (!IsValidReceiveShip(receiver, null))
					{
						continue;
					}
					foreach (Ship sender in sendShips)
					{
						if (IsValidReceiveShip(receiver, sender))
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Applies each row's edit, Delta minus InProgress, one resource at a time. A positive edit
		/// first cancels opposing right-to-left jobs, then schedules the rest left to right; a
		/// negative edit mirrors this. With trade set, left to right is a Sell and right to left a
		/// Buy. Returns true only when every row's edit was fully covered.
		/// </summary>
		public static bool DoMultiResourceTransfer(GameRoot game, Ship ship1, Ship ship2, IEnumerable<TransferWidget<ID<ResourceRules>>> transferWidgets, bool trade = false, Ship perspectiveShip = null)
		{
			if (game == null)
			{
				throw new ArgumentNullException("game");
			}
			if (ship1 == null)
			{
				throw new ArgumentNullException("ship1");
			}
			if (ship2 == null)
			{
				throw new ArgumentNullException("ship2");
			}
			if (transferWidgets == null)
			{
				throw new ArgumentNullException("transferWidgets");
			}
			using TempHashSet<IResourceSink> usedSinks = TempHashSet<IResourceSink>.Alloc();
			// usedSinks is shared across all resource types in this call, so a sink filled for one
			// type is skipped for the later ones.
			bool allSucceeded = true;
			foreach (TransferWidget<ID<ResourceRules>> transferWidget in transferWidgets)
			{
				int amount = transferWidget.Delta - transferWidget.InProgress;
				if (amount > 0)
				{
					// Example: Delta 5 and InProgress -3 give an edit of 8. Up to 3 is cancelled
					// from right-to-left jobs, and if all 3 cancel, the remaining 5 go left to
					// right. The cancelable part is zero when InProgress is zero or positive.
					int toCancel = Mathx.Min(-Mathx.Min(transferWidget.InProgress, 0), amount);
					if (toCancel > 0)
					{
						amount -= CancelTransfers(ship2, ship1, transferWidget.ResourceType, toCancel);
					}
					if (amount > 0)
					{
						amount -= DoTransfer(game, ship1, ship2, transferWidget.ResourceType, amount, usedSinks, trade ? TradeType.Sell : TradeType.None, perspectiveShip);
					}
				}
				else if (amount < 0)
				{
					// Example: Delta -2 and InProgress 4 give an edit of -6. Then 4 is cancelled
					// from left-to-right jobs, leaving -2, and 2 units are scheduled right to
					// left.
					int toCancel = Mathx.Min(Mathx.Max(transferWidget.InProgress, 0), -amount);
					if (toCancel > 0)
					{
						amount += CancelTransfers(ship1, ship2, transferWidget.ResourceType, toCancel);
					}
					if (amount < 0)
					{
						amount += DoTransfer(game, ship2, ship1, transferWidget.ResourceType, -amount, usedSinks, trade ? TradeType.Buy : TradeType.None, perspectiveShip);
					}
				}
				// Any shortfall from missing sources, sinks or jobs marks the batch as failed.
				// Inputs already queued for other rows stay queued.
				allSucceeded &= amount == 0;
			}
			return allSucceeded;
		}

		/// <summary>
		/// Cancels each row's whole in-progress amount in its own direction; the rows' Deltas are
		/// not touched here.
		/// </summary>
		public static void CancelMultiResourceTransfer(Ship ship1, Ship ship2, IEnumerable<TransferWidget<ID<ResourceRules>>> transferWidgets)
		{
			if (ship1 == null)
			{
				throw new ArgumentNullException("ship1");
			}
			if (ship2 == null)
			{
				throw new ArgumentNullException("ship2");
			}
			if (transferWidgets == null)
			{
				throw new ArgumentNullException("transferWidgets");
			}
			foreach (TransferWidget<ID<ResourceRules>> transferWidget in transferWidgets)
			{
				if (transferWidget.InProgress > 0)
				{
					CancelTransfers(ship1, ship2, transferWidget.ResourceType, transferWidget.InProgress);
				}
				else if (transferWidget.InProgress < 0)
				{
					CancelTransfers(ship2, ship1, transferWidget.ResourceType, -transferWidget.InProgress);
				}
			}
		}

		/// <summary>
		/// Refreshes the window. Order matters here: the right list depends on the left selection,
		/// and the capacity figures depend on the pending deltas gathered before the rows are
		/// updated.
		/// </summary>
		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			using (TempList<Ship> ships = TempList<Ship>.Alloc())
			{
				GetEligibleSendShips(ships);
				// Left list is sorted by plain ship name using the current culture.
				ships.Sort((Ship s1, Ship s2) => string.Compare(s1.Metadata.PlainShipName, s2.Metadata.PlainShipName, StringComparison.CurrentCulture));
				_ship1.Update(ships);
				// The default left ship applies only while nothing is selected, so a user's later
				// choice is not overwritten on following frames.
				if (_ship1.SelectedShip == null && ships.Contains(_defaultShip1))
				{
					_ship1.SelectedShip = _defaultShip1;
				}
				_ship1.SelfInputActive = ships.Count > 0;
				// Captured before ships is reused for the receiver list; the sort lambdas below
				// read this captured ship.
				Ship selectedShip = _ship1.SelectedShip;
				ships.Clear();
				GetEligibleReceiveShips(ships, _ship1.SelectedShip);
				if (selectedShip != null)
				{
					// With a left ship chosen, receivers are sorted nearest first, so the
					// FirstOrDefault fallback below picks the closest one.
					ships.Sort((Ship s1, Ship s2) => s1.DetWorldBoundingCircle.DistanceTo(selectedShip.DetWorldBoundingCircle).CompareTo(s2.DetWorldBoundingCircle.DistanceTo(selectedShip.DetWorldBoundingCircle)));
				}
				else
				{
					ships.Sort((Ship s1, Ship s2) => string.Compare(s1.Metadata.PlainShipName, s2.Metadata.PlainShipName, StringComparison.CurrentCulture));
				}
				_ship2.Update(ships);
				if (_ship2.SelectedShip == null)
				{
					_ship2.SelectedShip = (_defaultShip2 != null && ships.Contains(_defaultShip2)) ? _defaultShip2 : ships.FirstOrDefault();
				}
				_ship2.SelfInputActive = ships.Count > 0;
				Ship selectedShip2 = _ship2.SelectedShip;
				bool bothSelected = selectedShip != null && selectedShip2 != null;
				using TempDictionary<ID<ResourceRules>, int> pendingToShip1 = TempDictionary<ID<ResourceRules>, int>.Alloc();
				using TempDictionary<ID<ResourceRules>, int> pendingToShip2 = TempDictionary<ID<ResourceRules>, int>.Alloc();
				foreach (TransferWidget<ID<ResourceRules>> transferWidget in _transferWidgets)
				{
					// A resource row shows only when both ships are chosen and either one holds
					// some of that resource. Hidden rows are skipped in the pending totals and in
					// the update loop.
					transferWidget.SelfActive = bothSelected && (selectedShip.Resources.GetResourceTotal(transferWidget.ResourceType, true, true, false, true, false, MPValueType.Displayed) > 0 || selectedShip2.Resources.GetResourceTotal(transferWidget.ResourceType, true, true, false, true, false, MPValueType.Displayed) > 0);
					if (!transferWidget.SelfActive)
					{
						continue;
					}
					// Pending amounts per receiving side, taken from the edits and passed to that
					// side's GetCapacityTotal call.
					if (transferWidget.Delta > 0)
					{
						pendingToShip2.Add(transferWidget.ResourceType, transferWidget.Delta);
					}
					else if (transferWidget.Delta < 0)
					{
						pendingToShip1.Add(transferWidget.ResourceType, -transferWidget.Delta);
					}
				}
				// Tracks whether the local player commands each ship. Figures that need command
				// are passed as 0 otherwise.
				bool shouldPayShipCost = selectedShip != null && selectedShip.Commands.CanExecuteCrewCommandsFromLocalPlayer;
				bool shouldPayShipCost2 = selectedShip2 != null && selectedShip2.Commands.CanExecuteCrewCommandsFromLocalPlayer;
				bool hasChanges = false;
				bool hasInProgress = false;
				// The crew row gets each side's assigned count, the same count again only when the
				// local player commands that ship, and a capacity limited by the other ship's
				// owner through GetCrewCapacityWithCrewLimitWhenReceivingFrom.
				_crewTransfer.Update(selectedShip?.Crew.Assigned.Count ?? 0, (selectedShip != null && selectedShip.Commands.CanExecuteCrewCommandsFromLocalPlayer) ? selectedShip.Crew.Assigned.Count : 0, selectedShip?.Crew.Assigned.Count ?? 0, (selectedShip != null) ? GetCrewCapacityWithCrewLimitWhenReceivingFrom(selectedShip, selectedShip2) : 0, false, selectedShip2?.Crew.Assigned.Count ?? 0, (selectedShip2 != null && selectedShip2.Commands.CanExecuteCrewCommandsFromLocalPlayer) ? selectedShip2.Crew.Assigned.Count : 0, selectedShip2?.Crew.Assigned.Count ?? 0, (selectedShip2 != null) ? GetCrewCapacityWithCrewLimitWhenReceivingFrom(selectedShip2, selectedShip) : 0, false);
				_crewTransfer.SelfInputActive = selectedShip != null && selectedShip2 != null;
				hasChanges |= _crewTransfer.Delta != _crewTransfer.InProgress;
				foreach (TransferWidget<ID<ResourceRules>> transferWidget in _transferWidgets)
				{
					if (!transferWidget.SelfActive)
					{
						continue;
					}
					transferWidget.SelfInputActive = bothSelected;
					// Manual amount already requested from left to right. It is added to the left
					// figures and subtracted from the right ones. Example: requested 4 adds 4 to
					// both left figures and takes 4 from the right totals; requested -3 takes 3
					// from the left totals and adds 3 to both right figures.
					int requested = (bothSelected ? selectedShip.Resources.GetRequestedManualTransferTo(transferWidget.ResourceType, selectedShip2, MPValueType.Displayed) : 0);
					transferWidget.Update((selectedShip?.Resources.GetResourceTotal(transferWidget.ResourceType, true, true, false, true, true, MPValueType.Displayed) ?? 0) + requested, (shouldPayShipCost ? selectedShip.Resources.GetResourceTotal(transferWidget.ResourceType, true, false, false, false, true, MPValueType.Displayed) : 0) + Mathx.Max(requested, 0), (selectedShip?.Resources.GetResourceTotal(transferWidget.ResourceType, true, true, false, true, false, MPValueType.Displayed) ?? 0) + requested, selectedShip?.Resources.GetCapacityTotal(transferWidget.ResourceType, true, true, true, pendingToShip1, MPValueType.Confirmed) ?? 0, selectedShip?.Metadata.HasResourceLimit(transferWidget.ResourceType, MPValueType.Displayed) ?? false, (selectedShip2?.Resources.GetResourceTotal(transferWidget.ResourceType, true, true, false, true, true, MPValueType.Displayed) ?? 0) - requested, (shouldPayShipCost2 ? selectedShip2.Resources.GetResourceTotal(transferWidget.ResourceType, true, false, false, false, true, MPValueType.Displayed) : 0) - Mathx.Min(requested, 0), (selectedShip2?.Resources.GetResourceTotal(transferWidget.ResourceType, true, true, false, true, false, MPValueType.Displayed) ?? 0) - requested, selectedShip2?.Resources.GetCapacityTotal(transferWidget.ResourceType, true, true, true, pendingToShip2, MPValueType.Confirmed) ?? 0, selectedShip2?.Metadata.HasResourceLimit(transferWidget.ResourceType, MPValueType.Displayed) ?? false, requested);
					hasChanges |= transferWidget.Delta != transferWidget.InProgress;
					hasInProgress |= transferWidget.InProgress != 0;
					// Only one restock side applies per update. If both flags were set, the left
					// one wins, and both are cleared after the loop.
					if (bothSelected)
					{
						if (_restockShip1)
						{
							RestockResourceToCapacityOf(selectedShip, transferWidget, isLeftShip: true);
						}
						else if (_restockShip2)
						{
							RestockResourceToCapacityOf(selectedShip2, transferWidget, isLeftShip: false);
						}
					}
				}
				_restockShip1 = false;
				_restockShip2 = false;
				// Cancel is offered only when jobs are in flight and no edit differs from them.
				_cancelTransferBtn.SelfActive = hasInProgress && !hasChanges;
				// Transfer shows when the ships are within LoseHomeShipWarningDistance of each
				// other, or when a side is still empty. Otherwise the too-far label takes its
				// slot.
				_doTransferBtn.SelfActive = !_cancelTransferBtn.SelfActive && (!bothSelected || selectedShip.DetWorldBoundingCircle.DistanceTo(selectedShip2.DetWorldBoundingCircle) <= GameApp.Rules.Crew.LoseHomeShipWarningDistance);
				_doTransferBtn.SelfInputActive = hasChanges && bothSelected;
				_tooFarLbl.SelfActive = !_doTransferBtn.SelfActive && !_cancelTransferBtn.SelfActive;
				_resetBtn.SelfInputActive = hasChanges;
			}
		}

		private void GetEligibleSendShips(ICollection<Ship> ships)
		{
			foreach (Ship ship in Sim.Ships)
			{
				if (IsValidSendShip(ship))
				{
					ships.Add(ship);
				}
			}
		}

		/// <summary>
		/// The left ship itself is never listed as a receiver.
		/// </summary>
		private void GetEligibleReceiveShips(ICollection<Ship> ships, Ship selected)
		{
			foreach (Ship ship in Sim.Ships)
			{
				if (ship != selected && IsValidReceiveShip(ship, selected))
				{
					ships.Add(ship);
				}
			}
		}

		/// <summary>
		/// A ship can send when the local player commands its crew, it is in sight, and it has crew
		/// or has capacity for some stackable resource.
		/// </summary>
		private static bool IsValidSendShip(Ship ship)
		{
			if (ship.Commands.CanExecuteCrewCommandsFromLocalPlayer && ship.IsWithinSightOfLocalPlayer)
			{
				if (ship.Crew.Assigned.Count > 0)
				{
					return true;
				}
				foreach (ResourceRules resource in GameApp.Rules.Resources)
				{
					if (resource.IsStackable && ship.Resources.GetCapacityTotal(resource.ID, true, true, true, null, MPValueType.Confirmed) > 0)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// With selected given, the ship must be within LoseHomeShipWarningDistance of it. It must
		/// also be commandable by selected's owner, allied with the local player, or junk with no
		/// crew from other players. The same ownership test is then made against the local player,
		/// then sight, then whether it has any crew room or stackable-resource capacity.
		/// </summary>
		private static bool IsValidReceiveShip(Ship ship, Ship selected)
		{
			if (selected != null)
			{
				if (ship.DetWorldBoundingCircle.DistanceTo(selected.DetWorldBoundingCircle) > GameApp.Rules.Crew.LoseHomeShipWarningDistance || (!ship.Commands.IsCommandableBy(selected.Metadata.PlayerIndex) && (!ship.IsJunk || ship.Crew.Assigned.Any((CrewSoul c) => c.PlayerIndex != ship.Game.LocalPlayerIndex)) && !ship.IsAlliesWithLocalPlayer))
				{
					return false;
				}
			}
			if (!ship.Commands.CanExecuteCrewCommandsFromLocalPlayer && (!ship.IsJunk || ship.Crew.Assigned.Any((CrewSoul c) => c.PlayerIndex != ship.Game.LocalPlayerIndex)) && !ship.IsAlliesWithLocalPlayer)
			{
				return false;
			}
			if (!ship.IsWithinSightOfLocalPlayer)
			{
				return false;
			}
			if (GetCrewCapacityWithCrewLimitWhenReceivingFrom(ship, selected) > 0)
			{
				return true;
			}
			foreach (ResourceRules resource in GameApp.Rules.Resources)
			{
				if (resource.IsStackable && ship.Resources.GetCapacityTotal(resource.ID, true, true, true, null, MPValueType.Confirmed) > 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// While parented, the window is kept within its parent's rect.
		/// </summary>
		private void OnParented(object sender, ParentEventArgs e)
		{
			base.BoundsProvider = e.Parent.RectProvider;
		}

		/// <summary>
		/// Clearing the table entry here lets OpenWindow build a fresh window next time.
		/// </summary>
		private void OnUnparenting(object sender, ParentEventArgs e)
		{
			base.BoundsProvider = null;
			s_openWindows.Remove(Game);
		}

		/// <summary>
		/// Crew moves first, then resources. The two results pick the sound and which failure text
		/// is shown. Edits are reset afterwards in every case, so each row falls back to its
		/// in-progress amount.
		/// </summary>
		private void OnDoTransferClicked(object sender, EventArgs e)
		{
			if (_ship1.SelectedShip != null && _ship2.SelectedShip != null)
			{
				bool crewFailed;
				if (_crewTransfer.Delta > 0)
				{
					// Delta is positive for left to right, so a negative Delta moves its magnitude
					// from the right ship instead.
					crewFailed = !DoCrewTransfer(_ship1.SelectedShip, _ship2.SelectedShip, _crewTransfer.Delta);
				}
				else if (_crewTransfer.Delta < 0)
				{
					int delta = _crewTransfer.Delta;
					crewFailed = !DoCrewTransfer(_ship2.SelectedShip, _ship1.SelectedShip, -delta);
				}
				else
				{
					crewFailed = false;
				}
				bool resourcesFailed = !DoMultiResourceTransfer(Game, _ship1.SelectedShip, _ship2.SelectedShip, _transferWidgets);
				if (!crewFailed && !resourcesFailed)
				{
					App.Audio.Play(Game.Rules.GameGui.Resources.PutDownResourcesSound, AudioGroups.Interface);
				}
				else
				{
					App.Audio.Play(GameApp.Rules.Game.GameGui.ErrorSound, AudioGroups.Interface);
					if (crewFailed && resourcesFailed)
					{
						OneButtonDialog.Show(Strings.GetText("CrewAndResourceTransfer/CrewFailure") + "\n\n" + Strings.GetText("CrewAndResourceTransfer/ResourceFailure"));
					}
					else if (crewFailed)
					{
						OneButtonDialog.Show(Strings.GetText("CrewAndResourceTransfer/CrewFailure"));
					}
					else
					{
						OneButtonDialog.Show(Strings.GetText("CrewAndResourceTransfer/ResourceFailure"));
					}
				}
				OnResetClicked(null, null);
			}
		}

		/// <summary>
		/// Cancels in-flight jobs for every resource row in both directions; the crew row is not
		/// affected.
		/// </summary>
		private void OnCancelTransferClicked(object sender, EventArgs e)
		{
			if (_ship1.SelectedShip != null && _ship2.SelectedShip != null)
			{
				CancelMultiResourceTransfer(_ship1.SelectedShip, _ship2.SelectedShip, _transferWidgets);
			}
		}

		/// <summary>
		/// Schedules up to amount units of one resource from fromShip to toShip and returns how
		/// many were scheduled. Sources go lowest SortPriority first, then by their float key.
		/// Sinks go highest priority first, then by their float key. Each source is drained into
		/// successive sinks, one MPMoveResourcesInput per step.
		/// </summary>
		private static int DoTransfer(GameRoot game, Ship fromShip, Ship toShip, ID<ResourceRules> resourceType, int amount, HashSet<IResourceSink> usedSinks, TradeType tradeType, Ship perspectiveShip)
		{
			int originalAmount = amount;
			using (TempList<(IResourceSource, int, float)> sources = TempList<(IResourceSource, int, float)>.Alloc())
			{
				fromShip.Resources.SearchAllAvailableResourceSources(toShip, resourceType, MPValueType.Displayed, sources, perspectiveShip);
				sources.Sort((s1, s2) =>
				{
					int comparison = s1.Item1.SortPriority.CompareTo(s2.Item1.SortPriority);
					return (comparison != 0) ? comparison : s1.Item3.CompareTo(s2.Item3);
				});
				TempList<(IResourceSink, int, float)> sinks = TempList<(IResourceSink, int, float)>.Alloc();
				try
				{
					toShip.Resources.SearchAllAvailableResourceSinks(fromShip, resourceType, MPValueType.Displayed, sinks, perspectiveShip);
					sinks.Sort((s1, s2) =>
					{
						int priority1 = s1.Item1.GetSortPriority(false, MPValueType.Displayed);
						int priority2 = s2.Item1.GetSortPriority(false, MPValueType.Displayed);
						int comparison = priority2.CompareTo(priority1);
						return (comparison != 0) ? comparison : s1.Item3.CompareTo(s2.Item3);
					});
					using TempDictionary<IResourceSink, int> scheduled = TempDictionary<IResourceSink, int>.Alloc();
					// Example: amount 10, sources A holding 6 and B holding 8, sinks X with room 5
					// and Y with room 20. A sends 5 to X, then 1 to Y. B then sees Y with 19 left
					// and sends 4, and 10 is returned.
					for (int i = 0; i < sources.Count && amount > 0; i++)
					{
						var (resourceSource, sourceAmount, _) = sources[i];
						while (sourceAmount > 0 && amount > 0)
						{
							var (resourceSink, sinkAmount) = GetNextReceiver(resourceSource, sinks, usedSinks, scheduled);
							if (resourceSink == null)
							{
								break;
							}
							int cost;
							switch (tradeType)
							{
							case TradeType.Buy:
								// Buy cost uses the source ship's owner and sell refund uses the
								// sink ship's owner; a null ship passes a null index.
								cost = game.Sim.Mode.GetResourceBuyCost(resourceType, resourceSource.Ship?.Metadata.PlayerIndex);
								break;
							case TradeType.Sell:
								cost = game.Sim.Mode.GetResourceSellRefund(resourceType, resourceSink.Ship?.Metadata.PlayerIndex);
								break;
							default:
								cost = 0;
								break;
							}
							int moveAmount = Mathx.Min(amount, Mathx.Min(sourceAmount, sinkAmount));
							// The job ID is allocated from the job owner that MPMoveResourcesInput
							// picks for this pair and the local player.
							CommandID jobID = MPMoveResourcesInput.GetJobOwner(resourceSource, resourceSink, game.LocalPlayerIndex).Jobs.AllocLocalJobID();
							game.NetManager.EnqueueInput(new MPMoveResourcesInput(resourceSource, resourceSink, moveAmount, jobID, false, tradeType, cost));
							amount -= moveAmount;
							sourceAmount -= moveAmount;
							// Per-sink total scheduled in this call, which GetNextReceiver
							// subtracts from that sink's room.
							scheduled.TryGetValue(resourceSink, out var scheduledAmount);
							scheduled[resourceSink] = scheduledAmount + moveAmount;
						}
					}
					// Sinks are marked used only after this resource finishes. They can take
					// several sources of this resource but are skipped for later resource types in
					// the same batch.
					foreach (IResourceSink scheduledSink in scheduled.Keys)
					{
						usedSinks.Add(scheduledSink);
					}
					return originalAmount - amount;
				}
				finally
				{
					((IDisposable)sinks).Dispose();
				}
			}
		}

		/// <summary>
		/// Returns the first sink in sorted order that meets three conditions: it is unused by an
		/// earlier resource, it still has room after this call's scheduled amounts, and it is
		/// reachable from source. Returns (null, 0) when none qualifies, which ends the current
		/// source.
		/// </summary>
		private static (IResourceSink Sink, int Amount) GetNextReceiver(IResourceSource source, List<(IResourceSink, int, float)> sinks, HashSet<IResourceSink> usedSinks, Dictionary<IResourceSink, int> scheduled)
		{
			for (int i = 0; i < sinks.Count; i++)
			{
				var (sink, sinkAmount, _) = sinks[i];
				if (usedSinks.Contains(sink))
				{
					continue;
				}
				scheduled.TryGetValue(sink, out int alreadyScheduled);
				sinkAmount -= alreadyScheduled;
				if (sinkAmount > 0 && source.IsSinkReachable(sink, true, true))
				{
					return (sink, sinkAmount);
				}
			}
			return (null, 0);
		}

		/// <summary>
		/// Gathers up to amount crew from fromShip and queues one MPSetCrewHomeShipInput moving
		/// them to toShip. Returns true only when the full amount was found.
		/// </summary>
		private bool DoCrewTransfer(Ship fromShip, Ship toShip, int amount)
		{
			// Orders by role AssignmentPriority, then by job priority, both ascending. A missing
			// role or job counts as int.MinValue and sorts first.
			int _CompareCrew(CrewSoul c1, CrewSoul c2)
			{
				int priority1 = c1.Role?.AssignmentPriority ?? int.MinValue;
				int priority2 = c2.Role?.AssignmentPriority ?? int.MinValue;
				int result = priority1.CompareTo(priority2);
				if (result != 0)
				{
					return result;
				}
				int jobPriority1 = c1.Job?.GetPriority(c1, false) ?? int.MinValue;
				int jobPriority2 = c2.Job?.GetPriority(c2, false) ?? int.MinValue;
				return jobPriority1.CompareTo(jobPriority2);
			}
			// Crew not in ShipCrew form always pass; ship crew must stand in a part and cell
			// contiguous with an airlock.
			static bool ContiguousWithAirlock(CrewSoul c)
			{
				ShipCrew shipCrew = c.Form as ShipCrew;
				return shipCrew == null || Airlock.HasContiguousWith(shipCrew.CurrentPart, shipCrew.CurrentCell);
			}
			// Both ships need an airlock, otherwise nothing is queued and the crew transfer fails.
			if (!Airlock.HasOnShip(fromShip) || !Airlock.HasOnShip(toShip))
			{
				return false;
			}
			// Unselected crew are drawn on only when amount exceeds the selection size. Example:
			// amount 2 with 2 selected, one of them away from any airlock, takes only 1 crew, adds
			// no others and returns false.
			bool includeUnselected = amount > (_selectCrewState?.SelectedCrew.Count ?? 0);
			List<CrewSoul> toTransfer = new List<CrewSoul>();
			if (_selectCrewState != null)
			{
				List<CrewSoul> selectedCrew = new List<CrewSoul>(from c in _selectCrewState.SelectedCrew
					where ContiguousWithAirlock(c)
					select c);
				selectedCrew.Sort(_CompareCrew);
				for (; amount > 0 && selectedCrew.Count > 0; amount--)
				{
					CrewSoul crew = selectedCrew[0];
					selectedCrew.RemoveAt(0);
					toTransfer.Add(crew);
				}
			}
			if (amount > 0 && includeUnselected)
			{
				// The rest come from fromShip's assigned crew, excluding anyone in the selection.
				List<CrewSoul> otherCrew = new List<CrewSoul>(from c in fromShip.Crew.Assigned
					where (_selectCrewState == null || !_selectCrewState.SelectedCrew.Contains(c)) && ContiguousWithAirlock(c)
					select c);
				otherCrew.Sort(_CompareCrew);
				for (; amount > 0 && otherCrew.Count > 0; amount--)
				{
					CrewSoul crew = otherCrew[0];
					otherCrew.RemoveAt(0);
					toTransfer.Add(crew);
				}
			}
			if (toTransfer.Count > 0)
			{
				Game.NetManager.EnqueueInput(new MPSetCrewHomeShipInput(toTransfer, toShip));
			}
			return amount == 0;
		}

		/// <summary>
		/// Cancels up to amount units of fromShip-to-toShip jobs for one resource and returns the
		/// amount cancelled. Jobs are read from whichever of the two ships the local player
		/// commands and sorted by resources in hand, ascending. The first pass cancels only the
		/// portion not yet picked up; the second then cancels carried units.
		/// </summary>
		private static int CancelTransfers(Ship fromShip, Ship toShip, ID<ResourceRules> resourceType, int amount)
		{
			int originalAmount = amount;
			using TempList<ResourceTransferJob> jobs = TempList<ResourceTransferJob>.Alloc();
			if (fromShip.Commands.CanExecuteCrewCommandsFromLocalPlayer)
			{
				jobs.AddRange(from job in fromShip.Resources.GetTransferJobs()
					where job.ResourceType == resourceType && job.Source?.Ship == fromShip && job.Sink.Ship == toShip
					select job);
			}
			if (toShip.Commands.CanExecuteCrewCommandsFromLocalPlayer)
			{
				jobs.AddRange(from job in toShip.Resources.GetTransferJobs()
					where job.ResourceType == resourceType && job.Source?.Ship == fromShip && job.Sink.Ship == toShip
					select job);
			}
			jobs.Sort((ResourceTransferJob j1, ResourceTransferJob j2) => j1.ResourcesInHand.CompareTo(j2.ResourcesInHand));
			using TempDictionary<ResourceTransferJob, int> cancelAmounts = TempDictionary<ResourceTransferJob, int>.Alloc();
			// Example: amount 5, job A requested 3 with 0 in hand, and job B requested 4 with 2 in
			// hand. A loses 3 and B loses 2 from their unpicked parts, the second pass does
			// nothing, and 5 is returned.
			for (int i = 0; amount > 0 && i < jobs.Count; i++)
			{
				ResourceTransferJob job = jobs[i];
				int notInHand = Mathx.Max(job.ResourcesRequested.Displayed - job.ResourcesInHand, 0);
				int cancelAmount = Mathx.Min(amount, notInHand);
				// Counts accumulate per job, so a job touched in both passes gets one input
				// carrying the sum.
				cancelAmounts.AddCount(job, cancelAmount);
				amount -= cancelAmount;
			}
			for (int j = 0; amount > 0 && j < jobs.Count; j++)
			{
				ResourceTransferJob job = jobs[j];
				int cancelAmount = Mathx.Min(amount, job.ResourcesInHand);
				cancelAmounts.AddCount(job, cancelAmount);
				amount -= cancelAmount;
			}
			foreach (var (jobToCancel, count) in cancelAmounts)
			{
				fromShip.Game.NetManager.EnqueueInput(new MPCancelMoveResourcesInput(jobToCancel, count));
			}
			return originalAmount - amount;
		}

		/// <summary>
		/// Resource rows fall back to their in-progress amounts, so edits vanish while in-flight
		/// jobs stay shown; the crew row is zeroed.
		/// </summary>
		private void OnResetClicked(object sender, EventArgs e)
		{
			foreach (TransferWidget<ID<ResourceRules>> transferWidget in _transferWidgets)
			{
				transferWidget.Delta = transferWidget.InProgress;
			}
			_crewTransfer.Delta = 0;
		}

		/// <summary>
		/// Returns the crew count the ship can hold when receiving from fromShip's owner. For the
		/// same owner, or with no fromShip, it is the assigned count plus all remaining capacity.
		/// For another owner, the remaining part is capped by the mode's extra-crew limit: 4
		/// assigned, 6 free and a limit of 2 gives 6.
		/// </summary>
		private static int GetCrewCapacityWithCrewLimitWhenReceivingFrom(Ship ship, Ship fromShip)
		{
			int remaining = ship.Crew.RemainingCrewCapacity;
			int playerIndex = fromShip?.Metadata.PlayerIndex ?? ship.Metadata.PlayerIndex;
			if (playerIndex == ship.Metadata.PlayerIndex)
			{
				return ship.Crew.Assigned.Count + remaining;
			}
			int maxAdditionalPlayerCrew = ship.Sim.Mode.GetMaxAdditionalPlayerCrew(ship.Metadata.PlayerIndex);
			return ship.Crew.Assigned.Count + Mathx.Min(remaining, maxAdditionalPlayerCrew);
		}

		/// <summary>
		/// Sets the crew row to the whole selection size. The sign is positive when the picked
		/// crew's home ship is on the left and negative when it is on the right; crew from other
		/// ships change nothing.
		/// </summary>
		private void OnCrewSelected(object sender, CrewSoul c)
		{
			if (_ship1.SelectedShip == c.HomeShip)
			{
				_crewTransfer.Delta = _selectCrewState.SelectedCrew.Count;
			}
			else if (_ship2.SelectedShip == c.HomeShip)
			{
				_crewTransfer.Delta = -_selectCrewState.SelectedCrew.Count;
			}
		}

		/// <summary>
		/// Sets the row's Delta to move enough toward ship to reach its desired amount, capped by
		/// the row's maximum for that side. Example: desired 50, total 30 and MaxTransferLeft 12 on
		/// the left ship give Delta -12, a right-to-left move. Nothing changes when the ship is
		/// already at or above its desired amount.
		/// </summary>
		private static void RestockResourceToCapacityOf(Ship ship, TransferWidget<ID<ResourceRules>> tw, bool isLeftShip)
		{
			int resourceTotal = ship.Resources.GetResourceTotal(tw.ResourceType, true, true, false, false, false, MPValueType.Confirmed);
			int desired = ship.Resources.GetDesired(tw.ResourceType, MPValueType.Confirmed);
			int amount = Mathx.Min(desired - resourceTotal, isLeftShip ? tw.MaxTransferLeft : tw.MaxTransferRight);
			if (amount > 0)
			{
				tw.Delta = (isLeftShip ? (-amount) : amount);
			}
		}

		/// <summary>
		/// Adds per-row items to the row's context menu. Restocking either side applies at once,
		/// unlike the header items. A cancel item covering this row's in-flight jobs is added when
		/// it has any.
		/// </summary>
		private void OnTransferWidgetContextMenu(object sender, ContextMenu menu)
		{
			TransferWidget<ID<ResourceRules>> tw = (TransferWidget<ID<ResourceRules>>)sender;
			MenuItem restockShipLeft = menu.AddItem(Strings.KeyString("CrewAndResourceTransfer/RestockResourcesLeft"));
			restockShipLeft.ToolTips.TextProvider = Strings.KeyString("CrewAndResourceTransfer/RestockResourcesTip");
			restockShipLeft.ToolTips.InputDisabledTextProvider = Strings.KeyString("CrewAndResourceTransfer/RestockResourcesDisabledTip");
			restockShipLeft.SelfInputActive = false;
			restockShipLeft.Activated += delegate
			{
				restockShipLeft.SelfInputActive = false;
				if (_ship1.SelectedShip != null)
				{
					int resourceTotal = _ship1.SelectedShip.Resources.GetResourceTotal(tw.ResourceType, true, true, false, false, false, MPValueType.Confirmed);
					// Enabled only when the left ship is below its desired amount and the row
					// allows moving some units toward the left.
					restockShipLeft.SelfInputActive = resourceTotal < _ship1.SelectedShip.Resources.GetDesired(tw.ResourceType, MPValueType.Confirmed) && tw.MaxTransferLeft > 0;
				}
			};
			restockShipLeft.Clicked += delegate
			{
				if (_ship1.SelectedShip != null)
				{
					RestockResourceToCapacityOf(_ship1.SelectedShip, tw, isLeftShip: true);
				}
			};
			MenuItem restockShipRight = menu.AddItem(Strings.KeyString("CrewAndResourceTransfer/RestockResourcesRight"));
			restockShipRight.ToolTips.TextProvider = Strings.KeyString("CrewAndResourceTransfer/RestockResourcesTip");
			restockShipRight.ToolTips.InputDisabledTextProvider = Strings.KeyString("CrewAndResourceTransfer/RestockResourcesDisabledTip");
			restockShipRight.SelfInputActive = false;
			restockShipRight.Activated += delegate
			{
				restockShipRight.SelfInputActive = false;
				if (_ship2.SelectedShip != null)
				{
					int resourceTotal = _ship2.SelectedShip.Resources.GetResourceTotal(tw.ResourceType, true, true, false, false, false, MPValueType.Confirmed);
					int desired = _ship2.SelectedShip.Resources.GetDesired(tw.ResourceType, MPValueType.Confirmed);
					restockShipRight.SelfInputActive = resourceTotal < desired && tw.MaxTransferRight > 0;
				}
			};
			restockShipRight.Clicked += delegate
			{
				if (_ship2.SelectedShip != null)
				{
					RestockResourceToCapacityOf(_ship2.SelectedShip, tw, isLeftShip: false);
				}
			};
			// The cancel item appears only if this row had jobs in flight when the menu opened. It
			// cancels through a one-item list so the batch cancel logic is reused.
			if (tw.InProgress != 0)
			{
				MenuItem cancelItem = menu.AddItem(Strings.KeyString("CrewAndResourceTransfer/CancelTransfer"));
				cancelItem.Clicked += delegate
				{
					if (_ship1.SelectedShip != null && _ship2.SelectedShip != null)
					{
						using TempList<TransferWidget<ID<ResourceRules>>> widgets = TempList<TransferWidget<ID<ResourceRules>>>.Alloc();
						widgets.Add(tw);
						CancelMultiResourceTransfer(_ship1.SelectedShip, _ship2.SelectedShip, widgets);
					}
				};
			}
		}
	}
}
