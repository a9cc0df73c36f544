/*
 * Runs a fixed, bottom-left repair window for the player's selected commandable ships. Opening it
 * picks a single selected ship for camera framing, saves the camera rotation target and the
 * direct-control flag, turns on the redprint and dimming overlays, and selects a repair selection
 * state. It also subscribes a per-frame refresh, and closing the window undoes each of these. The
 * refresh totals the damage across all selected ships and prices a repair by building construction
 * info without blocking checks. It then enables or disables the repair button, the crew-hire
 * toggle and the crew scroll bar. Clicking repair rebuilds that info with blocking checks, asks
 * for debt approval, and sends one network input per ship.
 */
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Triggers;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Input;
using System;
using System.Linq;

using Color = Halfling.Graphics.Color;
using HAlignment = Halfling.Graphics.Text.HAlignment;
using VAlignment = Halfling.Graphics.Text.VAlignment;
using Vector2 = Halfling.Geometry.Vector2;

namespace Garvetix.Game.Gui
{
	class RepairToolbox : WindowBox
	{

		//
		//FIELDS
		//

		private readonly ImageButton _repairBtn;

		/// <summary>
		/// Each label shows a total across every selected commandable ship, rewritten on every
		/// refresh.
		/// </summary>
		private readonly Label _partsDestroyedLbl;
		private readonly Label _partsDamagedLbl;
		private readonly Label _crewKilledLbl;

		/// <summary>
		/// The toggle decides whether GetRepairConfiguration adds the HireCrew flag. The scroll bar
		/// caps the number of crew hired only when exactly one ship is selected.
		/// </summary>
		private readonly ToggleButton _hireCrewToggle;
		private readonly ScrollBar _numCrewScrollBar;

		private readonly MenuItem _forgetBtn;

		/// <summary>
		/// Selecting this item in the shared state selection manager activates the RepairPartState
		/// registered for it in the constructor. The refresh closes the window once the item is no
		/// longer selected.
		/// </summary>
		private readonly ListItem _repairStateItem;

		/// <summary>
		/// Captured on activation and put back on deactivation.
		/// </summary>
		private Direction _prevCameraTargetRot;
		private bool _wasInDirectControlMode;

		/// <summary>
		/// Set from GetSingleSelectedShip when the window opens. While it is null, camera framing,
		/// camera restoring and the crew scroll bar are all skipped.
		/// </summary>
		private Ship _ship;


		//
		//PROPERTIES
		//

		public GameRoot Game { get; }

		public SimRoot Sim => Game.Sim;

		public RepairGuiRules Rules => Game.Rules.GameGui.Repairs;


		//
		//CONSTRUCTOR
		//

