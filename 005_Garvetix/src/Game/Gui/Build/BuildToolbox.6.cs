/*
 * Handles the build toolbox's button, drag and lifecycle events for one selected ship, held in
 * _ship. Most ship changes are assembled into a pooled ShipUpdateInfo, checked for legality and
 * affordability, and often registered in the ship's build history. They are then sent as
 * multiplayer inputs through Game.NetManager rather than applied directly. Activation captures the
 * ship and saves camera, interior-view and direct-control state, which deactivation restores
 * before clearing _ship. Async handlers recheck that _ship still belongs to Sim after each await,
 * because the toolbox may have closed or switched ships in the meantime.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Graphics;
using Garvetix.Ships.Resources;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Layout;
using Halfling.Gui.Menus;
using Halfling.Logging;
using Halfling.Pooling;
using Halfling.Windows;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Steamworks;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using DialogResult = System.Windows.Forms.DialogResult;

namespace Garvetix.Game.Gui.Build
{
	internal partial class BuildToolbox : LayoutBox, IBuildModeProvider, IShipToolbox
	{
		/// <summary>
		/// Exposes the toolbox's RenderSettings explicitly, so it is reachable only through the
		/// IShipToolbox interface.
		/// </summary>
		Widget.WidgetRenderSettings IShipToolbox.RenderSettings => RenderSettings;

		private void OnConstructClicked(object sender, EventArgs e)
		{
			// Ignored silently unless there is a ship in the current sim whose construction is
			// legal.
			if (_ship == null || _ship.Sim != Sim || !_ship.IsConstructionLegal)
			{
				return;
			}

			GetConstructionConfiguration(out var flags, out var maxCrewToHire);
			using var sui = ShipUpdateInfo.Alloc(_ship);
			// If no construction update can be produced, the player sees the blocked dialog and
			// nothing is sent.
			if (!sui.TryConstruct(flags, maxCrewToHire, true))
			{
				OneButtonDialog.Show(Strings.GetText("BuildBox/ConstructionBlocked"));
				return;
			}

			// Partial construction needs both the confirm-partial-build input held and a mode that
			// permits insufficient resources. In that case cost stays null and the affordability
			// check is skipped.
			bool allowPartialConstruction =
				Inputs.Design.ConfirmPartialBuild &&
				_ship.Sim.Mode.AllowInsufficientResources(_ship);
			using var cost = allowPartialConstruction ? null : sui.GetTotalPhysicalCost(includeTaxes: true);
			// An unaffordable construction returns here without any message.
			if (cost != null && !cost.CanLocalPlayerAfford(_ship))
			{
				return;
			}

			// A ship needing a rebuild gets a separate rebuild-only update, which is subtracted
			// from a clone of the full update. History then records only the construction part,
			// while the full sui is still what gets enqueued.
			if (_ship.NeedsRebuild)
			{
				using var needRebuildSui = ShipUpdateInfo.Alloc(_ship);
				// A rebuild that cannot be computed here is treated as an inconsistent state and
				// throws.
				if (!needRebuildSui.TryConstruct(ConstructionFlags.RebuildDestroyed, 0, false))
					throw new Exception("Needed to rebuild before constructing but failed for some reason.");
				using var constructionOnlySui = sui.Clone();
				constructionOnlySui.Exclude(needRebuildSui);
				_ship.BuildHistory.RegisterUpdate(constructionOnlySui);
			}
			else
			{
				_ship.BuildHistory.RegisterUpdate(sui);
			}

			// Construction always carries Build, DestroyBlocking and ClearDestroyed.
			// AllowPartialConstruction is added only in the partial case decided above.
			var updateFlags = UpdateShipFlags.Build | UpdateShipFlags.DestroyBlocking | UpdateShipFlags.ClearDestroyed;
			if (allowPartialConstruction) updateFlags |= UpdateShipFlags.AllowPartialConstruction;
			var input = new MPUpdateShipInput(sui, updateFlags);
			// Runs once the networked update has been applied. It either closes the toolbox or
			// leaves blueprint mode and stores that as the preferred mode.
			input.ShipUpdated += (sender, e) =>
			{
				if (Settings.ConstructExitsBuild)
				{
					SelfActive = false;
				}
				else
				{
					_blueprintsToggle.IsSelected = false;
					Settings.PreferBlueprintMode = false;
				}
			};

			Game.NetManager.EnqueueInput(input);
			_ship.Metadata.HasUnsavedChanges = true;
			// Crew-resources mode plays the blueprint sound in the interface group. Every other
			// mode plays the physical build sound as an effect.
			if (_ship.Sim.Mode.GetConstructionMode(_ship) == ConstructionMode.CrewResources)
			{
				App.Audio.Play(Rules.BlueprintMakeItSoSound, AudioGroups.Interface);
			}
			else
			{
				App.Audio.Play(Rules.MakeItSoSound, AudioGroups.Effects);
			}
		}

		/// <summary>
		/// Always repairs, matches blueprints and fires crew. Hiring is added only when the mode
		/// allows adding crew, ignoring quota, and the hire toggle is both selected and
		/// input-active. The count is the scroll bar value truncated to int, so 3.7 gives 3;
		/// otherwise it is 0.
		/// </summary>
		private void GetConstructionConfiguration(out ConstructionFlags flags, out int maxCrewToHire)
		{
			flags = ConstructionFlags.RepairExisting | ConstructionFlags.MatchBlueprints | ConstructionFlags.FireCrew;
			if (_ship != null && Sim.Mode.AllowAddCrew(_ship, ignoreQuota: true) &&
				_hireCrewToggle.IsSelected && _hireCrewToggle.SelfInputActive)
			{
				flags |= ConstructionFlags.HireCrew;
				maxCrewToHire = (int)_numCrewScrollBar.Value;
			}
			else
			{
				maxCrewToHire = 0;
			}
		}

		private async void OnRepairAllClicked(object sender, EventArgs e)
		{
			// Also requires the ship to actually need repairs, unlike construction.
			if (_ship == null || _ship.Sim != Sim || !_ship.NeedsRepairs || !_ship.IsConstructionLegal)
			{
				return;
			}

			using var sui = ShipUpdateInfo.Alloc(_ship);
			GetRepairConfiguration(out var flags, out var maxCrewToHire);
			if (!sui.TryConstruct(flags, maxCrewToHire, true))
			{
				OneButtonDialog.Show(Strings.GetText("BuildBox/ConstructionBlocked"));
				return;
			}

			// Unlike construction, partial repair depends only on the mode, not on a held input.
			bool allowPartialConstruction = _ship.Sim.Mode.AllowInsufficientResources(_ship);
			using var cost = allowPartialConstruction ? null : sui.GetTotalPhysicalCost(includeTaxes: true);
			if (cost != null)
			{
				// The debt check can wait on the player, so the ship may have changed by the time
				// it returns. The Sim recheck below guards against that.
				if (!await Game.Gui.ValidateRepairDebt(cost, _ship))
				{
					return;
				}
				if (_ship?.Sim != Sim)
				{
					return;
				}
			}

			// Repairs are not registered in build history, and they carry neither Build nor
			// ClearDestroyed.
			var repairFlags = UpdateShipFlags.Repair | UpdateShipFlags.DestroyBlocking;
			if (allowPartialConstruction) repairFlags |= UpdateShipFlags.AllowPartialConstruction;
			Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, repairFlags));
			if (_ship.Sim.Mode.GetConstructionMode(_ship) == ConstructionMode.CrewResources)
			{
				App.Audio.Play(Rules.BlueprintMakeItSoSound, AudioGroups.Interface);
			}
			else
			{
				App.Audio.Play(Rules.RepairAllSound, AudioGroups.Effects);
			}
			// The repair tool is deselected once the repair has been sent.
			_repairToolBtn.IsSelected = false;
		}
		private void GetRepairConfiguration(out ConstructionFlags flags, out int maxCrewToHire)
		{
			// Repair hiring is capped by the number of killed crew. For example, 2 killed with the
			// scroll bar at 5 hires 2.
			flags = ConstructionFlags.RepairExisting | ConstructionFlags.RebuildDestroyed;
			if (Sim.Mode.RepairHiresCrew(_ship) &&
				Sim.Mode.AllowAddCrew(_ship, ignoreQuota: true) &&
				_hireCrewToggle.IsSelected && _hireCrewToggle.SelfInputActive)
			{
				flags |= ConstructionFlags.HireCrew;
				maxCrewToHire = Mathx.Min(_ship.Crew.KilledCrew, (int)_numCrewScrollBar.Value);
			}
			else
			{
				maxCrewToHire = 0;
			}
		}

		private void OnSelfActivated(object sender, EventArgs e)
		{
			// With no single selected ship, the toolbox deactivates itself at once.
			_ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (_ship == null) { SelfActive = false; return; }

			// This subscription is removed in OnSelfDeactivated; the two must stay paired.
			_ship.BlueprintParts.PartsChanged += OnShipDesignChanged;
			_wasInDirectControlMode = Game.Gui.ShipGui.ShipsCard.DirectControlEnabled;
			Game.Gui.StateSelectionManager.ClearSelected();

			// When physical repairs are pending and blueprints aren't forced, the repair tool is
			// shown and selected and the blueprint toggle is cleared. The blueprint overlay is
			// shown only if the ship doesn't require blueprint mode.
			if (_ship.NeedsPhysicalRepairs && !Inputs.Design.ForceBlueprints)
			{
				_blueprintsToggle.IsSelected = false;
				_repairToolBtn.SelfActive = true;
				_repairToolBtn.IsSelected = true;
				Sim.Overlays.ShowBlueprints = !RequiresBlueprintsMode(_ship, false);
			}
			else
			{
				// The repair tool shows only with queued part repairs. A null construction manager
				// makes the lifted comparison false.
				_repairToolBtn.SelfActive = _ship.OptionalConstructionManager?.QueuedPartRepairs.Count > 0;
				_blueprintsToggle.IsSelected = RequiresBlueprintsMode(_ship, true) || Inputs.Design.ForceBlueprints || Settings.PreferBlueprintMode;
				Sim.Overlays.ShowBlueprints = true;
			}

			// Interiors are forced on, and the previous value is kept so deactivation can restore
			// it.
			if (Settings.BuildAutoInteriors)
			{
				_wasShowingInteriors = Settings.ShowInteriors;
				Settings.ShowInteriors = true;
			}

			// Stores Direction.Zero while a frame of rotation is active, otherwise the current
			// target rotation. It is restored only when BuildAutoRotate is set.
			_prevCameraTargetRot = Sim.Camera.ViewController.FrameOfRotation != null
				? Direction.Zero
				: Sim.Camera.ViewController.FRTargetRotation;
			_prevCameraTargetZoom = Sim.Camera.ViewController.FRTargetZoomScale;
			// Pins the target zoom to the current zoom to halt any zoom animation, then defers
			// setting the target to 0.9 until the next draw.
			Sim.Camera.ViewController.FRTargetZoomScale = Sim.Camera.ViewController.FRZoomScale;
			Root.AddOneTimePreDrawCallback(() => Sim.Camera.ViewController.FRTargetZoomScale = 0.9f, int.MaxValue);

			Sim.Overlays.DimBackground = true;
			Sim.Overlays.ShowShipGrid = true;
			Sim.Overlays.DrawingCustomOverlays += OnDrawOverlays;
			PartIndicatorSprites.OnBuildModeToggled(_ship);
			// Makes the next overlay draw recompute the FTL efficiency.
			_needRecalculateFtlEfficiency = true;
		}

		private void OnSelfDeactivated(object sender, EventArgs e)
		{
			// Interiors are restored only if they are still shown. If the player turned them off
			// during build mode, they stay off.
			if (Settings.BuildAutoInteriors && Settings.ShowInteriors)
			{
				Settings.ShowInteriors = _wasShowingInteriors;
			}
			Game.Gui.ShipGui.ShipsCard.DirectControlEnabled = _wasInDirectControlMode;
			// The camera keeps the ship as its frame of reference only if it is focused on it;
			// otherwise the frame is cleared.
			Sim.Camera.ViewController.SetFrameOfReference(
				_ship != null && Sim.Camera.ViewController.IsFocusedOn(_ship) ? _ship : (IFocusTarget)null);
			Sim.Camera.ViewController.SetFrameOfRotation(null, bounce: false);
			if (Settings.BuildAutoRotate)
			{
				Sim.Camera.ViewController.FRTargetRotation = _prevCameraTargetRot;
			}
			if (Settings.RestoreZoomOnToolboxExit)
			{
				Sim.Camera.ViewController.FRTargetZoomScale = _prevCameraTargetZoom;
				// Zoom is restored only when the setting asks for it, with zoom-at-cursor
				// suppressed for that change.
				Sim.Camera.ViewController.TempSuppressZoomAtCursor = true;
			}

			_blueprintsToggle.IsSelected = false;
			_centerlineX.SelfActive = false;
			_centerlineY.SelfActive = false;
			_centerlineNESW.SelfActive = false;
			_centerlineNWSE.SelfActive = false;

			Sim.Overlays.ShowProhibitedZones = false;
			Sim.Overlays.ShowRedprints = false;
			Sim.Overlays.DimBackground = false;
			Sim.Overlays.ShowShipGrid = false;
			Sim.Overlays.ShowBlueprints = false;
			Sim.Overlays.DrawingCustomOverlays -= OnDrawOverlays;
			// The transfer-line overlays are disposed and nulled, so they are rebuilt on the next
			// activation.
			_resourceTransferLineCrewColorOverlays?.Dispose();
			_resourceTransferLineCrewColorOverlays = null;
			_resourceTransferLineSourceColorOverlays?.Dispose();
			_resourceTransferLineSourceColorOverlays = null;
			// The handler is unsubscribed even from a disposed ship, but indicator sprites are
			// updated only for a live one. _ship is cleared last.
			if (_ship != null)
			{
				if (!_ship.IsDisposed)
				{
					PartIndicatorSprites.OnBuildModeToggled(_ship);
				}
				_ship.BlueprintParts.PartsChanged -= OnShipDesignChanged;
				_ship = null;
			}
		}

		private void OnBlueprintEditingActivated(object sender, EventArgs eventArgs)
		{
			// Records the displayed pause state so deactivation can restore it. The pause itself
			// goes out as a network input.
			if (Settings.BlueprintAutoPause && Game.NetManager.AllowAutoPause)
			{
				_wasPaused = Sim.IsPaused.Displayed;
				Game.NetManager.EnqueueInput(new MPSetPausedInput(true));
			}
			Sim.Overlays.BlueprintGraphicsMode = BlueprintGraphicsMode.Full;
			_blueprintUnderlay.SelfActive = true;
			OnBlueprintModeUpdatingUIState(false, out _);
		}

		private void OnBlueprintEditingDeactivated(object sender, EventArgs eventArgs)
		{
			// Restores the saved state only if still paused. The saved state may itself be paused.
			if (Settings.BlueprintAutoPause && Sim.IsPaused.Displayed && Game.NetManager.AllowAutoPause)
			{
				Game.NetManager.EnqueueInput(new MPSetPausedInput(_wasPaused));
			}

			// Full graphics stay on while the repair tool is visible and selected and the ship
			// requires blueprint mode; otherwise Delta is shown.
			if (_repairToolBtn.SelfActive && _repairToolBtn.IsSelected && RequiresBlueprintsMode(_ship, false))
			{
				Sim.Overlays.BlueprintGraphicsMode = BlueprintGraphicsMode.Full;
			}
			else
			{
				Sim.Overlays.BlueprintGraphicsMode = BlueprintGraphicsMode.Delta;
			}
			_blueprintUnderlay.SelfActive = false;
		}

		private void OnCloseClicked(object sender, EventArgs e)
		{
			SelfActive = false;
		}

		private void OnUndoClicked(object sender, EventArgs e)
		{
			// Undo and redo run only when the step can apply in the ship's current construction
			// mode.
			if (_ship != null && _ship.BuildHistory.HasUndo && _ship.BuildHistory.LatestUndo.CanApply(Sim.Mode.GetConstructionMode(_ship)))
				DoHistoryStep(_ship.BuildHistory.LatestUndo, _ship.BuildHistory.PerformUndo);
		}

		private void OnRedoClicked(object sender, EventArgs e)
		{
			if (_ship != null && _ship.BuildHistory.HasRedo && _ship.BuildHistory.LatestRedo.CanApply(Sim.Mode.GetConstructionMode(_ship)))
			{
				DoHistoryStep(_ship.BuildHistory.LatestRedo, _ship.BuildHistory.PerformRedo);
			}
		}

		private void DoHistoryStep(ShipUpdateInfo sui, Action performStep)
		{
			// Steps belonging to another ship are ignored.
			if (sui.Ship != _ship)
				return;
			using var retain = sui.Retain();
			bool physicalModification = sui.HasPhysicalModifications;
			// Physical steps need legal construction, while blueprint-only steps proceed
			// regardless.
			if (physicalModification && !_ship.IsConstructionLegal)
				return;
			using var cost = sui.GetTotalPhysicalCost(includeTaxes: true);
			using var insufficientResources = TempList<ID<ResourceRules>>.Alloc();
			// When unaffordable, it plays an error sound and shows floating text at the mouse. It
			// then flashes the money label if money is short, otherwise the lacking resources.
			if (!cost.CanLocalPlayerAfford(_ship, out bool moneyInsufficient, insufficientResources))
			{
				Game.Gui.PlayErrorSound();
				var insufficientText = ShipCost.GetInsufficientText(moneyInsufficient, insufficientResources);
				Game.Gui.CreateFloatingText(insufficientText, Sim.WorldMouseLoc, WidgetRules.Instance.BadTextColor);
				if (moneyInsufficient)
				{
					Game.Gui.PlayerMoneyLabel.Flash(Rules.ErrorFlashCount, Rules.ErrorFlashInterval);
				}
				else
				{
					Game.Gui.PlayerResourcesDisplay.FlashResources(insufficientResources, Rules.ErrorFlashCount, Rules.ErrorFlashInterval);
				}
				return;
			}
			performStep();
			// Sound choice: a physical step outside crew-resources mode plays the build sound.
			// Otherwise it plays the blueprint add or delete sound, depending on whether the step
			// adds blueprints.
			if (physicalModification && Sim.Mode.GetConstructionMode(sui.Ship) != ConstructionMode.CrewResources)
			{
				App.Audio.Play(Rules.BuildSound, AudioGroups.Effects);
			}
			else if (sui.HasBlueprintAdditions)
			{
				App.Audio.Play(Rules.BlueprintAddSound, AudioGroups.Interface);
			}
			else
			{
				App.Audio.Play(Rules.BlueprintDeleteSound, AudioGroups.Interface);
			}

			// Blueprint mode turns on for blueprint-only steps, or when the ship requires it.
			_blueprintsToggle.IsSelected = !physicalModification || RequiresBlueprintsMode(_ship, true);
		}

		private void OnDrawOverlays(object sender, EventArgs e)
		{
			// The three overlays are drawn in this order, and only while a ship is held.
			if (_ship == null) { return; }

			DrawFtlEfficiencyOverlay();
			DrawConstructionResourceTransfers();
			DrawBlockedConstruction();
		}

		private void OnShipDesignChanged(object sender, EventArgs e)
		{
			// Temporary validity-check updates don't invalidate the FTL efficiency.
			if (!_ship.BlueprintParts.IsDoingTempValidityCheckUpdate)
			{
				_needRecalculateFtlEfficiency = true;
			}
		}

		private void OnSaveClicked(object sender, EventArgs e)
		{
			_ship?.ShowSaveDialog(createCopy: true);
		}

		private void OnSaveSelectedClicked(object sender, EventArgs e)
		{
			// Saves only with the select tool active and a non-empty selection.
			if (_selectPartsBtn.IsSelected && _selectPartsState.HasSelectedParts)
			{
				_selectPartsState.SaveSelectedParts();
			}
		}

		private async void OnLoadShipIntoClicked(object sender, EventArgs e)
		{
			string path = await ShipLibraryDialog.Show(ShipDialogMode.Load, null, 0, int.MaxValue);
			// A null path means the dialog was dismissed.
			if (path != null && _ship?.Sim == Sim)   // checking to make sure the dialog didn't unexpectedly switch ships on us
			{
				LoadFileIntoPasteMode(path);
			}
		}

		private async void OnImportPngClicked(object sender, EventArgs eventArgs)
		{
			var instructionsResult = await ThreeButtonDialog.Show(
				Strings.GetText("BuildBox/ImportPngInstructions"),
				Strings.GetText("BuildBox/ImportPngBrightness"),
				Strings.GetText("BuildBox/ImportPngOpacity"));
			// Button3 cancels. Button1 keeps pixels with brightness of at least 128; Button2 keeps
			// pixels with alpha of at least 128. For example, alpha 200 is kept and alpha 100 is
			// dropped.
			if (instructionsResult == ThreeButtonDialog.DialogResponse.Button3 || _ship?.Sim != Sim)
				return;
			var pixelCheck = instructionsResult == ThreeButtonDialog.DialogResponse.Button1
				? (Predicate<IntColor>)(pixel => pixel.Brightness() >= 128)
				: pixel => pixel.Alpha >= 128;
			OpenFileDialog openFileDialog = new OpenFileDialog()
			{
				InitialDirectory = Directory.GetCurrentDirectory(),
				RestoreDirectory = true,
				Filter = Strings.GetText("BuildBox/ImportPngFileType") + "|*.png"
			};
			// The file dialog is modal, so the ship is checked again afterwards.
			if (openFileDialog.ShowDialog() != DialogResult.OK || _ship?.Sim != Sim)
			{
				return;
			}
			using var sui = ShipUpdateInfo.Alloc(_ship);
			try
			{
				await using var stream = File.OpenRead(openFileDialog.FileName);
				using var td = TextureData.LoadFrom(stream);
				// An image larger than the ship's maximum borders prompts a warning. Button2
				// aborts, and any other answer continues with the import.
				if (td.PixelSize.X > _ship.Rules.MaxBorders.Width || td.PixelSize.Y > _ship.Rules.MaxBorders.Height)
				{
					string warning = Strings.FormatText(
						"BuildBox/ImportPngSizeWarningFmt",
						_ship.Rules.MaxBorders.Width, _ship.Rules.MaxBorders.Height);
					TwoButtonDialog.DialogResponse oversizeResponse = await TwoButtonDialog.Show(warning);
					if (oversizeResponse == TwoButtonDialog.DialogResponse.Button2 || _ship?.Sim != Sim)
						return;
				}
				// The shape is filled using the first part rule in the ship's rules.
				sui.CopyShapeFromTextureData(td, _ship.Rules.Parts[0], pixelCheck);
			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
				OneButtonDialog.Show(StringTools.EscapeForXml(ex.Message));
				return;
			}
			// Reached only after a successful copy, so history and network see the finished shape.
			_ship.BuildHistory.RegisterUpdate(sui);
			Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Build));
			_ship.Metadata.HasUnsavedChanges = true;
			App.Audio.Play(Rules.BlueprintAddSound, AudioGroups.Interface);
			_blueprintsToggle.IsSelected = true;
		}

		private async void OnDragEnter(object sender, DragEventArgs e)
		{
			// The download and parsing run on the thread pool so the UI isn't blocked.
			if (e.Text == null || !IsActive) { return; }   // only care about dragging URLs, and only while we're visible

			try
			{
				Ship ship = await Task.Run(async () =>
				{
					await using MemoryStream ms = new MemoryStream();
					await Util.DownloadFileAsync(Ship.FixShipDownloadURL(e.Text), ms);
					ms.Position = 0;
					using var td = TextureData.LoadFrom(ms);
					string filename = Ship.GetNameFromFilename(e.Text);
					return Ship.Load(td, filename, Game.LocalPlayerIndex, true);
				});
				// The toolbox may have closed during the download. The load goes through
				// Game.Gui.ShipGui.BuildToolbox rather than this instance.
				if (IsActive)
				{
					Game.Gui.ShipGui.BuildToolbox.LoadShipIntoPasteMode(ship);
				}
			}
			catch (Exception ex)
			{
				// The error dialog waits until Game is the top director state.
				while (App.Director.PeekState() != Game)
				{
					await Game.UntilInput();
				}
				OneButtonDialog.Show(Strings.FormatText("Misc/LoadShipError", StringTools.EscapeForXml(ex.Message)));
			}
		}

		/// <summary>
		/// Each of the blueprint commands from here follows the same sequence. It allocates an
		/// update, modifies it, registers it in history, and sends it with Build. It then marks the
		/// ship unsaved, plays a sound and revalidates the blueprints.
		/// </summary>
		private void OnClearBlueprintsClicked(object sender, EventArgs eventArgs)
		{
			if (_ship == null)
				return;
			using var sui = ShipUpdateInfo.Alloc(_ship);
			sui.ClearBlueprints();
			_ship.BuildHistory.RegisterUpdate(sui);
			Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Build));
			_ship.Metadata.HasUnsavedChanges = true;
			App.Audio.Play(Rules.BlueprintDeleteSound, AudioGroups.Interface);
			_ship.UpdateBlueprintValidity();
		}

		private void OnClearInvalidBlueprintsClicked(object sender, EventArgs eventArgs)
		{
			if (_ship == null)
				return;
			using var sui = ShipUpdateInfo.Alloc(_ship);
			sui.RemoveInvalidBlueprints();
			_ship.BuildHistory.RegisterUpdate(sui);
			Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Build));
			_ship.Metadata.HasUnsavedChanges = true;
			App.Audio.Play(Rules.BlueprintDeleteSound, AudioGroups.Interface);
			_ship.UpdateBlueprintValidity();
		}

		private void OnDiscardBlueprintChangesClicked(object sender, EventArgs eventArgs)
		{
			// Discarding does nothing when construction already equals a rebuild.
			if (_ship == null || _ship.ConstructionEqualsRebuild())
				return;
			using var sui = ShipUpdateInfo.Alloc(_ship);
			sui.MatchBlueprintsToPhysical(simulate: true);
			_ship.BuildHistory.RegisterUpdate(sui);
			Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Build));
			_ship.Metadata.HasUnsavedChanges = true;
			App.Audio.Play(Rules.BlueprintDeleteSound, AudioGroups.Interface);
			_ship.UpdateBlueprintValidity();
		}

		private void OnRecenterBlueprintsClicked(object sender, EventArgs eventArgs)
		{
			if (_ship == null)
				return;
			using var sui = ShipUpdateInfo.Alloc(_ship);
			// RecenterBlueprints fills this map, and it is sent along with the input.
			var smdFix = new Dictionary<PartSaveData, PartMetadata>();
			sui.RecenterBlueprints(smdFix);
			_ship.BuildHistory.RegisterUpdate(sui);
			Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Build, smdFix));
			_ship.Metadata.HasUnsavedChanges = true;
			App.Audio.Play(Rules.BlueprintAddSound, AudioGroups.Interface);
			_ship.UpdateBlueprintValidity();
		}

		private async void OnForgetDestroyedClicked(object sender, EventArgs e)
		{
			if (_ship?.Sim != Sim)
				return;
			// Button1 confirms. After the await the ship is rechecked, and the clear applies to
			// all selected commandable ships, not just _ship.
			var response = await TwoButtonDialog.Show(
				Strings.GetText("BuildBox/ConfirmForgetDestroyed"));
			if (response == TwoButtonDialog.DialogResponse.Button1)
			{
				if (_ship?.Sim != Sim)
					return;
				Game.NetManager.EnqueueInput(new MPClearDestroyedInput(Sim.PlayerInput.SelectedCommandableShips));
			}
		}

		private void OnCancelAllClicked(object sender, EventArgs e)
		{
			if (_ship == null)
				return;
			// Cancels queued constructions; the setting decides whether blueprints are discarded
			// too.
			Game.NetManager.EnqueueInput(new MPClearConstructionsInput(_ship, Settings.DiscardBlueprintsWhenCanceling));
			App.Audio.Play(Game.Gui.Rules.SummonCrewSound, AudioGroups.Interface);
		}
	}
}
