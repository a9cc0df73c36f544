/*
 * Base for build-mode selection states. It routes drawing and input either to a nested
 * part-removal state, while the erase cursor is on, or to the subclass hooks. It applies a ship
 * update by checking legality and funds, recording history, sending it as a network input and
 * playing a throttled sound. It also offers shared drawing helpers for prohibited zones, crew
 * paths, buff areas and buff icons. Its other helpers find mirrored parts and doors, walk crew and
 * ammo supply chains for the cursor text, and follow chained buff providers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garvetix.Data;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Blueprints.Buffs;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Buffs;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts.Logic;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Timing;
using Garvetix.Localization;
using Garvetix.Simulation.Overlays;
using JetBrains.Annotations;

namespace Garvetix.Game.SelectionStates {
	/// <summary>
	/// Subclasses override the Impl hooks instead of DrawUnderlay, DrawOverlay and Input, because
	/// those three are sealed so the erase-cursor redirect cannot be bypassed.
	/// </summary>
	internal abstract class BaseBuildState : BaseSelectionState {
		private readonly RemovePartState _removePartState;
		protected readonly IBuildModeProvider _buildModeProvider;

		protected BaseBuildState([NotNull] GameRoot game, [NotNull] IBuildModeProvider buildModeProvider)
            : base(game)
        {
            if (game == null)
                throw new ArgumentNullException(nameof(game));
            if (buildModeProvider == null)
                throw new ArgumentNullException(nameof(buildModeProvider));

            // A removal state does not build its own nested remover, so construction does not
            // recurse; in that case _removePartState stays null and the erase redirect below is
            // skipped.
            if (!(this is RemovePartState))
				_removePartState = new RemovePartState(game, buildModeProvider);

			_buildModeProvider = buildModeProvider;
		}

		public event EventHandler<EventArgs>? Executed;

		public BuildGuiRules Rules => this.Game.Rules.GameGui.Build;
		/// <summary>
		/// True when the provider reports blueprint editing, or when the single selected ship needs
		/// a rebuild; with no single selected ship the second part is false.
		/// </summary>
		public bool IsEditingBlueprints => _buildModeProvider.IsEditingBlueprints || (Sim.PlayerInput.GetSingleSelectedShip(true)?.NeedsRebuild ?? false);
		public virtual string? HudInfo => null;
		public virtual List<PendingFtlDrive>? PendingFtlDrives => null;
		public virtual bool IsBrushCompatible => false;
		public virtual void GetContextButtons([NotNull] List<Widget> btns) {
            if (btns == null)
                throw new ArgumentNullException(nameof(btns));
		}

		/// <summary>
		/// While erase cursor mode is on, the nested remover draws instead of this state, so the
		/// subclass underlay is not drawn that frame.
		/// </summary>
		public sealed override void DrawUnderlay() {
            if (_removePartState != null && Inputs.Design.EraseCursorMode) {
                _removePartState.DrawUnderlay();
                return;
            }

			this.DrawUnderlayImpl();
		}

		public sealed override void DrawOverlay() {
            if (_removePartState != null && Inputs.Design.EraseCursorMode) {
                _removePartState.DrawOverlay();
                return;
            }

			this.DrawOverlayImpl();
		}

		/// <summary>
		/// Input follows the same redirect, so clicks in erase mode remove parts no matter which
		/// build state is active.
		/// </summary>
		public sealed override void Input() {
            if (_removePartState != null && Inputs.Design.EraseCursorMode) {
                _removePartState.Input();
                return;
            }

			this.InputImpl();
		}

		public virtual void ExtendShipBounds(ref IntRect bounds) {
		}

		protected virtual void DrawUnderlayImpl() {
		}

		protected virtual void DrawOverlayImpl() {
		}

		protected virtual void InputImpl() {
		}

		/// <summary>
		/// Returns false only when a physical change is illegal or the player cannot afford it;
		/// otherwise it returns true and raises Executed, even when there was nothing to apply.
		/// </summary>
		protected bool TryApplyUpdate(ShipUpdateInfo sui, Vector2 worldCenter, Dictionary<PartSaveData, PartMetadata>? partMetadata = null) {
			if (sui == null)
				throw new ArgumentNullException(nameof(sui));

			// Part metadata on its own is enough to send an update, even when the ship has no
			// modifications.
			if (sui.HasModifications || (partMetadata != null && partMetadata.Count > 0)) {
				// Legality is checked only for physical changes, so blueprint-only edits are never
				// rejected here.
				if (sui.HasPhysicalModifications && !sui.Ship.IsConstructionLegal)
					return false;

				int cost = this.GetCost(sui);
				// Funds are checked only outside blueprint editing and only for a positive cost.
				// For example, cost 150 with 100 spendable is rejected, while a negative cost (a
				// refund) always passes.
				if (!this.IsEditingBlueprints && cost > 0 && cost > this.Game.LocalPlayerSpendableMoney) {
					this.PlayErrorSound();
					this.Game.Gui.ShipGui.BuildToolbox.FlashInsufficientFunds();
					return false;
				}

				// The update goes into the build history before it is queued, so every applied
				// change has a history entry.
				sui.Ship.BuildHistory.RegisterUpdate(sui);

				// The change goes through the network manager as an input instead of being applied
				// to the ship directly.
				this.Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Build | UpdateShipFlags.DestroyBlocking, partMetadata));
				sui.Ship.Metadata.HasUnsavedChanges = true;
				this.CreateFloatingCostText(cost, worldCenter);

				// Limits sounds to one per 0.05 time units, so dragging that applies many updates
				// quickly does not stack sounds. The first call always plays because the field
				// starts at the minimum time.
				if (App.Clock.Time > this._lastSoundPlayTime + 0.05f) {
					if (!this.IsEditingBlueprints)
						App.Audio.Play(this.Rules.BuildSound, AudioGroups.Effects, false);
					else if (sui.HasBlueprintAdditions || !sui.HasBlueprintModifications)
						App.Audio.Play(this.Rules.BlueprintAddSound, AudioGroups.Interface, false);
					else
						App.Audio.Play(this.Rules.BlueprintDeleteSound, AudioGroups.Interface, false);

					_lastSoundPlayTime = App.Clock.Time;
				}
			}

			this.Executed?.Invoke(this, EventArgs.Empty);
			return true;
		}

		protected int GetCost([NotNull] ShipUpdateInfo sui) {
			if (sui is null)
				throw new ArgumentNullException(nameof(sui));
			// Uses the blueprint cost while blueprint editing and the physical cost otherwise,
			// which matches the funds check in TryApplyUpdate.
			return this.IsEditingBlueprints ? sui.GetTotalBlueprintCost() : sui.GetTotalPhysicalCost();
		}

		/// <summary>
		/// Passes whether physical (non-blueprint) editing is active as the middle argument of the
		/// three-argument overload.
		/// </summary>
		protected void DrawCostTextUnderCursor(int cost, string? extraText = null) => DrawCostTextUnderCursor(cost, !this.IsEditingBlueprints, extraText);

		private void DrawProhibitedCell(IntVector2 cell) {
			// Each cell is drawn as a one-unit square whose corner is the cell coordinate.
			Rect rect = new Rect(cell, Vector2.One);
			App.Graphics.SetToMaterial(this.Rules.ProhibitedZoneSprite);
			App.Graphics.Draw(new Quad(rect, this.Rules.ProhibitedZoneSprite));
		}

		/// <summary>
		/// Marks the cells a part of <paramref name="rules"/> at this place forbids other parts in.
		/// </summary>
		protected void DrawProhibitedZones(PartRules rules, IntVector2 loc, int rot) {
			foreach (IntVector2 cell in rules.GetProhibitedCells(loc, rot))
				DrawProhibitedCell(cell);
		}

		/// <summary>
		/// Draws each crew path (ship cells, in ship space) with its line type.
		/// </summary>
		protected void DrawCrewPaths(List<(List<IntVector2> Path, CappedLine Line)> paths) {
			foreach ((List<IntVector2> path, CappedLine line) in paths) {
				// A path of fewer than two cells has no segment to draw.
				if (path.Count < 2)
					continue;
				// The plotter is shared; Begin loads this path and RenderCrewPath then consumes it
				// segment by segment.
				Sim.BuildCrewPathPlotter.Begin(path);
				RenderCrewPath(line);
			}
		}

		/// <summary>
		/// Time of the last build sound, used by the throttle in TryApplyUpdate.
		/// </summary>
		private Time _lastSoundPlayTime = Time.MinValue;

		protected void DrawRemovePartXRect(Rect rect) {
			// Each side is raised to at least 0.4 so the X stays visible on tiny rects. For
			// example, a 0.2 by 1 rect becomes 0.4 by 1 around the same center before the deflate.
			Vector2 size = new Vector2(Mathx.Max(rect.Width, 0.4f), Mathx.Max(rect.Height, 0.4f));
			Vector2 center = rect.Center;
			rect = Rect.CenteredOn(center, size);
			rect = rect.Inflate(-this.Rules.RemovePartXLineRectDeflate);
			// Line width scales with the square root of the camera scale, so the X thickens more
			// slowly than the zoom.
			this.Rules.RemovePartXLine.Draw(rect.TopLeftCorner, rect.BottomRightCorner, Color.White, 0.0f, Mathx.Sqrt(Sim.Camera.UniformScale), 0.0f, true, true, true);
			this.Rules.RemovePartXLine.Draw(rect.TopRightCorner, rect.BottomLeftCorner, Color.White, 0.0f, Mathx.Sqrt(Sim.Camera.UniformScale), 0.0f, true, true, true);
		}

		protected void DrawBuffIcon([NotNull] Ship ship, [NotNull] BuffType buffType, IntRect receiverRect, float buffValue) {
            Vector2 buffIconPos = ((Rect)receiverRect).Center;
			if (buffType.Icon != null) {
				// The icon is rotated by the camera rotation minus the ship rotation, so its
				// on-screen angle does not change as the ship turns.
				var rotation = Sim.Camera.Rotation - ship.WorldRotation;
				var rotRect = RotRect.CenteredOn(buffIconPos, buffType.Icon.Size, rotation);
				App.Graphics.SetToMaterial(buffType.Icon);
				App.Graphics.Draw(new Quad(rotRect, buffType.Icon));
			}

			if (buffType.IconTextFormatKey != null) {
				// Example: a buff value of 0.25 with multiply 100 and add 0 shows 25. A result of
				// exactly zero is hidden unless the buff type asks to show it.
				float iconValue = buffValue * buffType.IconTextMultiply + buffType.IconTextAdd;
				if (buffType.ShowIconTextForZeroValue || !iconValue.Equals(0.0f)) {
					string displayText = Strings.FormatText(buffType.IconTextFormatKey, iconValue);
					// The icon position is in ship space; it is mapped to world space and then to
					// a screen point for text drawing.
					Vector2 textPos = this.Sim.Viewport.TransformScreenPointFromWorld(ship.TransformPointToWorld(buffIconPos));
					this.DrawText(textPos, displayText, HAlignment.Center, VAlignment.Center, null);
				}
			}
		}

		/// <summary>
		/// Works from both sides of a buff. For each buff this part provides, it draws the range
		/// and an icon on every receiver, including receivers reached through chained providers.
		/// For each buff this part can receive, it outlines every provider in the chain and shows
		/// the combined value on the part.
		/// </summary>
		protected void DrawBuffInfoForPart([NotNull] BlueprintPart part) {
			Ship ship = part.Ship;
			foreach (BlueprintPartBuffProvider partBuffProvider in part.Components.OfType<BlueprintPartBuffProvider>()) {
				this.DrawBuffProviderArea(partBuffProvider);
				using TempList<ValueTuple<BlueprintPart, BuffType, float>> receivers = TempList<ValueTuple<BlueprintPart, BuffType, float>>.Alloc();
				GetBuffReceiversRecursive(ship, partBuffProvider, receivers);
				foreach (var receiver in receivers) {
					BlueprintPart receiverPart = receiver.Item1;
					BuffType buffType = receiver.Item2;
					float buffValue = receiver.Item3;
					DrawBuffIcon(ship, buffType, receiverPart.PhysicalRect, buffValue);
				}
			}

			if (part.Rules.ReceivableBuffs != null) {
				foreach (BuffType buffType in part.Rules.ReceivableBuffs) {
					using TempList<BlueprintPartBuffProvider> usedProviders = TempList<BlueprintPartBuffProvider>.Alloc();
                    // A null value means the part receives no value, so no icon is drawn, but any
                    // providers found are still outlined.
                    float? buffValue = GetBuffValueAndProvidersRecursive(ship, part, buffType, usedProviders);
					for (int i = 0; i < usedProviders.Count; i++) {
						IntRect physicalRect = usedProviders[i].Part.PhysicalRect;
						DrawRect(physicalRect, buffType.RectBorderColor, buffType.RectFillColor);
					}

                    if (buffValue.HasValue) {
					    DrawBuffIcon(ship, buffType, part.PhysicalRect, buffValue.Value);
                    }
				}
			}
		}

		protected void DrawBuffProviderArea(BlueprintPartBuffProvider provider) => this.DrawBuffProviderArea(provider.Part, provider.Rules);

		protected void DrawBuffProviderArea(PartInfo part, BasePartBuffProviderRules rules) {
			if (!rules.ShowBuffRange)
				return;
			using TempList<IntVector2> usedCells = TempList<IntVector2>.Alloc();
			// Fills usedCells with every cell the buff reaches from this part.
			rules.GetExactArea(part, usedCells);
			// A null material draws plain colored quads and segments.
			App.Graphics.SetToMaterial(null);
			Color rectFillColor = rules.BuffType.RectFillColor;
			// A fully transparent fill or border color skips that pass.
			if (rectFillColor.A > 0.0f) {
				foreach (IntVector2 cell in usedCells)
					App.Graphics.Draw(new Quad(new Rect(cell, Vector2.One), rectFillColor));
			}
			Color rectBorderColor = rules.BuffType.RectBorderColor;
			if (rectBorderColor.A <= 0.0)
				return;
			// Draws only edges whose neighbor cell is outside the area, which outlines the region.
			// For example, cells (0,0) and (1,0) get six edges, and the edge they share is
			// skipped. Each Contains is a linear scan of the list.
			foreach (IntVector2 cell in usedCells) {
				Rect rect = new Rect(cell, Vector2.One);
				if (!usedCells.Contains(new IntVector2(cell.X - 1, cell.Y)))
					App.Graphics.Draw(new Seg(rect.LeftEdge, rectBorderColor));
				if (!usedCells.Contains(new IntVector2(cell.X + 1, cell.Y)))
					App.Graphics.Draw(new Seg(rect.RightEdge, rectBorderColor));
				if (!usedCells.Contains(new IntVector2(cell.X, cell.Y - 1)))
					App.Graphics.Draw(new Seg(rect.TopEdge, rectBorderColor));
				if (!usedCells.Contains(new IntVector2(cell.X, cell.Y + 1)))
					App.Graphics.Draw(new Seg(rect.BottomEdge, rectBorderColor));
			}
		}

		/// <summary>
		/// Yields the blueprint parts at this part's mirrored positions: across the X centerline
		/// for the Vertical flag, across the Y centerline for Horizontal, and across both when both
		/// are set. The set drops the original part and any repeat, so a part on a centerline is
		/// not returned as its own mirror. This is a lazy iterator, so the settings are read and
		/// the pooled set is held only while the result is enumerated.
		/// </summary>
		protected static IEnumerable<BlueprintPart> GetMirroredParts(BlueprintPart part) {
			if (!Settings.BuildMirrorEnabled)
				yield break;
			PartInfo currentPartInfo = part;
			using var usedParts = TempHashSet<BlueprintPart>.Alloc();
			usedParts.Add(part);

			if ((Settings.BuildMirrorAxis & MirrorAxis.Vertical) != 0) {
				PartInfo mirrored = currentPartInfo.MirrorX(part.Ship.Metadata.GetBuildCenterlineX());
				// The part's IgnoreRotationForMirroredSelection rule is passed to the lookup of
				// the mirrored blueprint part.
				var blueprint = mirrored.GetBlueprintPart(part.Ship, part.Rules.IgnoreRotationForMirroredSelection);
				if (blueprint != null && !usedParts.Contains(blueprint)) {
					yield return blueprint;
					usedParts.Add(blueprint);
				}

				if ((Settings.BuildMirrorAxis & MirrorAxis.Horizontal) != 0) {
					PartInfo mirroredBoth = mirrored.MirrorY(part.Ship.Metadata.GetBuildCenterlineY());
					var blueprintBoth = mirroredBoth.GetBlueprintPart(part.Ship, part.Rules.IgnoreRotationForMirroredSelection);
					if (blueprintBoth != null && !usedParts.Contains(blueprintBoth)) {
						yield return blueprintBoth;
						usedParts.Add(blueprintBoth);
					}
				}
			}

			if ((Settings.BuildMirrorAxis & MirrorAxis.Horizontal) != 0) {
				PartInfo mirrored = currentPartInfo.MirrorY(part.Ship.Metadata.GetBuildCenterlineY());
				var blueprint = mirrored.GetBlueprintPart(part.Ship, part.Rules.IgnoreRotationForMirroredSelection);
				// Last check, so the match is not added to the set.
				if (blueprint != null && !usedParts.Contains(blueprint))
					yield return blueprint;
			}
		}

		/// <summary>
		/// Same mirroring and de-duplication as GetMirroredParts, for doors, with no rotation
		/// option in the lookup.
		/// </summary>
		protected static IEnumerable<BlueprintDoor> GetMirroredDoors(BlueprintDoor door) {
			if (!Settings.BuildMirrorEnabled)
				yield break;
			DoorInfo currentDoorInfo = door;
			using var usedDoors = TempHashSet<BlueprintDoor>.Alloc();
			usedDoors.Add(door);

			if ((Settings.BuildMirrorAxis & MirrorAxis.Vertical) != 0) {
				DoorInfo mirrored = currentDoorInfo.MirrorX(door.Ship.Metadata.GetBuildCenterlineX());
				var blueprint = mirrored.GetBlueprintDoor(door.Ship);
				if (blueprint != null && !usedDoors.Contains(blueprint)) {
					yield return blueprint;
					usedDoors.Add(blueprint);
				}

				if ((Settings.BuildMirrorAxis & MirrorAxis.Horizontal) != 0) {
					DoorInfo mirroredBoth = mirrored.MirrorY(door.Ship.Metadata.GetBuildCenterlineY());
					var blueprintBoth = mirroredBoth.GetBlueprintDoor(door.Ship);
					if (blueprintBoth != null && !usedDoors.Contains(blueprintBoth)) {
						yield return blueprintBoth;
						usedDoors.Add(blueprintBoth);
					}
				}
			}

			if ((Settings.BuildMirrorAxis & MirrorAxis.Horizontal) != 0) {
				DoorInfo mirrored = currentDoorInfo.MirrorY(door.Ship.Metadata.GetBuildCenterlineY());
				var blueprint = mirrored.GetBlueprintDoor(door.Ship);
				if (blueprint != null && !usedDoors.Contains(blueprint))
					yield return blueprint;
			}
		}

		/// <summary>
		/// Appends crew and ammo access lines to cursorText and, at the top level, adds the paths
		/// to draw. It returns false if any need cannot be reached, either directly or through a
		/// supplier that itself lacks crew or ammo. Nested calls (indent above zero) check a
		/// supplier's own needs; they add no paths and report only failures. It returns true when
		/// the nearest-path setting is off.
		/// </summary>
		protected bool GetCrewPathInfo(Ship ship, PartInfo part, List<ValueTuple<List<IntVector2>,CappedLine>> paths, StringBuilder cursorText, Func<PartInfo, ID<PartToggleGuiRules>, int> getToggleMode, ShipUpdateInfo? sui = null, int indent = 0) {
            if (ship == null)
                throw new ArgumentNullException(nameof(ship));
            if (paths == null)
                throw new ArgumentNullException(nameof(paths));
            if (cursorText == null)
                throw new ArgumentNullException(nameof(cursorText));
            
            if (!Settings.BuildShowNearestPaths)
				return true;

			bool requiresCrew = false;
            // A set, so an ammo type used by several components is checked once.
            using var requiresAmmo = TempHashSet<ID<AmmoRules>>.Alloc();

			void CheckComponents(IEnumerable<PartComponentRules> components) {
				foreach (var c in components) {
					switch (c) {
						case PartCrewRules:
						case AmmoStorageRules { SuppliesAmmo: true }:
							requiresCrew = true;
							break;
						case AmmoConsumerRules ammo:
							requiresAmmo.Add(ammo.AmmoType);
							break;
						// A toggled component group counts only when it is included in blueprints
						// and its blueprint toggle is on for this part; its components are then
						// checked the same way.
						case PartToggledComponentsRules toggleRules when toggleRules.IncludeInBlueprints && toggleRules.IsBlueprintToggleOn(part.Rules, id => getToggleMode(part, id)):
							CheckComponents(toggleRules.Components);
							break;
					}
				}
			}
			
			CheckComponents(part.Rules.Components);

			// Created lazily and shared by the crew lookup and every ammo lookup.
			BlueprintPathfinder? pathfinder = null;
			bool firstCursorText = true;
			// Builds indent-1 transparent marks and then one visible mark. For example, indent 2
			// gives one transparent mark and one visible mark, and indent 0 gives an empty string.
			string indentText() {
				using TempStringBuilder ind = TempStringBuilder.Alloc(out var textBuilder);
				for (int i = 0; i < indent; i++) {
					if (i < indent - 1) {
						textBuilder.Append(Strings.GetText("BuildBox/IndentTransparent"));
					} else {
						textBuilder.Append(Strings.GetText("BuildBox/Indent"));
					}
				}
				return textBuilder.ToString();
			}

			void appendCursorText(string text) {
				// The first top-level line gets a small spacer, with an extra line break when
				// cursorText already holds text.
				if (firstCursorText && indent == 0) {
					if(cursorText.Length == 0)
						cursorText.Append("<s8> \n</s8>" + text);
					else
						cursorText.Append("<s8>\n \n</s8>" + text);
					firstCursorText = false;
				} else {
					cursorText.Append("\n" + text);
				}
			}

			string textbuilder = indentText();
			string text;
			bool isValid = true;
			
			if (requiresCrew) {
				pathfinder = new BlueprintPathfinder(ship, sui);
				List<IntVector2> path = new List<IntVector2>();
				float nearestCrew = pathfinder.GetPathToNearestCrewSource(part, path);
				// An infinite distance means no crew source can be reached.
				if(float.IsPositiveInfinity(nearestCrew)) {
					text = textbuilder + Strings.GetText("BuildBox/NoCrewAccess");
					appendCursorText(text);
					isValid = false;
				} else if (indent == 0) {
					paths.Add((path, Rules.CrewPathLine));
					// Shows path.Count - 1, so a 5-cell path reads 4.
					text = textbuilder + Strings.FormatText("BuildBox/NearestCrewFmt", path.Count - 1);
					appendCursorText(text);
				}
			}
			foreach (var ammoId in requiresAmmo) {
				pathfinder ??= new BlueprintPathfinder(ship, sui);
				var ammoRules = GameApp.Rules.GetAmmoRules(ammoId);
                string ammoName = (ammoRules.PluralNameKey ?? ammoRules.NameKey).Text;
				List<IntVector2> path = new List<IntVector2>();
				float nearestAmmo = pathfinder.GetPathToNearestAmmoSupplier(part, ammoId, getToggleMode, path);
				
				if (float.IsPositiveInfinity(nearestAmmo)) {
					text = textbuilder + Strings.FormatText("BuildBox/NoAmmoAccessFmt", ammoName);
					appendCursorText(text);
					isValid = false;
				} else {
					// The last path cell is taken as the supplier. The pending update's view is
					// used when present, so parts not yet applied are found.
					PartInfo neighbor = sui?.GetCurrentBlueprintPartAtCell(path[^1]) ?? ship.BlueprintParts[path[^1]];
					using var cursorTextBuilder = TempStringBuilder.Alloc(out var neighborCursorText);
					// The supplier's needs are checked one indent deeper. Its lines go into a
					// separate builder and are appended after this line, so nested lines appear
					// under the ammo line.
					bool pathIsValid = GetCrewPathInfo(ship, neighbor, paths, neighborCursorText, getToggleMode, sui, indent+1);
					if (indent == 0) {
						if (pathIsValid) {
							paths.Add((path, Rules.CrewPathLine));
						} else {
							// At the top level, a supplier with its own unmet needs draws this
							// path with the warning line.
							paths.Add((path, Rules.CrewPathWarningLine));
						}
					}
					if (!pathIsValid) {
						text = textbuilder + Strings.FormatText("BuildBox/NearestAmmoWarningFmt", ammoName, path.Count - 1);
						appendCursorText(text);
					} else if (indent == 0) {
						text = textbuilder + Strings.FormatText("BuildBox/NearestAmmoFmt", ammoName, path.Count - 1);
						appendCursorText(text);
					}
					cursorText.Append(neighborCursorText);
					if (!pathIsValid) {
						isValid = false;
					}
				}
			}

			return isValid;
		}

		protected static int GetToggleMode(Ship ship, PartInfo part, ID<PartToggleGuiRules> id) {
			var metadataKey = (new PartSaveData(part), id);
			bool inMetadataDict = ship.Metadata.PartUIToggleStates.TryGetValue(metadataKey, out int mode);
			// Uses the toggle state saved in the ship metadata for this part and toggle, or the
			// rules default when none is saved.
			return inMetadataDict ? mode : part.Rules.UIToggleComponentsByID[id].Default;
		}

		/// <summary>
		/// Collects every part that receives this provider's buff. It follows providers on those
		/// receivers that chain from this buff type, so a chain lists every part it reaches. A
		/// (part, type, value) tuple already in the list is skipped, which also stops a chain from
		/// walking the same receiver twice.
		/// </summary>
		protected static void GetBuffReceiversRecursive(Ship ship, BlueprintPartBuffProvider buffProvider, List<ValueTuple<BlueprintPart, BuffType, float>> receivers) {
            var buffType = buffProvider.Rules.BuffType;
			var buffManager = ship.BlueprintParts.GetBuffManager(buffType);
			using var foundReceivers = TempList<ValueTuple<BlueprintPart, float>>.Alloc();
			buffManager.GetBuffReceivers(buffProvider, foundReceivers);
			foreach ((var receiverPart, float buffValue) in foundReceivers) {
				var receiver = new ValueTuple<BlueprintPart, BuffType, float>(receiverPart, buffType, buffValue);
				if (receivers.Contains(receiver))
					continue;
				receivers.Add(receiver);
				foreach (var partBuffProvider in receiverPart.Components.OfType<BlueprintPartBuffProvider>()) {
					if (partBuffProvider.Rules.ChainsFromBuffType == buffType)
						GetBuffReceiversRecursive(ship, partBuffProvider, receivers);
				}
			}
		}

		/// <summary>
		/// Returns the value of buffType on the part as the buff manager reports it, and adds every
		/// provider to the list, including those reached through ChainsFromBuffType. The chained
		/// calls only add providers, and their values are discarded. The list also serves as the
		/// visited set, so each provider is expanded once.
		/// </summary>
		protected static float? GetBuffValueAndProvidersRecursive(Ship ship, BlueprintPart part, BuffType buffType, List<BlueprintPartBuffProvider> providers) {
			var buffManager = ship.BlueprintParts.GetBuffManager(buffType);
			using var usedProviders = TempList<BlueprintPartBuffProvider>.Alloc();
			var buffValue = buffManager.GetBuffProviders(part, usedProviders);
			foreach (var provider in usedProviders) {
				if (!providers.Contains(provider)) {
					providers.Add(provider);
					if (provider.Rules.ChainsFromBuffType != null)
						GetBuffValueAndProvidersRecursive(ship, provider.Part, provider.Rules.ChainsFromBuffType, providers);
				}
			}
			return buffValue;
		}

		private void RenderCrewPath(CappedLine lineType) {
			// A copy of the line type is cached in the rules. When the requested type differs, the
			// old copy is disposed and a new one is made, so alternating normal and warning paths
			// rebuilds the copy each time.
			CappedLine oldLineType = Rules.LastCrewPathLine;
			var plotter = Sim.BuildCrewPathPlotter;
			if (oldLineType != lineType) {
				oldLineType?.Dispose();
				Rules.LastCrewPathLine = oldLineType = lineType.CreateCopy();
			}
            oldLineType.BeginRendering();
			float length = 0f;
			Halfling.Geometry.Segment seg = plotter.Plot();
			// Only the first segment is drawn with a begin cap, so the path reads as one
			// continuous line. Later invalid segments are skipped.
			AddSegment(seg, true);
			while (!plotter.IsFinished) {
				seg = plotter.Plot();
				if (seg.IsValid) {
					AddSegment(seg, false);
                }
			}
            oldLineType.EndRendering();
			void AddSegment(Segment seg, bool drawBeginCap) {
				length += seg.Length;
				float ortho = Mathx.Sqrt(Sim.Camera.UniformScale);
				// The running length carries the texture offset along the whole path, and
				// subtracting clock time times the speed makes the pattern move. Both terms are
				// scaled by the same square root of the camera scale that sets the width.
				oldLineType.Draw(seg.Point1, seg.Point2, Color.White, 0, ortho, -length - (float)App.Clock.Time * Rules.CrewPathLineUSpeed * ortho, true, drawBeginCap, true);
			}
		}
	}
}