		public RepairToolbox(GameRoot game, GameGui gameGui)
			: base(WidgetRules.Instance.FixedWindowBox)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));
			if (gameGui == null)
				throw new ArgumentNullException(nameof(gameGui));

			Game = game;

			TitleTextProvider = Strings.KeyString("RepairBox/Title");

			AnchorRect = AnchorPresets.BottomLeft;
			X = 10;
			Height = 175;
			// Y is derived from Height, so Height must be set first. With 175 the result is -129 -
			// 175 = -304.
			Y = -129 - Height;
			Width = 350;

			// The window is fixed in place: no resizing, dragging, scrolling or raising.
			ResizeController.SelfActive = false;
			DragController.SelfActive = false;
			ScrollBarController.ShowVertical = ScrollBarShowMode.Never;
			ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;
			HorizontalScrollBar.SelfActive = false;
			VerticalScrollBar.SelfActive = false;
			RaiseController.SelfActive = false;

			CloseButton.Hotkey = Inputs.Repair.OpenClose;

			// Starts hidden and is opened through SelfActive, for example by the close button's
			// open/close hotkey.
			SelfActive = false;

			// Anchors transforms at (0,1), which is the point the vertical scale tween below
			// collapses toward.
			RenderSettings.TransformAnchor = new Vector2(0, 1);

			// Over 0.1 s the window fades to transparent white and its height scales to zero, each
			// with weight 1 - weightFunc. At full weight both influences are zero, and
			// DontAnimateAtFull applies there.
			Triggers.Add(new WidgetSelfActiveTweenTrigger((w, weightFunc) =>
			{
				w.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite,
					weightFunc: () => 1f - weightFunc.Invoke(),
					true));
				w.Animator.AddActiveInfluencer(new ScaleInfluencer(new Vector2(1, 0),
					weightFunc: () => 1f - weightFunc.Invoke(),
					true));
			})
			{
				InTime = 0.1f,
				OutTime = 0.1f,
				DontAnimateAtFull = true
			});

			// Plays the dialog open and close sounds whenever the window is shown or hidden.
			Triggers.Add(new WidgetActivatedTrigger(w => App.Audio.Play(WidgetRules.Instance.DialogOpenSoundEffect, AudioGroups.Interface, false)));
			Triggers.Add(new WidgetDeactivatedTrigger(w => App.Audio.Play(WidgetRules.Instance.DialogCloseSoundEffect, AudioGroups.Interface, false)));

			LayoutBox scrollView = new LayoutBox()
			{
				AnchorRect = AnchorPresets.Fill,
				AutoSize = { AutoHeightMode = AutoSizeMode.GrowAndShrink },
				NineSlice = { Flags = NineSliceFlags.None },
				DockedChildren = { BorderPadding = new Borders(10), WidgetPadding = new Vector2(10, 2) }
			};
			AddChild(scrollView);
			// Both tooltip texts start as a single space. OnConstructTooltipsDisplaying replaces
			// them with the bill of sale or a reason just before the tooltip is shown.
			_repairBtn = new ImageButton(Rules.RepairAllIcon)
			{
				Width = 100,
				DockMode = DockMode.Right,
				ToolTipDisplay = gameGui.ToolTipLabelAboveNoWrap,
				ToolTips = { Text = " ", InputDisabledText = " ", },
				Hotkey = Inputs.Repair.RepairAll,

				StateNormalTextRenderer = { FontStyle = FontStyle.Bold, XmlFormatting = true, VAlignment = VAlignment.Bottom, Padding = new Borders(0, 0, 0, 2), },
				StateHighlightedTextRenderer = { FontStyle = FontStyle.Bold, XmlFormatting = true, VAlignment = Halfling.Graphics.Text.VAlignment.Bottom, Padding = new Borders(0, 0, 0, 2), },
				StatePressedTextRenderer = { FontStyle = FontStyle.Bold, XmlFormatting = true, VAlignment = Halfling.Graphics.Text.VAlignment.Bottom, Padding = new Borders(0, 0, 0, 2), },
				StateDisabledTextRenderer = { FontStyle = FontStyle.Bold, XmlFormatting = true, VAlignment = Halfling.Graphics.Text.VAlignment.Bottom, Padding = new Borders(0, 0, 0, 2), },

				ImageRectController = { InnerRectMode = Halfling.Gui.Components.Rects.InnerRectMode.Fixed, InnerRectSize = new Vector2(80, 80) },
				ImageSprite = { ScaleMode = SpriteScaleMode.ShrinkOrCenter, },
			};
			_repairBtn.Clicked += OnRepairClicked;
			// The tooltip path runs the same refresh with a null sender, so that the costly bill
			// of sale is built only when the tooltip is actually needed.
			_repairBtn.ToolTips.AboutToBeDisplayed += OnConstructTooltipsDisplaying;
			scrollView.DockedChildren.Add(_repairBtn);

			_partsDestroyedLbl = new Label()
			{
				AutoSize = { AutoHeightMode = AutoSizeMode.GrowOnly },
				DockMode = DockMode.Top,
				TextRenderer =
				{
					HAlignment = HAlignment.Right,
					FontSize = 14,
					Color = new Color(0.75f, 0.75f, 0.75f),
					XmlFormatting = true
				}
			};
			scrollView.DockedChildren.Add(_partsDestroyedLbl);

			_partsDamagedLbl = new Label()
			{
				AutoSize = { AutoHeightMode = AutoSizeMode.GrowOnly },
				DockMode = DockMode.Top,
				TextRenderer =
				{
					HAlignment = HAlignment.Right,
					FontSize = 14,
					Color = new Color(0.75f, 0.75f, 0.75f),
					XmlFormatting = true
				}
			};
			scrollView.DockedChildren.Add(_partsDamagedLbl);

			_crewKilledLbl = new Label()
			{
				AutoSize = { AutoHeightMode = AutoSizeMode.GrowOnly },
				DockMode = DockMode.Top,
				TextRenderer =
				{
					HAlignment = HAlignment.Right,
					FontSize = 14,
					Color = new Color(0.75f, 0.75f, 0.75f),
					XmlFormatting = true
				}
			};
			scrollView.DockedChildren.Add(_crewKilledLbl);

			// The range starts at 0..0. The refresh sets MaxValue from the single ship's capacity
			// and killed crew.
			_numCrewScrollBar = new ScrollBar
			{
				Height = 24,
				MinValue = 0,
				MaxValue = 0,
				Value = 0,
				Interval = 1,
				DockMode = DockMode.Bottom,
				Paddle = { ShowValueText = true }, ToolTips =
				{
					TextProvider = Strings.KeyString("RepairBox/NumCrewTip")
				},
				NineSlice = { Flags = NineSliceFlags.None },
				DockedChildren = { BorderPadding = new Borders(28, 0, 0, 0) }
			};
			scrollView.DockedChildren.Add(_numCrewScrollBar);

			// Starts selected, so crew hiring is on by default whenever it is allowed.
			_hireCrewToggle = new ToggleButton
			{
				Height = 28,
				DockMode = DockMode.Bottom,

				ToolTips =
				{
					TextProvider = Strings.KeyString("RepairBox/HireCrewTip")
				},

				IsSelected = true,
				StateNormalNineSlice = { Flags = NineSliceFlags.None },
				StateDisabledNineSlice = { Flags = NineSliceFlags.None },
				StateNormalTextRenderer = { HAlignment = HAlignment.Left },
				StateHighlightedTextRenderer = { HAlignment = HAlignment.Left },
				StatePressedTextRenderer = { HAlignment = HAlignment.Left },
				StateDisabledTextRenderer = { HAlignment = HAlignment.Left },
				SelectedDisabledNineSlice = { Flags = NineSliceFlags.None },
				DeselectedDisabledNineSlice = { Flags = NineSliceFlags.None },
			};
			// Copies the current tooltip text so the same hint shows while the toggle is disabled.
			_hireCrewToggle.ToolTips.InputDisabledText = _hireCrewToggle.ToolTips.Text;
			_hireCrewToggle.StateNormalTextRenderer.XmlFormatting = true;
			_hireCrewToggle.StateHighlightedTextRenderer.XmlFormatting = true;
			_hireCrewToggle.StatePressedTextRenderer.XmlFormatting = true;
			_hireCrewToggle.StateDisabledTextRenderer.XmlFormatting = true;
			scrollView.DockedChildren.Add(_hireCrewToggle);

			MenuCategory hamburgerMenu = new MenuCategory(WidgetRules.Instance.HamburgerMenu) { DockMode = DockMode.Right };
			TitleBox.DockedChildren.Add(hamburgerMenu);

			// Lives in a hamburger menu in the title bar. The refresh disables it when no selected
			// ship has destroyed parts or doors, and the disabled tooltip then explains why.
			_forgetBtn = hamburgerMenu.AddItem(Strings.KeyString("RepairBox/ForgetDestroyed"));
			_forgetBtn.ToolTips.TextProvider = Strings.KeyString("RepairBox/ForgetDestroyedTip");
			_forgetBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("RepairBox/NothingToForget");
			_forgetBtn.Clicked += OnForgetClicked;

			_repairStateItem = new ListItem() { SelectionController = { SelectionManager = gameGui.StateSelectionManager } };
			gameGui.SelectionStates[_repairStateItem] = new RepairPartState(Game);


			SelfActivated += OnSelfActivated;
			SelfDeactivated += OnSelfDeactivated;
		}


		//
		//METHODS
		//

		private void OnSelfActivated(object sender, EventArgs e)
		{
			// Only this ship is framed by the camera and drives the crew scroll bar.
			_ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (_ship != null)
			{
				// If the camera already has a frame of rotation, Direction.Zero is stored.
				// Otherwise the current target rotation is stored. It is written back on close
				// only when RepairAutoRotate is on.
				_prevCameraTargetRot = Sim.Camera.ViewController.FrameOfRotation != null
					? Direction.Zero
					: Sim.Camera.ViewController.FRTargetRotation;
				// Camera framing is deferred to a one-time pre-draw callback registered with
				// priority int.MaxValue.
				Root.AddOneTimePreDrawCallback(OnPreDrawFrameShip, int.MaxValue);
			}

			_wasInDirectControlMode = Game.Gui.ShipGui.ShipsCard.DirectControlEnabled;
			// Other selection states are cleared first, so the repair state becomes the selected
			// one when it is set below.
			Game.Gui.StateSelectionManager.ClearSelected();
			Sim.Overlays.ShowRedprints = true;
			Sim.Overlays.DimBackground = true;

			_repairStateItem.IsSelected = true;

			// Paired with the unsubscribe in OnSelfDeactivated, so the refresh runs only while the
			// window is open.
			BeforeFrameInput += OnUpdatingUIState;
		}

		private void OnSelfDeactivated(object sender, EventArgs e)
		{
			if (_ship != null)
			{
				// The ship stays the frame of reference only if the camera is still focused on it.
				// The rotation frame is always dropped.
				Sim.Camera.ViewController.SetFrameOfReference(Sim.Camera.ViewController.IsFocusedOn(_ship, true)
						? _ship : null, true);
				Sim.Camera.ViewController.SetFrameOfRotation(null, true);

				if (Settings.RepairAutoRotate)
				{
					Sim.Camera.ViewController.FRTargetRotation = _prevCameraTargetRot;
				}
			}

			Game.Gui.ShipGui.ShipsCard.DirectControlEnabled = _wasInDirectControlMode;
			Sim.Overlays.ShowRedprints = false;
			Sim.Overlays.DimBackground = false;

			_repairStateItem.IsSelected = false;

			BeforeFrameInput -= OnUpdatingUIState;
		}

		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			// The box closes itself once no selected ship needs repairs or the repair selection
			// state has been replaced by another tool. While construction is illegal it stays
			// open with the repair button disabled.
			if (!Sim.PlayerInput.SelectedCommandableShips.Any(s => s.NeedsRepairs)
			    || !_repairStateItem.IsSelected)
			{
				SelfActive = false;
				return;
			}

			// A null sender means the call came from the tooltip path. Only then is a bill of sale
			// built and the tooltip text rewritten.
			bool isTooltipsDisplaying = sender == null;

			int totalPartsDestroyed = Sim.PlayerInput.SelectedCommandableShips.Sum(s => s.DestroyedParts.Count);
			// A damaged part that lies at the rect of a destroyed part is left out, so it is not
			// counted twice alongside the destroyed total.
			int totalPartsDamaged = Sim.PlayerInput.SelectedCommandableShips.Sum(s
				=> s.Parts.DamagedParts.Count(p => !s.DestroyedParts.HasPartAt(p.Rect, PartRectType.Normal)));
			int totalCrewKilled = Sim.PlayerInput.SelectedCommandableShips.Sum(s => s.Crew.KilledCrew);
			// Zero shows as a plain "0". A nonzero count is bold and coloured by the rules.
			_partsDestroyedLbl.Text = Strings.FormatText("RepairBox/PartsDestroyedFmt", totalPartsDestroyed > 0 ? "<b>" + Rules.PartsDestroyedTextColor.FormatWithXml(totalPartsDestroyed.ToString()) + "</b>" : "0");
			_partsDamagedLbl.Text = Strings.FormatText("RepairBox/PartsDamagedFmt", totalPartsDamaged > 0 ? "<b>" + Rules.PartsDamagedTextColor.FormatWithXml(totalPartsDamaged.ToString()) + "</b>" : "0");
			_crewKilledLbl.Text = Strings.FormatText("RepairBox/CrewKilledFmt", totalCrewKilled > 0 ? "<b>" + Rules.CrewKilledTextColor.FormatWithXml(totalCrewKilled.ToString()) + "</b>" : "0");

			// Construction must be legal on every selected ship, not just one.
			bool isLegalConstruction = Sim.PlayerInput.SelectedCommandableShips.All(s => s.IsConstructionLegal);

			_forgetBtn.SelfInputActive = Sim.PlayerInput.SelectedCommandableShips.Any(s => s.DestroyedParts.Count > 0 || s.DestroyedDoors.Count > 0);

			int physicalCost;
			bool hasModification;
			int maxMoney;
			int totalCrewToHire;
			int totalHireCost;
			BillOfSale bos = null;

			// The info object is pooled through Alloc and given back by the using block. The bill
			// of sale is released at the end of the method.
			using (MultiShipUpdateInfo msui = MultiShipUpdateInfo.Alloc())
			{
				// checkBlocked is false here, so the price preview ignores blocking.
				// OnRepairClicked repeats the call with blocking checks.
				TryGetMultiShipUpdateInfo(msui, false);

				hasModification = msui.HasPhysicalModifications || msui.HasCrewModifications;
				physicalCost = msui.GetTotalPhysicalCost();
				totalCrewToHire = msui.Sum(sui => sui.CrewToHireOrFire);
				// Hire cost is crew count times the per-crewman cost. For example, 3 crew at 50
				// each costs 150.
				totalHireCost = msui.Sum(sui => sui.CrewToHireOrFire * GameApp.Rules.Crew.CostPerCrewman);

				if (isTooltipsDisplaying)
				{
					bos = BillOfSale.Alloc();
					bos.AddPhysicalShipUpdateInfo(msui);
				}
			}

			{
				// When the mode allows repair debt, maxMoney is int.MaxValue, so no cost can
				// exceed it. Otherwise it is the local player's spendable money.
				maxMoney = Sim.Mode.AllowRepairDebt(Game.LocalPlayerIndex, out ITextProvider debtText) ? int.MaxValue : Game.LocalPlayerSpendableMoney;

				if (hasModification)
				{
					_repairBtn.Text = "<s12>" + Strings.GetText("RepairBox/RepairAll") + "\n</s12>" + physicalCost.ToXmlCostString(maxMoney);

					if (isTooltipsDisplaying)
					{
						_repairBtn.ToolTips.Text = bos.ToString();
						_repairBtn.ToolTips.InputDisabledText = _repairBtn.ToolTips.Text;
					}
				}
				else
				{
					_repairBtn.Text = Strings.GetText("RepairBox/NoRepairsNeeded");
					if (isTooltipsDisplaying)
					{
						_repairBtn.ToolTips.Text = " ";
						_repairBtn.ToolTips.InputDisabledText = "";
					}
				}
				// The button needs pending changes, legal construction on all ships, and either an
				// affordable cost or a non-null debt text.
				_repairBtn.SelfInputActive = hasModification && isLegalConstruction && (physicalCost <= maxMoney || debtText != null);
				_repairBtn.ImageSprite.Shader = _repairBtn.SelfInputActive
					? WidgetRules.Instance.PulsingIconShader
					: WidgetRules.Instance.DisabledIconShader;

				// The disabled reason prefers "no repairs needed" over the construction-illegal
				// text. When neither applies, the bill of sale text set above stays.
				if (isTooltipsDisplaying)
				{
					if (!hasModification)
					{
						_repairBtn.ToolTips.InputDisabledText = Strings.GetText("RepairBox/NoRepairsNeededTip");
					}
					else if (!isLegalConstruction)
					{
						_repairBtn.ToolTips.InputDisabledText = Strings.GetText("RepairBox/CantRepairInCombatTip");
					}
				}


				// Enabled if any selected ship has killed crew and positive crew capacity, where
				// the capacity counts destroyed parts that would be rebuilt.
				_hireCrewToggle.SelfInputActive = Sim.PlayerInput.SelectedCommandableShips.Any(ship
					=> ship.Crew.KilledCrew > 0 && (ship.Crew.RemainingCrewCapacity
					                                	+ ship.DestroyedParts.TotalCrewCapacity) > 0);

				_hireCrewToggle.Text = Strings.FormatText("RepairBox/HireCrewFmt", totalCrewToHire, totalHireCost.ToXmlCostString());

				if (_ship != null && _hireCrewToggle.SelfInputActive && _hireCrewToggle.IsSelected)
				{
					// Example: remaining capacity 2, destroyed-part capacity 4 and 5 killed give
					// min(max(6, 0), 5) = 5. Remaining -3 with destroyed 1 gives 0, which disables
					// the bar.
					int maxValue = Mathx.Max(_ship.Crew.RemainingCrewCapacity + _ship.DestroyedParts.TotalCrewCapacity, 0);
					maxValue = Mathx.Min(maxValue, _ship.Crew.KilledCrew);
					_numCrewScrollBar.SelfInputActive = maxValue > 0;
					// A value sitting at the old maximum follows the new maximum, so the default
					// of hiring everyone it can survives changes in capacity.
					if (_numCrewScrollBar.Value.Equals(_numCrewScrollBar.MaxValue))
					{
						_numCrewScrollBar.Value = maxValue;
					}
					_numCrewScrollBar.MaxValue = maxValue;
					// Setting the value again pulls it into the new range.
					_numCrewScrollBar.Value = _numCrewScrollBar.Value;
					_numCrewScrollBar.RenderSettings.ColorScale = Color.White;
				}
				else
				{
					_numCrewScrollBar.SelfInputActive = false;
					_numCrewScrollBar.RenderSettings.ColorScale = Color.TransparentWhite;
				}

				bos?.Release();
			}
		}

		private void OnConstructTooltipsDisplaying(object sender, EventArgs e)
		{
			OnUpdatingUIState(null, null);
		}

		private async void OnRepairClicked(object sender, EventArgs e)
		{
			// Proceeds only if every selected ship either needs no repairs or allows construction.
			// Otherwise the click does nothing.
			if (Sim.PlayerInput.SelectedCommandableShips.All(ship => !ship.NeedsRepairs || ship.IsConstructionLegal))
			{
				using (MultiShipUpdateInfo msui = MultiShipUpdateInfo.Alloc())
				{
					// Blocking is checked here. A blocked ship aborts the repair with a dialog
					// before any cost or debt check.
					if (!TryGetMultiShipUpdateInfo(msui, true))
					{
						OneButtonDialog.Show(Strings.GetText("BuildBox/ConstructionBlocked"));
						return;
					}

					int physicalCost = msui.GetTotalPhysicalCost();
					// The player may decline going into debt, in which case nothing is sent and
					// the window stays open.
					bool continueToRepair = await Game.Gui.ValidateRepairDebt(physicalCost);
					if (continueToRepair)
					{
						foreach (ShipUpdateInfo sui in msui)
						{
							// Each ship gets its own input carrying the Repair and DestroyBlocking
							// flags, queued through the network manager.
							Game.NetManager.EnqueueInput(
								new MPUpdateShipInput(sui, UpdateShipFlags.Repair | UpdateShipFlags.DestroyBlocking));
						}

						App.Audio.Play(Rules.RepairAllSound, AudioGroups.Effects, false);
						SelfActive = false;
					}
				}
			}
		}

		private async void OnForgetClicked(object sender, EventArgs e)
		{
			// Only the second button confirms. Any other response leaves the destroyed records
			// intact.
			var response = await TwoButtonDialog.Show(Strings.GetText("RepairBox/ConfirmForgetDestroyed"));
			if (response == TwoButtonDialog.DialogResponse.SecondButton)
			{
				Game.NetManager.EnqueueInput(new MPClearDestroyedInput(Sim.PlayerInput.SelectedCommandableShips));
			}
		}

		/// <summary>
		/// Fills in one entry per selected ship and returns false at the first ship whose
		/// construction fails. Ships after it are not processed.
		/// </summary>
		private bool TryGetMultiShipUpdateInfo(MultiShipUpdateInfo msui, bool checkBlocked)
		{
			foreach (Ship ship in Sim.PlayerInput.SelectedCommandableShips)
			{
				GetRepairConfiguration(ship, out ConstructionFlags flags, out int maxCrewToHire);
				if (!msui.GetShipUpdateInfo(ship).TryConstruct(flags, maxCrewToHire, checkBlocked))
				{
					return false; // ConstructionBlocked
				}
			}

			return true; // ok
		}

		private void GetRepairConfiguration(Ship ship, out ConstructionFlags flags, out int maxCrewToHire)
		{
			// Existing parts are always repaired and destroyed parts always rebuilt. Crew hiring
			// is added only when the toggle is both selected and enabled.
			flags = ConstructionFlags.RepairExisting | ConstructionFlags.RebuildDestroyed;
			if (_hireCrewToggle.IsSelected && _hireCrewToggle.SelfInputActive)
			{
				flags |= ConstructionFlags.HireCrew;
			}

			// With exactly one ship selected, the scroll bar value caps hiring. Otherwise each
			// ship may hire back all of its killed crew.
			maxCrewToHire = Sim.PlayerInput.SelectedCommandableShips.Count() == 1
				? (int)_numCrewScrollBar.Value
				: ship.Crew.KilledCrew;
		}

		private void OnPreDrawFrameShip(IGuiRoot root)
		{
			// The callback can run after the ship has left the sim, so this check skips framing in
			// that case.
			if (_ship != null && _ship.ExistsInSim(Sim))
			{
				float bcDia;
				if(_ship.DestroyedParts.Count > 0)
				{
					// With destroyed parts, the circle bounds both existing and destroyed parts so
					// that the rebuilt area also fits. Adding 2 to the diameter leaves a margin,
					// for example radius 10 gives 22.
					Circle bc = Circle.BoundCircles(_ship.Parts.BoundingCircle.Value, _ship.DestroyedParts.BoundingCircle.Value);
					bcDia = bc.Radius * 2 + 2;
				}
				else
				{
					bcDia = _ship.Parts.BoundingRadius * 2 + 2;
				}
				
				bool zoomedByParts = Sim.Camera.ViewController.ZoomInToFit(new Vector2(bcDia, bcDia), false);
				// The camera focuses on the ship only if zooming made no change and the camera
				// lies outside the ship's world bounding circle.
				if (!zoomedByParts && !_ship.WorldBoundingCircle.Contains(Sim.Camera.WorldLocation))
				{
					Sim.Camera.ViewController.FocusOn(_ship);
				}
				
				// Locks the camera to the ship. The rotation frame is locked too only when
				// RepairAutoRotate is on.
				Sim.Camera.ViewController.SetFrameOfReference(new UnbreakableFrameOfReference(_ship), true);
				Sim.Camera.ViewController.SetFrameOfRotation(Settings.RepairAutoRotate ? new UnbreakableFrameOfRotation(_ship) : null,
					true, Settings.RepairAutoRotate);

				if (Settings.RepairAutoRotate)
				{
					// With auto-rotate on, the view turns to the ship's flight direction plus
					// ninety degrees.
					Sim.Camera.ViewController.FRTargetRotation = _ship.FlightDirection + Angle.Ninety;
				}
			}
		}
	}
}
