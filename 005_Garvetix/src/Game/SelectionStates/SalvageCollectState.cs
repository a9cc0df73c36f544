/*
 * Drives a drag-or-click tool for salvaging ship parts and collecting resource nuggets with the
 * selected crew-commandable ships. Input anchors a rectangle in the camera's frame-of-reference
 * coordinates and stretches it while the tool is held. DrawOverlay previews the hit parts and
 * nuggets every frame, and OnSelectionFinished turns the same queries into networked inputs. The
 * cancel modifier switches both paths from issuing new salvage and collect orders to cancelling
 * existing ones. GetNuggetsToCollect shares each nugget among ships, nearest first, and repeats
 * passes while a nearer ship displaces a farther one. The static overlay renderers are built
 * lazily on first use and disposed on deselection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Input;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Resources;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Audio;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Input;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Doors;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Simulation.Overlays;
using Garvetix.Localization;

namespace Garvetix.Game.SelectionStates {
	class SalvageCollectState : BaseSelectionState {
		/// <summary>
		/// Shared by every instance because they are static; each one is created only when
		/// something needs drawing and is disposed and nulled in OnDeselected.
		/// </summary>
		static BatchedIconRenderer<Nugget> _nuggetLocationOverlays;
		static BatchedIconRenderer<Nugget> _nuggetCancelCollectOverlays;
		static BatchedIconRenderer<Nugget> _tentativeNuggetCollectOverlays;
		static BatchedPartNineSliceRenderer _tentativeSalvageNineSliceOverlays;
		static BatchedPartNineSliceRenderer _cancelSalvageNineSliceOverlays;

		/// <summary>
		/// Held in frame-of-reference space so it keeps its place on screen while the frame moves.
		/// Location is the anchor corner, and a diagonal under 0.01 counts as a click rather than a
		/// drag.
		/// </summary>
		protected RotRect? _frSelectionRect;
		/// <summary>
		/// While false, Input will not anchor a new rectangle; it turns true again on the first
		/// frame the tool is not held.
		/// </summary>
		bool _canSelect = true;

		public override bool ClearOnRightClick => true;

		public SimGuiRules Rules => Sim.Rules.SimGui;

		public SalvageCollectState(GameRoot game)
			: base(game) {
		}

		public override void OnSelected() {
			// Paired with the unsubscribe in OnDeselected so the anchor is re-expressed only while
			// this state is active.
			Sim.Camera.ViewController.FrameOfReferenceChanged += OnFrameOfReferenceChanged;
		}
		public override void OnDeselected() {
			_frSelectionRect = null;
			Sim.Camera.ViewController.FrameOfReferenceChanged -= OnFrameOfReferenceChanged;
			_nuggetLocationOverlays?.Dispose();
			_nuggetLocationOverlays = null;
			_nuggetCancelCollectOverlays?.Dispose();
			_nuggetCancelCollectOverlays = null;
			_tentativeNuggetCollectOverlays?.Dispose();
			_tentativeNuggetCollectOverlays = null;
			_tentativeSalvageNineSliceOverlays?.Dispose();
			_tentativeSalvageNineSliceOverlays = null;
			_cancelSalvageNineSliceOverlays?.Dispose();
			_cancelSalvageNineSliceOverlays = null;
		}

		public override void DrawUnderlay() {
			// Pooled set; the using returns it when the method exits.
			using var hiddenResourceTypes = TempHashSet<ID<ResourceRules>>.Alloc();

			// Determine which resource types cannot be collected by selected ships.
			foreach (var rr in GameApp.Rules.Resources) {
				// All() is true on an empty sequence, so with no selected ships every resource
				// type is hidden and no location icons are queued.
				if (Sim.PlayerInput.SelectedCrewCommandableShips.All(x => x.Metadata.IsResourceTypeBanned(rr.ID))) {
					hiddenResourceTypes.Add(rr.ID);
				}
			}

			// Render the location overlays for all nuggets within sight of the local player, minus those
			// resource types that cannot be collected by selected ships.
			using var nuggetsWithinLocalPlayerSight = TempList<Nugget>.Alloc();
			Sim.Nuggets.FindIntersectingWith(Sim.WorldViewRect, nuggetsWithinLocalPlayerSight, n => n.IsWithinSightOfLocalPlayer);

			if (nuggetsWithinLocalPlayerSight.Count > 0) {
				if (_nuggetLocationOverlays == null) {
					_nuggetLocationOverlays = new BatchedIconRenderer<Nugget>(GameApp.Rules.Simulation.SimGui.NuggetLocationOverlaySprite);
				}

				for (int i = 0; i < nuggetsWithinLocalPlayerSight.Count; ++i) {
					var n = nuggetsWithinLocalPlayerSight[i];
					if (!hiddenResourceTypes.Contains(n.ResourceType)) {
						_nuggetLocationOverlays.QueueIcon(n, n.Location, 1f, 1f);
					}
				}

				// Icons grow with the square root of the world scale, so a scale of 4 gives icons
				// twice as large, not four times.
				_nuggetLocationOverlays.Draw(Sim, overlayScale: (float)Math.Sqrt(Sim.Camera.WorldUniformScale));
			} else {
				_nuggetLocationOverlays?.Clear();
			}
		}

		public override void DrawOverlay() {
			// When the GUI has reacted this frame, nothing here runs, including the cursor change.
			if (this.Game.Gui.Reacted) {
				return;
			}
			this.Game.Cursor = Inputs.Game.CancelSalvageCollect
				? Rules.CancelSalvageCollectCursor
				: Rules.SalvageCursor;

			// Uses the same 0.01 threshold as Input, so the preview and the committed action agree
			// on what counts as a drag.
			if (_frSelectionRect is { } selectionRect && selectionRect.Size.Length >= 0.01f) {
				// Regularize is applied before the frame-to-world transform, so the world shape
				// matches the one OnSelectionFinished uses.
				var selectionWorldShape = Sim.Camera.ViewController.TransformFrameShapeToWorld(selectionRect.Regularize());
				if (Inputs.Game.CancelSalvageCollect) {
					using (var nuggetsToCancel = TempList<Nugget>.Alloc()) {
						GetCollectedNuggetsToCancel(nuggetsToCancel, selectionWorldShape);

						if (nuggetsToCancel.Count > 0) {
							if (_nuggetCancelCollectOverlays == null) {
								_nuggetCancelCollectOverlays = new BatchedIconRenderer<Nugget>(GameApp.Rules.Simulation.SimGui.NuggetCancelCollectSprite);
							}
							foreach (var n in nuggetsToCancel) {
								_nuggetCancelCollectOverlays.QueueIcon(n, n.Location, 1f, 1f);
							}
							_nuggetCancelCollectOverlays.Draw(Sim, overlayScale: (float)Math.Sqrt(Sim.Camera.WorldUniformScale));
						} else {
							_nuggetCancelCollectOverlays?.Clear();
						}

						using (var partsToCancel = TempList<Part>.Alloc()) {
							GetSalvagedPartsToCancel(partsToCancel, selectionWorldShape);

							if (partsToCancel.Count > 0) {
								if (_cancelSalvageNineSliceOverlays == null) {
									_cancelSalvageNineSliceOverlays = new BatchedPartNineSliceRenderer(GameApp.Rules.Simulation.SimGui.CancelSalvageNineSlice);
								}
								for (int i = 0; i < partsToCancel.Count; ++i) {
									_cancelSalvageNineSliceOverlays.QueueNineSlice(partsToCancel[i]);
								}
								_cancelSalvageNineSliceOverlays.Draw(Sim);
							} else {
								_cancelSalvageNineSliceOverlays?.Clear();
							}
						}
					}
				} else {
					// Each nugget maps to a pooled list of ship shares; the lists are disposed one
					// by one in the loop below, because disposing the dictionary is handled
					// separately.
					using (var nuggetQuantities = TempDictionary<Nugget, TempList<(Ship ship, int amount, float distance)>>.Alloc())
					using (var quantities = TempDictionary<ID<ResourceRules>, int>.Alloc()) {
						GetNuggetsToCollect(nuggetQuantities, quantities, selectionWorldShape);

						if (nuggetQuantities.Count > 0) {
							if (_tentativeNuggetCollectOverlays == null) {
								_tentativeNuggetCollectOverlays = new BatchedIconRenderer<Nugget>(GameApp.Rules.Simulation.SimGui.TentativeNuggetCollectSprite);
							}
							foreach (var (n, shipQuantities) in nuggetQuantities) {
								_tentativeNuggetCollectOverlays.QueueIcon(n, n.Location, 1f, 1f);
								shipQuantities.Dispose();
							}
							_tentativeNuggetCollectOverlays.Draw(Sim, overlayScale: (float)Math.Sqrt(Sim.Camera.WorldUniformScale));
						} else {
							_tentativeNuggetCollectOverlays?.Clear();
						}

						using (var partsToSalvage = TempList<Part>.Alloc()) {
							GetPartsToSalvage(partsToSalvage, selectionWorldShape, allowSalvageOwnShip: Inputs.Game.AllowSalvageOwnShip);

							if (partsToSalvage.Count > 0) {
								if (_tentativeSalvageNineSliceOverlays == null) {
									_tentativeSalvageNineSliceOverlays = new BatchedPartNineSliceRenderer(GameApp.Rules.Simulation.SimGui.TentativeSalvageNineSlice);
								}
								foreach (var p in partsToSalvage) {
									_tentativeSalvageNineSliceOverlays.QueueNineSlice(p);
								}
								_tentativeSalvageNineSliceOverlays.Draw(Sim);
							} else {
								_tentativeSalvageNineSliceOverlays?.Clear();
							}

							// Quantities is only filled in this branch, so the tooltip appears
							// only for collect drags.
							if (quantities.Count > 0) {
								using var sb = TempStringBuilder.Alloc(out var result);
								// Walking the rules list rather than the dictionary gives the
								// tooltip lines a fixed resource order.
								foreach (var rr in GameApp.Rules.Resources) {
									if (quantities.TryGetValue(rr.ID, out var q)) {
										if (result.Length > 0) {
											result.AppendLine();
										}
										// A negative count is a bitwise complement meaning storage
										// ran short: 30 assigned is stored as ~30 = -31, and ~q
										// gives back 30. Zero becomes -1, so a full storage with
										// nothing assigned still reads as negative.
										if (q >= 0) {
											result.Append(rr.GetXmlResourceString(q));
										} else {
											// Not enough space to store all the resources.
											result.Append(Strings.FormatText("Hud/ResourceCountStorageFullFmt", rr.GetXmlResourceString(~q)));
										}
									}
								}
								BaseSelectionState.DrawTextUnderCursor(result.ToString());
							}
						}
					}
				}

				ISprite sprite, outlineSprite;
				if (Inputs.Game.CancelSalvageCollect) {
					sprite = Rules.CancelSalvageCollectionSelectionFillSprite;
					outlineSprite = Rules.CancelSalvageCollectionSelectionOutlineSprite;
				} else {
					sprite = Rules.SalvageCollectionSelectionFillSprite;
					outlineSprite = Rules.SalvageCollectionSelectionOutlineSprite;
				}

				// The fill quad and four outline segments are drawn in world space, each edge
				// using the matching edge of the outline sprite's UV rect.
				App.Graphics.SetToMaterial(sprite);
				App.Graphics.Draw(new Quad(selectionWorldShape, sprite.VertexColor, sprite.UVRect));

				App.Graphics.SetToMaterial(outlineSprite);
				App.Graphics.Draw(new Seg(selectionWorldShape.Edge1, outlineSprite.VertexColor, outlineSprite.UVRect.LeftEdge));
				App.Graphics.Draw(new Seg(selectionWorldShape.Edge2, outlineSprite.VertexColor, outlineSprite.UVRect.TopEdge));
				App.Graphics.Draw(new Seg(selectionWorldShape.Edge3, outlineSprite.VertexColor, outlineSprite.UVRect.RightEdge));
				App.Graphics.Draw(new Seg(selectionWorldShape.Edge4, outlineSprite.VertexColor, outlineSprite.UVRect.BottomEdge));
			} else {
				// A plain click shows a single hover overlay for the part or nugget under the
				// cursor.
				var control = Sim.PlayerInput.GetCommandContext(false, true, true, true);

				if (Inputs.Game.CancelSalvageCollect) {
					switch (control) {
						case CommandContext.PartContext pc:
							Sim.Overlays.DrawCancelSalvageContextOverlay(pc.Part, true);
							break;
						case CommandContext.NuggetContext nc:
							Sim.Overlays.DrawCancelNuggetContextOverlay(nc.Nugget, true);
							break;
					}
				} else {
					switch (control) {
						case CommandContext.PartContext pc:
							Sim.Overlays.DrawSalvageContextOverlay(pc.Part, true);
							break;
						case CommandContext.NuggetContext nc:
							Sim.Overlays.DrawNuggetContextOverlay(nc.Nugget, true);
							break;
					}
				}
			}
		}

		public override void Input() {
			// Checked from the highest count down, so the largest released multi-click wins; a
			// plain release counts as 1.
			int _GetClicks() {
				if (Inputs.General.UIEitherQuadrupleClick.WasReleased) {
					return 4;
				} else if (Inputs.General.UIEitherTripleClick.WasReleased) {
					return 3;
				} else if (Inputs.General.UIEitherDoubleClick.WasReleased) {
					return 2;
				} else {
					return 1;
				}
			}

			// A release with no real drag is handled as a click on whatever is under the cursor.
			// The early return skips finishing a selection, and the next frame re-anchors the
			// rectangle.
			if (!_frSelectionRect.HasValue || _frSelectionRect.Value.Size.Length < 0.01f) {
				if (Inputs.Game.UseTool.WasReleased) {
					var control = Sim.PlayerInput.GetCommandContext(false, true, true, true);
					bool clicked = false;
					switch (control) {
						case CommandContext.PartContext pc:
							clicked = Sim.PlayerInput.HandleSalvageContextClicked(pc.Part, _GetClicks(), false, Inputs.Game.CancelSalvageCollect);
							break;
						case CommandContext.NuggetContext nc:
							clicked = Sim.PlayerInput.HandleNuggetContextClicked(nc.Nugget, _GetClicks(), Inputs.Game.CancelSalvageCollect);
							break;
					}

					// The ship selection is kept only when the click did nothing or
					// AppendSelection is held.
					if (clicked && !Inputs.Game.AppendSelection) {
						this.Game.Gui.StateSelectionManager.ClearSelected();
					}
					return;
				}
			}

			if (!_canSelect) {
				_canSelect = !Inputs.Game.UseTool;
			}

			// On frames after the press, only the far corner moves. The return stops the code
			// below from re-anchoring the rectangle while the tool is held.
			if (_frSelectionRect.HasValue && Inputs.Game.UseTool && !Inputs.Game.UseTool.WasPressed) {
				var selectionRect = _frSelectionRect.Value;
				// The rectangle's rotation is the camera rotation relative to the frame, so it
				// stays screen-aligned; a null frame counts as zero rotation.
				selectionRect.Rotation = Sim.Camera.WorldRotation - (float)(Sim.Camera.ViewController.FrameOfReference?.Rotation ?? Direction.Zero);
				Vector2 newCorner2 = Sim.Camera.ViewController.FRMouseLoc;
				Vector2 corner1 = selectionRect.Location;
				// Rotating the mouse point by the negative rotation around the anchor puts it on
				// the rectangle's own axes, so it can be assigned straight to Right and Bottom.
				Vector2 rotatedCorner2 = newCorner2.RotateAround(ref corner1, -selectionRect.Rotation);
				selectionRect.Right = rotatedCorner2.X;
				selectionRect.Bottom = rotatedCorner2.Y;
				_frSelectionRect = selectionRect;
				return;
			}
			if (Inputs.Game.UseTool.WasReleased && _frSelectionRect.HasValue) {
				OnSelectionFinished();

				// If the user double- or triple-clicked, we don't want those clicks to
				// register as separate clicks later e.g. when selecting a ship or part.
				Inputs.General.UIEitherDoubleClick.ResetPresses();
				Inputs.General.UIEitherTripleClick.ResetPresses();
				Inputs.General.UIEitherQuadrupleClick.ResetPresses();
			}
			// Whenever the tool is not being dragged, the rectangle is re-anchored at the mouse
			// with zero size each frame. On the press frame this sets the drag's start corner.
			if (!this.Game.Gui.Reacted && _canSelect) {
				Vector2 corner1 = Sim.Camera.ViewController.FRMouseLoc;
				_frSelectionRect = new RotRect(ref corner1, Vector2.Zero, Sim.Camera.ViewController.FRRotation);
			} else {
				_frSelectionRect = null;
			}
		}

		void OnSelectionFinished() {
			// Recomputes the same world shape the preview used, so the orders match the
			// highlighted items.
			var selectionWorldShape = Sim.Camera.ViewController.TransformFrameShapeToWorld(_frSelectionRect.Value.Regularize());

			if (Inputs.Game.CancelSalvageCollect) {
				using (var partIds = TempList<Part>.Alloc()) {
					GetSalvagedPartsToCancel(partIds, selectionWorldShape);

					if (partIds.Count > 0) {
						foreach (var ship in Sim.PlayerInput.SelectedCrewCommandableShips) {
							foreach (var p in partIds) {
								// Each selected ship only cancels salvage it is doing itself, so a
								// part shared by two ships gets two cancel inputs.
								if (ship.Resources.IsSalvaging(p, MPValueType.Displayed)) {
									this.Game.NetManager.EnqueueInput(new MPCancelSalvagePartInput(ship, p));
								}
							}
						}
						App.Audio.Play(Sim.Rules.SimGui.SalvageCancelSound, AudioGroups.Interface);
					}

					// A set, because Contains is checked once for every transfer job of every
					// selected ship.
					using (var nuggets = TempHashSet<Nugget>.Alloc()) {
						GetCollectedNuggetsToCancel(nuggets, selectionWorldShape);

						if (nuggets.Count > 0) {
							foreach (var ship in Sim.PlayerInput.SelectedCrewCommandableShips) {
								foreach (var job in ship.Resources.GetTransferJobs(false, true, null)) {
									if (job.Source is Nugget source && nuggets.Contains(source)) {
										this.Game.NetManager.EnqueueInput(new MPCancelMoveResourcesInput(job, int.MaxValue));
									}
								}
							}

							// Only one cancel sound plays; the nugget sound is used only when no
							// part cancel sound was played.
							if (partIds.Count == 0) {
								App.Audio.Play(Sim.Rules.SimGui.NuggetCollectCancelSound, AudioGroups.Interface);
							}
						}

						if (partIds.Count > 0 || nuggets.Count > 0) {
							if (!Inputs.Game.AppendSelection) {
								this.Game.Gui.StateSelectionManager.ClearSelected();
							}
						}
					}
				}
			} else {
				using (var partsToSalvage = TempList<Part>.Alloc()) {
					GetPartsToSalvage(partsToSalvage, selectionWorldShape, allowSalvageOwnShip: Inputs.Game.AllowSalvageOwnShip);

					if (partsToSalvage.Count > 0) {
						foreach (var ship in Sim.PlayerInput.SelectedCrewCommandableShips) {
							// Fetched once per ship and passed with each part order for that ship.
							var resourcesToIgnore = ship.Metadata.GetAutoCollectResourceTypes();
							foreach (var p in partsToSalvage) {
								if (CanShipSalvage(ship, p)) {
									this.Game.NetManager.EnqueueInput(new MPSalvagePartInput(ship, p, resourcesToIgnore, false));
								}
							}
						}
						App.Audio.Play(Rules.SalvageSound, AudioGroups.Interface);
					}

					using (var nuggetQuantities = TempDictionary<Nugget, TempList<(Ship ship, int amount, float distance)>>.Alloc()) {
						// Null totals, because only the per-ship shares are needed to issue
						// orders.
						GetNuggetsToCollect(nuggetQuantities, null, selectionWorldShape);
						if (nuggetQuantities.Count > 0) {
							// The sink list for each (ship, resource type) pair is built once and
							// reused by every GetBestReceivingSink call for that pair, across all
							// nuggets of that type.
							using (var remainingAmountsToTransfer = TempDictionary<(Ship, ID<ResourceRules>), TempList<(IResourceSink sink, int remainingCapacity)>>.Alloc()) {
								foreach (var (nugget, shipQuantities) in nuggetQuantities) {
									foreach (var (ship, amount, _) in shipQuantities) {
										if (!remainingAmountsToTransfer.TryGetValue((ship, nugget.ResourceType), out var remainingCapacities)) {
											remainingAmountsToTransfer.Add((ship, nugget.ResourceType), remainingCapacities = TempList<(IResourceSink, int)>.Alloc());
											ship.Resources.GetAllAvailableResourceSinks(nugget.ResourceType, MPValueType.Displayed, remainingCapacities, true, false, true);
										}
										int remainingAmount = amount;
										// A share is split across sinks. For example, if 30 is
										// assigned and the best sink reports room for 20, it sends
										// 20 and then asks again for the remaining 10. When no
										// sink is found, the rest is not ordered.
										while (remainingAmount > 0) {
											var storage = ship.Resources.GetBestReceivingSink(nugget, remainingAmount, MPValueType.Displayed, out int remainingCapacity, remainingCapacities);
											if (storage == null) {
												break;
											}

											int transferAmount = Mathx.Min(remainingAmount, remainingCapacity);
											this.Game.NetManager.EnqueueInput(new MPMoveResourcesInput(nugget, storage, transferAmount, ship.Jobs.AllocLocalJobID()));
											remainingAmount -= transferAmount;
										}
									}
									shipQuantities.Dispose();
								}

								foreach (var remainingCapacities in remainingAmountsToTransfer.Values) {
									remainingCapacities.Dispose();
								}
							}

							if (partsToSalvage.Count == 0) {
								App.Audio.Play(Rules.NuggetCollectSound, AudioGroups.Interface);
							}
						}

						if (partsToSalvage.Count > 0 || nuggetQuantities.Count > 0) {
							if (!Inputs.Game.AppendSelection) {
								this.Game.Gui.StateSelectionManager.ClearSelected();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Nuggets is filled with each nugget's ship shares sorted by distance, and quantities,
		/// when not null, is filled with per-type totals. GetRemainingQuantity, RecordUsed and
		/// Unassign are local functions that update both.
		/// </summary>
		void GetNuggetsToCollect(
			Dictionary<Nugget, TempList<(Ship ship, int amount, float distance)>> nuggets,
			Dictionary<ID<ResourceRules>, int> quantities,
			RotRect worldSelectionRect
		) {
			bool changedAssignments;
			Dictionary<Ship, TempDictionary<ID<ResourceRules>, int>> assignedByShip = null;
			using (var nuggetsWithinLocalPlayerSiteHashSet = TempList<Nugget>.Alloc()) {
				Sim.Nuggets.FindIntersectingWith(worldSelectionRect, nuggetsWithinLocalPlayerSiteHashSet, n => n.IsWithinSightOfLocalPlayer);

				if (nuggetsWithinLocalPlayerSiteHashSet.Count == 0) {
					return;
				}

				using (var nuggetsByResource = TempDictionary<ID<ResourceRules>, TempList<Nugget>>.Alloc()) {
					// A list of the types alongside the dictionary so the types can be sorted.
					using (var resourceTypes = TempList<(ID<ResourceRules>, TempList<Nugget>)>.Alloc()) {
						// Holds the total nugget quantity of each type in the selection. It is
						// compared later with what was assigned.
						using (var resourceCapacities = TempDictionary<ID<ResourceRules>, int>.Alloc()) {
							foreach (var n in nuggetsWithinLocalPlayerSiteHashSet) {
								if (!nuggetsByResource.TryGetValue(n.ResourceType, out var rrNuggets)) {
									rrNuggets = TempList<Nugget>.Alloc();
									nuggetsByResource.Add(n.ResourceType, rrNuggets);
									resourceTypes.Add((n.ResourceType, rrNuggets));
								}
								rrNuggets.Add(n);
								// Counted here, before any ship filtering, so it is the full
								// amount available in the selection.
								resourceCapacities.AddCount(n.ResourceType, n.Quantity);
							}

							resourceTypes.Sort((t1, t2) => {
								var rr1 = t1.Item1.GetResourceRules();
								var rr2 = t2.Item1.GetResourceRules();
								// Sorts descending by StackCost, so types with a higher StackCost
								// take ship capacity first in every pass.
								return rr2.StackCost - rr1.StackCost; // Sort resource type by highest stack cost, and collect those first.
							});

							changedAssignments = true;
							using var shipNuggetAssignments = TempDictionary<Ship, TempDictionary<ID<ResourceRules>, int>>.Alloc();
							assignedByShip = shipNuggetAssignments;
							using var shipResourcesThatCanBeCollected = TempHashSet<ID<ResourceRules>>.Alloc();
							// Repeats whole passes while RecordUsed trims or drops a farther
							// ship's share, so the freed capacity can be given out again.
							while (changedAssignments) {
								changedAssignments = false;

								foreach (var ship in Sim.PlayerInput.SelectedCrewCommandableShips) {
									foreach (var (rrid, rrNuggets) in resourceTypes) {
										if (ship.Metadata.IsResourceTypeBanned(rrid)) {
											continue;
										}

										if (!shipNuggetAssignments.TryGetValue(ship, out var shipResourceCapacities)) {
											shipNuggetAssignments.Add(ship, shipResourceCapacities = TempDictionary<ID<ResourceRules>, int>.Alloc());
										}

										// Re-sorted for each ship, so every ship takes its closest
										// nuggets of a type first.
										rrNuggets.Sort((n1, n2) => n1.Location.DistanceTo(ship.WorldBoundingCircle).CompareTo(n2.Location.DistanceTo(ship.WorldBoundingCircle)));
										// The plannedDelivery argument passes in what this method
										// has already assigned to the ship, so later nuggets and
										// later passes do not count that capacity twice.
										int remainingCapacity = ship.Resources.GetRemainingCapacity(
											rrid,
											includeUntypedStorages: true,
											includeStored: true,
											includeAnticipatedDeliveries: true,
											includeAnticipatedPickups: true,
											plannedDelivery: shipResourceCapacities,
											valueType: MPValueType.Displayed
										);
										for (int i = 0; i < rrNuggets.Count; i++) {
											var n = rrNuggets[i];
											// Nuggets that this ship is already picking up are
											// left out, so they are not ordered again.
											if (ship.Resources.GetAnticipatedPickUp(n, MPValueType.Displayed) > 0) {
												continue;
											}

											if (ship.WorldBoundingCircle.DistanceTo(n.WorldLocation) < GameApp.Rules.Crew.LoseHomeShipWarningDistance) {
												// A type is marked collectable as soon as any ship
												// is in range, even with no capacity, so a shortfall
												// for it can be shown.
												shipResourcesThatCanBeCollected.Add(rrid);
												float nuggetDistance = n.Location.DistanceTo(ship.WorldBoundingCircle);
												int remainingQuantity = GetRemainingQuantity(n, nuggetDistance);
												if (remainingQuantity > 0 && remainingCapacity > 0) {
													int assignAmount = Mathx.Min(remainingCapacity, remainingQuantity);
													RecordUsed(n, ship, assignAmount, nuggetDistance);

													shipResourceCapacities.AddCount(rrid, assignAmount);

													if (quantities != null) {
														quantities.AddCount(rrid, assignAmount);
													}

													remainingCapacity -= assignAmount;
												}
											}
										}
									}
								}
							}

							if (quantities != null) {
								foreach (var rrid in shipResourcesThatCanBeCollected) {
									int requiredQuantity = resourceCapacities.GetCount(rrid);
									int count = quantities.GetCount(rrid);
									// Any type that is reachable but not fully covered is stored
									// complemented. For example, 50 available with 30 assigned
									// becomes ~30 = -31, which the caller shows as storage full.
									if (count < requiredQuantity) {
										quantities[rrid] = ~count;
									}
								}
							}

							foreach (var shipResourceCapacities in shipNuggetAssignments.Values) {
								shipResourceCapacities.Dispose();
							}
							foreach (var (_, rrNuggets) in resourceTypes) {
								rrNuggets.Dispose();
							}
						}
					}
				}
			}

			// Shares are kept sorted by distance, so this subtracts only the shares of ships at
			// the same distance or nearer. For example, a 100-unit nugget with shares (40 at 5)
			// and (30 at 9) leaves 60 for a ship at distance 7.
			int GetRemainingQuantity(Nugget n, float distance) {
				if (!nuggets.TryGetValue(n, out var shipAssignments)) {
					return n.Quantity;
				}

				int quantity = n.Quantity;
				for (int i = 0; i < shipAssignments.Count; i++) {
					if (shipAssignments[i].distance > distance) {
						break;
					}
					quantity -= shipAssignments[i].amount;
				}
				return quantity;
			}

			// The new share goes before the first farther share, and the farther shares are cut
			// back to what is left. For example, a 100-unit nugget with (B, 70 at 9), where A
			// takes 50 at 5, trims B to 50 and unassigns 20 from B.
			void RecordUsed(Nugget n, Ship ship, int amount, float distance) {
				if (!nuggets.TryGetValue(n, out var shipAssignments)) {
					nuggets.Add(n, shipAssignments = TempList<(Ship, int, float)>.Alloc());
				}

				int quantity = n.Quantity;
				for (int i = 0; i < shipAssignments.Count; ++i) {
					if (distance < shipAssignments[i].distance) {
						shipAssignments.Insert(i, (ship, amount, distance));
						quantity -= amount;

						for (int j = i + 1; j < shipAssignments.Count; ++j) {
							// Once the nugget is used up, every farther share is dropped and its
							// amount handed back to its ship.
							if (quantity <= 0) {
								changedAssignments = true;
								for (int k = j; k < shipAssignments.Count; ++k) {
									Unassign(shipAssignments[k].ship, n.ResourceType, shipAssignments[k].amount);
								}
								shipAssignments.RemoveRange(j, shipAssignments.Count - j);
								break;
							}

							var (walkShip, assignAmount, assignDistance) = shipAssignments[j];

							if (quantity < assignAmount) {
								Unassign(walkShip, n.ResourceType, assignAmount - quantity);
								assignAmount = Mathx.Min(quantity, assignAmount);
								shipAssignments[j] = (walkShip, assignAmount, assignDistance);
								changedAssignments = true;
							}

							quantity -= assignAmount;
						}
						return;
					} else {
						quantity -= shipAssignments[i].amount;
					}
				}
				// Reached when no recorded share is farther away. The amount was already limited
				// by GetRemainingQuantity, so nothing after it needs trimming.
				shipAssignments.Add((ship, amount, distance));
			}

			// Takes a trimmed or dropped amount back out of the ship's assigned counts and the
			// reported totals, so the ship's capacity is free again on the next pass.
			void Unassign(Ship ship, ID<ResourceRules> rrid, int amount) {
				if (assignedByShip != null && assignedByShip.TryGetValue(ship, out var shipCounts)) {
					shipCounts[rrid] = shipCounts.GetCount(rrid) - amount;
				}
				if (quantities != null) {
					quantities[rrid] = quantities.GetCount(rrid) - amount;
				}
			}
		}

		/// <summary>
		/// A ship qualifies when it is in sight and either salvaging one's own ship is allowed, or
		/// it is attackable, junk and not selected. Each part then needs at least one selected ship
		/// that CanShipSalvage accepts.
		/// </summary>
		void GetPartsToSalvage(List<Part> parts, RotRect worldSelectionRect, bool allowSalvageOwnShip) {
			bool hasSalvageWeapons = Sim.PlayerInput.SelectedCrewCommandableShips.Any(s => s.Weapons.HasOperationalSalvageWeapons);
			using (var shipsWithinLocalPlayerSite = TempList<Ship>.Alloc()) {
				Sim.Ships.FindIntersectingWith(worldSelectionRect, usePhysicsLocation: false, shipsWithinLocalPlayerSite, s => {
					return s.IsWithinSightOfLocalPlayer && (allowSalvageOwnShip || (s.CanBeAttackedByLocalPlayer && s.IsJunk && !s.IsSelected));
				});
				foreach (var s in shipsWithinLocalPlayerSite) {
					s.Parts.FindIntersectsWithWorldShape(worldSelectionRect, parts, p => {
						return p.CanBeSalvagedByLocalPlayer(allowSalvageOwnShip)
							&& (p.Rules.IsCrewSalvageable || hasSalvageWeapons)
							&& p.IsWithinSightOfLocalPlayer
							&& Sim.PlayerInput.SelectedCrewCommandableShips.Any(s => CanShipSalvage(s, p));
					});
				}
			}
		}

		/// <summary>
		/// Sight is not checked here; any part that a selected ship is salvaging can be cancelled.
		/// </summary>
		void GetSalvagedPartsToCancel(List<Part> parts, RotRect worldSelectionRect) {
			using (var shipsWithinLocalPlayerSite = TempList<Ship>.Alloc()) {
				Sim.Ships.FindIntersectingWith(worldSelectionRect, usePhysicsLocation: false, shipsWithinLocalPlayerSite);
				foreach (var s in shipsWithinLocalPlayerSite) {
					s.Parts.FindIntersectsWithWorldShape(worldSelectionRect, parts, p => {
						return Sim.PlayerInput.SelectedCrewCommandableShips.Any(s => s.Resources.IsSalvaging(p, MPValueType.Displayed));
					});
				}
			}
		}

		void GetCollectedNuggetsToCancel(ICollection<Nugget> nuggets, RotRect worldSelectionRect) {
			// A nugget can be cancelled when any transfer job on it belongs to a selected ship
			// that the local player can command.
			bool _CanCancel(Nugget n) {
				foreach (var job in ResourceTransferJob.GetTransferJobsFor(n, MPValueType.Displayed)) {
					if (job.Ship.IsSelected && job.Ship.Commands.CanExecuteCrewCommandsFromLocalPlayer) {
						return true;
					}
				}
				return false;
			}
			Sim.Nuggets.FindIntersectingWith(worldSelectionRect, nuggets, _CanCancel);
		}

		/// <summary>
		/// Requires at least one unbanned resource on the part and a distance under the crew
		/// warning limit. Parts the ship is already salvaging are excluded, so they are not shown
		/// or ordered again.
		/// </summary>
		static bool CanShipSalvage(Ship ship, Part part) {
			if (PartProducesUnbannedResourceType(part, ship.Metadata)) {
				if (ship.WorldBoundingCircle.DistanceTo(part.WorldCenter) < GameApp.Rules.Crew.LoseHomeShipWarningDistance) {
					return !ship.Resources.IsSalvaging(part, MPValueType.Displayed);
				}
			}
			return false;
		}
		/// <summary>
		/// Returns true at the first match. It checks, in order, the part's own resources, its
		/// doors' resources, and stored stackable resources of an unbanned type.
		/// </summary>
		static bool PartProducesUnbannedResourceType(Part part, ShipMetadata metadata) {
			foreach (var (crid, _) in part.Rules.Resources) {
				if (!metadata.IsResourceTypeBanned(crid)) {
					return true;
				}
			}
			foreach (var door in part.GetDoors()) {
				foreach (var (crid, _) in door.Rules.Resources) {
					if (!metadata.IsResourceTypeBanned(crid)) {
						return true;
					}
				}
			}
			foreach (var rr in GameApp.Rules.Resources) {
				if (rr.IsStackable && !metadata.IsResourceTypeBanned(rr.ID)) {
					if (BaseResourceStorage.GetAllSimpleStoragesOfTypeOnPart(rr.ID, part).Any(s => s.HasResources)) {
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Only the anchor corner is converted, through world space; a null old or new frame is
		/// treated as world space. Size and rotation are kept as they are, and Input recomputes the
		/// far corner on the next drag frame.
		/// </summary>
		void OnFrameOfReferenceChanged(object sender, ValueChangedEventArgs<IFrameOfReference> e) {
			if (_frSelectionRect is { } frSelectionRect) {
				var worldCorner1 = e.OldValue?.TransformPointToWorld(frSelectionRect.Corner1) ?? frSelectionRect.Corner1;
				frSelectionRect.Location = e.NewValue?.TransformPointFromWorld(worldCorner1) ?? worldCorner1;
				_frSelectionRect = frSelectionRect;
			}
		}
	}
}
