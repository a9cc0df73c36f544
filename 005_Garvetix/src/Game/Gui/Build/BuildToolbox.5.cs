/*
 * Refreshes the ship build toolbox once per UI update, but only while the ship it was opened for
 * is still the single selected ship. OnUpdatingUIState runs in a fixed order: tool visibility,
 * then blueprint overlays, then stat bars, undo/redo, context buttons, hotkeys, construction
 * resources and vital-part warnings. It hands the live or blueprint work to a mode-specific
 * method, which reports how many crew the pending changes would hire or fire. The stat bars then
 * use that count. The tooltip-displaying handlers rerun the live or blueprint pass with tooltip
 * text enabled.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Resources;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix;
using Halfling.Gui.Components.Text;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Pooling;
using Halfling.Geometry;
using Halfling;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Garvetix.Game.Gui.Build;
using Garvetix.Ships.Blueprints.Stats;

namespace Garvetix.Game.Gui.Build
{
	partial class BuildToolbox : LayoutBox, IBuildModeProvider, IShipToolbox
	{
	#region Methods
		void OnUpdatingUIState(object sender, EventArgs e)
		{
			// True when the selected ship is no longer _ship; the scroll bar is reset and the
			// toolbox closes before any member of _ship is read.
			var oldCrew = Sim.PlayerInput.GetSingleSelectedShip(true)!=_ship;
			if (oldCrew)
			{
				_numCrewScrollBar.MaxValue = 0;
				_numCrewScrollBar.Value = 0;
				OnCloseClicked(null, null);
				return;
			}

			// With no construction manager, the null-conditional comparison is false, so the
			// button then depends only on NeedsPhysicalRepairs.
			_repairToolBtn.SelfActive = _ship.NeedsPhysicalRepairs || _ship.OptionalConstructionManager?.QueuedPartRepairs.Count>0;
			if (_repairToolBtn.SelfActive)
			{
				_repairToolBtn.SelfInputActive = _ship.IsConstructionLegal;
				if (!_repairToolBtn.SelfInputActive)
					_repairToolBtn.ToolTips.InputDisabledTextProvider = Sim.Mode.GetConstructionIllegalityText(_ship);
			}

			// Prohibited zones are hidden only while the repair tool is selected.
			Sim.Overlays.ShowProhibitedZones = !_repairToolBtn.IsSelected;

			_blueprintsToggle.SelfInputActive = _ship.IsConstructionLegal;
			if (!_blueprintsToggle.SelfInputActive)
				_blueprintsToggle.ToolTips.InputDisabledText = Sim.Mode.GetConstructionIllegalityText(_ship).Text;

			var state = Game.Gui.GetSelectionState(false) as BaseBuildState;
			_brushBtn.SelfInputActive = state?.IsBrushCompatible??false;

			// Each centerline needs mirroring enabled, the repair tool unselected and its own axis
			// flag; flags combine, so a Vertical|Horizontal axis shows both X and Y lines.
			_centerlineX.SelfActive = _ship.Metadata.BuildMirrorEnabled && !_repairToolBtn.IsSelected && (_ship.Metadata.BuildMirrorAxis&MirrorAxis.Vertical)!=0;
			_centerlineY.SelfActive = _ship.Metadata.BuildMirrorEnabled && !_repairToolBtn.IsSelected && (_ship.Metadata.BuildMirrorAxis&MirrorAxis.Horizontal)!=0;
			_centerlineNESW.SelfActive = _ship.Metadata.BuildMirrorEnabled && !_repairToolBtn.IsSelected && (_ship.Metadata.BuildMirrorAxis&MirrorAxis.DiagonalNESW)!=0;
			_centerlineNWSE.SelfActive = _ship.Metadata.BuildMirrorEnabled && !_repairToolBtn.IsSelected && (_ship.Metadata.BuildMirrorAxis&MirrorAxis.DiagonalNWSE)!=0;

			// The mouse goes from world space to ship-local space and then to a grid cell for the
			// coordinate label.
			var mouseGridLoc = Ship.GetCellFromShipLoc(_ship.TransformPointFromWorld(Sim.WorldMouseLoc));
			_coordsLbl.Text = Strings.FormatText("BuildBox/CoordsFmt", mouseGridLoc.X, mouseGridLoc.Y);

			if (!IsEditingBlueprints)
			{
				// With the repair tool active, the blueprint toggle is cleared and overlays switch
				// to Full or Delta, depending on whether blueprints mode would be required.
				if (_repairToolBtn.SelfActive && _repairToolBtn.IsSelected)
				{
					_blueprintsToggle.IsSelected = false;
					Sim.Overlays.ShowBlueprints = !RequiresBlueprintsMode(_ship, false);
					Sim.Overlays.BlueprintGraphicsMode = Sim.Overlays.ShowBlueprints?
						BlueprintGraphicsMode.Full : BlueprintGraphicsMode.Delta;
				}
				else if (RequiresBlueprintsMode(_ship, false))
				{
					_blueprintsToggle.IsSelected = true;
					Sim.Overlays.ShowBlueprints = true;
					Sim.Overlays.BlueprintGraphicsMode = BlueprintGraphicsMode.Full;
					// Returning here skips the rest of the update (HUD text, stat bars, undo/redo,
					// context buttons, hotkeys, resources, warnings) for as long as blueprints
					// mode is forced.
					return;
				}
				else
				{
					Sim.Overlays.ShowBlueprints = true;
					Sim.Overlays.BlueprintGraphicsMode = BlueprintGraphicsMode.Delta;
				}
			}
			else
			{
				Sim.Overlays.ShowBlueprints = true;
				Sim.Overlays.BlueprintGraphicsMode = BlueprintGraphicsMode.Full;
			}

			state = Game.Gui.GetSelectionState(false) as BaseBuildState;
			string hudInfo = state?.HudInfo;
			_hudInfoLbl.Text = hudInfo??"";
			// An absent HUD string becomes empty, which hides the label.
			_hudInfoLbl.SelfActive = _hudInfoLbl.Text.Length>0;

			int crewToUse;
			if (IsEditingBlueprints) OnBlueprintModeUpdatingUIState(false, out crewToUse);
			else OnLiveModeUpdatingUIState(false, out crewToUse);

			// Provided is the number used and Capacity is what remains; with 10 points provided
			// and 7 used, the bar gets Provided 7, Ideal 10, Minimum 10 and Capacity 3.
			var cpState = new UIStatTotals {
				Provided = _ship.BlueprintParts.CommandPointsUsed,
				Ideal = _ship.BlueprintParts.CommandPointsProvided,
				Minimum = _ship.BlueprintParts.CommandPointsProvided,
				Capacity = _ship.BlueprintParts.CommandPointsProvided-_ship.BlueprintParts.CommandPointsUsed,
			};
			_commandPointBar.Update(cpState);

			// Rules.StatBars is indexed in parallel with _statBars, so both lists must stay the
			// same length and order.
			for(int i = 0; i<_statBars.Count; i++)
			{
				var statBar = _statBars[i];
				if (Settings.ShowStatBars)
				{
					StatBarRules rules = Rules.StatBars[i];
					UIStatTotals stats = _ship.BlueprintParts.GetStatTotals(rules);
					if (rules.AddCrewToProvidedStat)
					{
						// Crew stats count assigned crew plus the crew the pending changes would
						// hire, against total crew capacity.
						stats.Provided += _ship.Crew.Assigned.Count + crewToUse;
						stats.Capacity += _ship.BlueprintParts.TotalCrewCapacity;
					}
					if (stats.IsNonZero)
					{
						statBar.Update(stats);
						statBar.SelfActive = true;
					}
					else
						statBar.SelfActive = false;
				}
				else
					statBar.SelfActive = false;
			}

			// Undo has three states: a physical change needs legal construction and shows its
			// cost; a non-physical change is always allowed; an empty history disables the button.
			if (_ship.BuildHistory.HasUndo)
			{
				if (_ship.BuildHistory.LatestUndo.HasPhysicalModifications)
				{
					if (_ship.IsConstructionLegal)
					{
						_undoBtn.SelfInputActive = true;
						using (var finalCost = _ship.BuildHistory.LatestUndo.GetTotalPhysicalCost(MPValueType.Displayed))
							_undoBtn.ToolTips.Text = finalCost.GetXmlCostText(_ship, true, true)+"\n\n"+Strings.GetText("BuildBox/UndoTip");
					}
					else
					{
						_undoBtn.SelfInputActive = false;
						_undoBtn.ToolTips.Text = Sim.Mode.GetConstructionIllegalityText(_ship).Text;
					}
				}
				else
				{
					_undoBtn.SelfInputActive = true;
					_undoBtn.ToolTips.Text = Strings.GetText("BuildBox/UndoTip");
				}
			}
			else
			{
				_undoBtn.SelfInputActive = false;
				_undoBtn.ToolTips.InputDisabledText = Strings.GetText("BuildBox/NothingToUndo");
			}

			// The keyboard shortcut fires only when the button itself is input-active, so it
			// follows the same legality rules.
			if (_undoBtn.SelfInputActive && Inputs.Design.Undo.WasPressed)
				OnUndoClicked(null, null);

			if (_ship.BuildHistory.HasRedo)
			{
				if (_ship.BuildHistory.LatestRedo.HasPhysicalModifications)
				{
					if (_ship.IsConstructionLegal)
					{
						_redoBtn.SelfInputActive = true;
						using (var finalCost = _ship.BuildHistory.LatestRedo.GetTotalPhysicalCost(MPValueType.Displayed))
							_redoBtn.ToolTips.Text = finalCost.GetXmlCostText(_ship, true, true)+"\n\n"+Strings.GetText("BuildBox/RedoTip");
					}
					else
					{
						_redoBtn.SelfInputActive = false;
						_redoBtn.ToolTips.Text = Sim.Mode.GetConstructionIllegalityText(_ship).Text;
					}
				}
				else
				{
					_redoBtn.SelfInputActive = true;
					_redoBtn.ToolTips.Text = Strings.GetText("BuildBox/RedoTip");
				}
			}
			else
			{
				_redoBtn.SelfInputActive = false;
				_redoBtn.ToolTips.InputDisabledText = Strings.GetText("BuildBox/NothingToRedo");
			}

			if (_redoBtn.SelfInputActive && Inputs.Design.Redo.WasPressed)
				OnRedoClicked(null, null);

			_saveSelectedBtn.SelfActive = _selectPartsBtn.IsSelected && _selectPartsState.HasSelectedParts;

			using (var contextButtons = TempList<Widget>.Alloc())
			{
				state = Game.Gui.GetSelectionState(false) as BaseBuildState;
				if (state!=null)
					state.GetContextButtons(contextButtons);

				// Reconciles the context box in place. Old children that match the next new button
				// in order are kept; the others are removed. Any new buttons left over are
				// appended and registered as indicator blockers. For old [A,B,C] and new [A,C,D]:
				// A is kept, B is removed, C is kept, and D is appended.
				using (var newEnumer = contextButtons.GetEnumerator())
				{
					// this is a tangle of using both an enumerator and a for loop to modify the context box
					var newChild = newEnumer.MoveNext()? newEnumer.Current : null;
					for(int oldChildIndex = 0; oldChildIndex<_contextBox.Children.Count; oldChildIndex++)
					{
						var oldChild = _contextBox.Children[oldChildIndex];
						if (oldChild==newChild)
							newChild = newEnumer.MoveNext()? newEnumer.Current : null;
						else
						{
							Game.Gui.IndicatorBlockers.Remove(oldChild);
							_contextBox.Children.RemoveAt(oldChildIndex);
							// Stepping the index back makes the loop re-check the slot that the
							// removal shifted into.
							--oldChildIndex;
						}
					}

					while (newChild!=null)
					{
						_contextBox.AddChild(newChild);
						Game.Gui.IndicatorBlockers.Add(newChild);
						newChild = newEnumer.MoveNext()? newEnumer.Current : null;
					}
				}
			}

			var partGroupBox = _groupButtonsBoxes[_ship.Rules];
			// The loop stops at the shorter of the hotkey bindings and the group buttons, so extra
			// bindings or extra buttons are ignored.
			for (int i = 0; i<Mathx.Min(Inputs.Parts.SelectPartGroup.Length, partGroupBox.Children.Count); i++)
			{
				if (Inputs.Parts.SelectPartGroup[i].WasPressed)
					partGroupBox.Children[i].IsSelected = true;
			}

			if (_selectedPartsBox!=null)
			{
				for (int i = 0; i<Mathx.Min(Inputs.Parts.SelectPart.Length, _selectedPartsBox.Children.Count); i++)
				{
					if (Inputs.Parts.SelectPart[i].WasPressed)
						((SelectableButton)_selectedPartsBox.Children[i]).IsSelected = true;
				}
			}

			if (Inputs.View.ToggleInteriors.WasPressed)
				Settings.ShowInteriors = !Settings.ShowInteriors;

			// The resource display is reset to None on every update and is only repopulated for
			// the two construction modes below.
			Game.Gui.PlayerResourcesDisplay.OverrideResourceDisplayMode(ResourceDisplayMode.None);

			var constructionMode = Sim.Mode.GetConstructionMode(_ship);
			if (constructionMode==ConstructionMode.TotalSwitch ||
				constructionMode==ConstructionMode.CrewResources)
			{
				// Values in the buyable and refundable maps are disposed before clearing, so each
				// update releases the previous entries before refilling them.
				_availableResources.Clear();
				foreach (var value in _buyableResources.Values)
					value.Dispose();
				_buyableResources.Clear();
				foreach(var value in _refundableResources.Values)
					value.Dispose();
				_refundableResources.Clear();
	
				// The boolean passed here tells the resource query whether the mode is
				// CrewResources.
				_ship.Resources.GetUsableConstructionResources(_availableResources, 
					constructionMode==ConstructionMode.CrewResources, MPValueType.Displayed); 
				_ship.Resources.GetBuyableConstructionResources(_buyableResources, MPValueType.Displayed);
				_ship.Resources.GetRefundableConstructionResources(_refundableResources, MPValueType.Displayed);
				Game.Gui.PlayerResourcesDisplay.ShowUsableConstructionResourcesFor(_ship, _availableResources);
			}

			if (_ship.Rules.VitalCategories!=null && Settings.ShowMissingPartsWarning)
			{
				// The list is allocated only when the first warning appears and is disposed after
				// the label text is built.
				TempList<KeyString> warningList = null;

				if (constructionMode==ConstructionMode.CrewResources)
				{
					// The missing-airlock warning applies only in CrewResources mode, and only
					// when crew are aboard.
					if (!Airlock.HasOnShip(_ship) && _ship.Crew.OnShip.Count>0)
					{
						warningList ??= TempList<KeyString>.Alloc();
						warningList.Add(Strings.KeyString("VitalCategories/ExistingAirlock"));
					}
				}

				foreach (var cat in _ship.Rules.VitalCategories)
				{
					if (!_ship.BlueprintParts.HasPartsInCategory(cat.Category))
					{
						warningList ??= TempList<KeyString>.Alloc();
						warningList.Add(cat.WarningKey);
					}
				}

				if (warningList!=null)
				{
					using (TempStringBuilder.Alloc(out var sb))
					{
						sb.Append(Strings.GetText("VitalCategories/Header"));
	
						foreach(var warning in warningList)
						{
							sb.AppendLine();
							sb.Append(warning);
						}
	
						_vitalWarningLbl.Text = sb.ToString();
						_vitalWarningLbl.SelfActive = true;
					}
					warningList.Dispose();
				}
				else
					_vitalWarningLbl.SelfActive = false;
			}
			else
				_vitalWarningLbl.SelfActive = false;

			_updatingUIState?.Invoke();
		}

		/// <summary>
		/// Updates the live-mode totals, the cancel-all and repair-all buttons and the hire-crew
		/// controls. It outputs the crew that a repair-all would hire (positive) or fire
		/// (negative), or 0 when repair-all is hidden.
		/// </summary>
		void OnLiveModeUpdatingUIState(bool updateTooltips, out int crewToHireOrFire)
		{
			_totalValue.Text = Strings.FormatText("BuildBox/TotalShipValueFmt", _ship.TotalPhysicalValue.ToXmlCostString());

			_totalMass.Text = Strings.FormatText("BuildBox/TotalMassFmt", _ship.Physics.DisplayMass);

			_constructBtn.SelfActive = false;

			// Cancel-all appears when anything is queued, unless the repair tool is selected while
			// physical repairs are still needed.
			_cancelAllBtn.SelfActive = (_ship.OptionalConstructionManager?.HasAnyQueued??false) && (!_repairToolBtn.IsSelected || !_ship.NeedsPhysicalRepairs);
			if (_cancelAllBtn.SelfActive)
			{
				using (var totalCost = ShipCost.Alloc(0))
				{
					_ship.OptionalConstructionManager?.GetTotalAnticipatedCost(totalCost);

					// The queued total is turned into a final cost against the resource maps
					// filled in OnUpdatingUIState, so it reflects the previous refresh of those
					// maps.
					using (var actualCost = ShipCost.GetItemFinalCost(Sim, totalCost,
						_availableResources, _buyableResources, _refundableResources, null))
					{
						var amountColor = WidgetRules.Instance.Button.StateNormalTextRenderer.Color;
						_cancelAllBtn.Text = Strings.GetText("BuildBox/CancelAll")+amountColor.FormatWithXml(actualCost.GetXmlCostText(false, -1));
					}
				}
			}

			var shipNeedsRepairs = _ship.NeedsRepairs;
			Sim.Overlays.ShowRedprints = shipNeedsRepairs || _ship.OptionalConstructionManager?.QueuedPartRepairs.Count>0;

			// Repair-all and cancel-all never show together.
			_repairAllBtn.SelfActive = shipNeedsRepairs && !_cancelAllBtn.SelfActive;
			_forgetDestroyedBtn.SelfActive = _ship.NeedsRebuild;

			if (_repairAllBtn.SelfActive)
			{
				// The bill-of-sale summary is allocated only when tooltip text will be written,
				// and it is released after use.
				BillOfSale summary = updateTooltips? BillOfSale.Alloc() : null;
				bool hasModifications;
				ShipCost totalCost;
				// A trial construction under the repair configuration gives the cost, the crew
				// delta and whether anything would change.
				using (var matchedInfo = ShipUpdateInfo.Alloc(_ship))
				{
					ConstructionFlags flags;
					int oldCrew;
					GetRepairConfiguration(out flags, out oldCrew);

					matchedInfo.TryConstruct(flags, oldCrew);

					hasModifications = matchedInfo.HasPhysicalModifications||matchedInfo.HasCrewModifications;

					totalCost = matchedInfo.GetTotalPhysicalCost(MPValueType.Displayed, summary);
					crewToHireOrFire = matchedInfo.CrewToHireOrFire;
				}

				var blockAffordByOtherPlayers = Sim.Mode.AllowRepairDebt(Game.LocalPlayerIndex, out var otherPlayerMessage);
				var useDebtOnRepairAll = Sim.Mode.AllowInsufficientResources(_ship);
				var greenColor = WidgetRules.Instance.Button.StateNormalTextRenderer.Color;
				// Despite its name, this is true when a message about other players was returned
				// or the local player can afford the cost. It chooses the full-repair label rather
				// than the partial-repair one.
				var outstandingResourceCost = otherPlayerMessage!=null || totalCost.CanLocalPlayerAfford(_ship, MPValueType.Displayed, 1, blockAffordByOtherPlayers);
				// The button is enabled only when something would change and construction is
				// legal, and then only if debt is allowed or the cost is affordable.
				if (hasModifications && _ship.IsConstructionLegal)
					_repairAllBtn.SelfInputActive = useDebtOnRepairAll || outstandingResourceCost;
				else
					_repairAllBtn.SelfInputActive = false;

				_repairAllBtn.Text = outstandingResourceCost?
					Strings.GetText("BuildBox/RepairAll")+greenColor.FormatWithXml(totalCost.GetXmlCostText(_ship, true, true)) :
					Strings.GetText("BuildBox/PartiallyRepairAll")+greenColor.FormatWithXml(totalCost.GetXmlCostText(_ship, true, true));

				if (updateTooltips)
				{
					_repairAllBtn.ToolTips.Text = summary.ToString();
					_repairAllBtn.ToolTips.InputDisabledText = _repairAllBtn.ToolTips.Text;
				}

				summary?.Release();
				totalCost.Dispose();
			
				UpdateHireCrewGui(crewToHireOrFire, _ship.Crew.KilledCrew);
			}
			else
			{
				crewToHireOrFire = 0;
				_hireCrewToggle.SelfActive = false;
				_numCrewScrollBar.SelfActive = false;
			}
		}

		bool HasLockedBlueprintParts(out ITextProvider tooltip)
		{
			// Distinct (rules, has-real, has-redprint) triples are collected so each combination
			// is checked once; the first locked one returns its tooltip.
			using (var diffs = TempHashSet<(PartRules, bool, bool)>.Alloc())
			{
				foreach (var part in _ship.BlueprintParts.UnmatchedParts)
				{
					var hasReal = _ship.Parts.GetExactPart(part.Rules, part.Location, part.Rotation, part.FlipX, PartRectType.Normal)!=null;
					var hasRedprint = _ship.DestroyedParts.GetExactPart(part.Rules, part.Location, part.Rotation, part.FlipX, PartRectType.Normal)!=null;
					diffs.Add((part.Rules, hasReal, hasRedprint));
				}

				foreach (var (rules,ACTUAL, SHOW_REDPRINT) in diffs)
				{
					if (Game.Mode.IsPartLocked(rules, ACTUAL, SHOW_REDPRINT, out tooltip))
						return true;
				}
			}

			using (var diffs = TempHashSet<(DoorRules, bool, bool)>.Alloc())
			{
				foreach (var door in _ship.BlueprintDoors.UnmatchedDoors)
				{
					// Doors are matched by rules and location only, without the rotation and flip
					// used for parts.
					var hasReal = _ship.Doors.GetExactDoor(door.Rules, door.Location)!=null;
					var hasRedprint = _ship.DestroyedDoors.GetExactDoor(door.Rules, door.Location)!=null;
					diffs.Add((door.Rules, hasReal, hasRedprint));
				}

				foreach (var (rules, ACTUAL, SHOW_REDPRINT) in diffs)
				{
					if (Game.Mode.IsDoorLocked(rules, ACTUAL, SHOW_REDPRINT, out tooltip))
						return true;
				}
			}

			// Reached only when no part or door combination is locked.
			tooltip = null;
			return false;
		}

		void UpdateHireCrewGui(int crewToHireOrFire, int extraCrewCapacity)
		{
			if (Sim.Mode.AllowAddCrew(_ship, true))
			{
				// The toggle shows only when there is capacity for killed crew to be replaced.
				_hireCrewToggle.SelfActive = extraCrewCapacity>0;

				// A negative count means firing, and the label shows the positive amount.
				if (crewToHireOrFire<0)
					_hireCrewToggle.Text = Strings.FormatText("BuildBox/FireCrewFmt", -crewToHireOrFire);
				else
				{
					var constructionMode = Sim.Mode.GetConstructionMode(_ship);
					// Crew cost nothing in TotalSwitch mode; otherwise 3 crew cost 3 times
					// CostPerCrew.
					var crewCost = constructionMode==ConstructionMode.TotalSwitch? 0 : GameApp.Rules.Crew.CostPerCrew;
					var totalCost = crewToHireOrFire*crewCost;
					_hireCrewToggle.Text = Strings.FormatText("BuildBox/HireCrewFmt", crewToHireOrFire, totalCost.ToXmlCostString());
				}

				_numCrewScrollBar.SelfActive = _hireCrewToggle.SelfActive;
				if (_hireCrewToggle.SelfActive && _hireCrewToggle.IsSelected)
				{
					_numCrewScrollBar.SelfInputActive = extraCrewCapacity>0;

					// A slider that was at its old maximum follows the new capacity. With max 3,
					// value 3 and new capacity 5, the value becomes 5; a value of 2 stays 2 and is
					// then clamped to the new max.
					if (_numCrewScrollBar.Value.Equals(_numCrewScrollBar.MaxValue))
						_numCrewScrollBar.Value = extraCrewCapacity;
					_numCrewScrollBar.MaxValue = extraCrewCapacity;
					_numCrewScrollBar.ClampValue();
				}
				else
					_numCrewScrollBar.SelfInputActive = false;
			}
			else
			{
				_numCrewScrollBar.SelfActive = false;
				_hireCrewToggle.SelfActive = false;
			}
		}

		void OnConstructTooltipsDisplaying(object sender, EventArgs e)
		{
			// Rebuilds the tooltip text only while this toolbox's ship is selected; the crew count
			// is discarded.
			if (_ship!=null && Sim.PlayerInput.IsShipSelected(_ship))
				OnBlueprintModeUpdatingUIState(true, out int crewToHire);
		}

		void OnRepairAllTooltipsDisplaying(object sender, EventArgs e)
		{
			if (_ship!=null && Sim.PlayerInput.IsShipSelected(_ship))
				OnLiveModeUpdatingUIState(true, out int crewToHireOrFire);
		}
	#endregion
	}
}
