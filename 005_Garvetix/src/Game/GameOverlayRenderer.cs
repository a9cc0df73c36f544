/*
 * Draws the selection, command, targeting and blueprint visuals around ships, in screen or world
 * space, on top of or beneath the main scene. The constructor subscribes three handlers:
 * OnBeforeDraw eases the background dim, OnDrawUnderlays draws beneath the scene and
 * OnDrawOverlays draws above it. The Show and Dim switches only set targets; each frame the
 * matching opacity is moved toward 0 or 1, and the draw helpers and GetShipColorFactor read those
 * opacities. Shape renderers and nine slices held by Rules are shared, so every helper that scales
 * a thickness puts the old value back after drawing. Four counters are bumped at fixed points in
 * the two passes, and the Until methods hand out tasks tied to them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Async;
using Halfling.Collections;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Timing;
using Halfling.Scene2D;
using Halfling.Geometry;
using static Halfling.App;
using static Halfling.Mathx;
using Halfling.Gui;
using Garvetix.Ships;
using Garvetix.Input;
using Garvetix.Ships.Parts;

namespace Garvetix.Game
{
	class GameOverlayRenderer
	{
		public GameRoot Game { get; }
		/// <summary>
		/// Overlay settings are read through the game's rules on every access, so a change to
		/// Game.Rules takes effect on the next frame.
		/// </summary>
		public OverlayRules Rules { get { return Game.Rules.Overlays; } }

		/// <summary>
		/// Target switch for the prohibited-zone fade; ProhibitedZoneOpacity follows it over
		/// Rules.BlueprintTransitionDuration.
		/// </summary>
		public bool ShowProhibitedZones
		{
			get;
			set;
		}
		public float ProhibitedZoneOpacity { get; private set; }

		public bool ShowBlueprints
		{
			get;
			set;
		}
		/// <summary>
		/// Runs from 0 (live view) to 1 (blueprint view). It is advanced only in OnDrawOverlays, so
		/// the underlay pass of the same frame sees the previous frame's value.
		/// </summary>
		public float BlueprintOpacity
		{
			get;
			private set;
		}

		public bool ShowRedprints
		{
			get;
			set;
		}
		public float RedprintOpacity { get; private set; }

		public bool ShowShipGrid
		{
			get;
			set;
		}
		public float ShipGridOpacity { get; private set; }

		/// <summary>
		/// Target switch for BackgroundDimFactor, which OnBeforeDraw eases so GetShipColorFactor
		/// can darken unselected ships.
		/// </summary>
		public bool DimBackground
		{
			get;
			set;
		}
		public float BackgroundDimFactor { get; private set; }

		/// <summary>
		/// Added to every circle radius so rings sit just outside the ship's bounding circle rather
		/// than on its edge.
		/// </summary>
		const float SELECTION_CIRCLE_INFLATE = 1;

		/// <summary>
		/// Shared, reused text renderers: their Rect and Text are overwritten before each draw
		/// instead of creating a renderer per label.
		/// </summary>
		readonly TextRenderer _shipNameText;
		readonly TextRenderer _partControlGroupsText;

		/// <summary>
		/// Counters bumped just before and just after the selection state draws its underlay; they
		/// back the Until methods below.
		/// </summary>
		readonly CountingIntTaskManager<object> _beforeDrawUnderlaysTasks = new CountingIntTaskManager<object>();
		readonly CountingIntTaskManager<object> _afterDrawUnderlaysTasks = new CountingIntTaskManager<object>();

		/// <summary>
		/// The overlay pair is bumped at the start of OnDrawOverlays and after the redprints,
		/// before the selection state draws its overlay.
		/// </summary>
		readonly CountingIntTaskManager<object> _beforeDrawOverlaysTasks = new CountingIntTaskManager<object>();
		readonly CountingIntTaskManager<object> _afterDrawOverlaysTasks = new CountingIntTaskManager<object>();

		public GameOverlayRenderer(GameRoot game)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));

			Game = game;

			// Ship-name label: XML formatting is on so the mouseover text may carry markup, and
			// clipping is off because its rect has zero size.
			_shipNameText = new TextRenderer("", IntRect.Zero, PerformanceMode.Fastest)
			{
				HAlignment = HAlignment.Center,
				VAlignment = VAlignment.Top,
				Clip = false,
				UseOrthographicTransforms = true,
				XmlFormatting = true,
			};
			// Control-group label: its rect is given zero height at the health bar's top edge with
			// bottom alignment, so the text sits just above the bar on a half-transparent black
			// backing.
			_partControlGroupsText = new TextRenderer("", IntRect.Zero, PerformanceMode.Fastest)
			{
				HAlignment = HAlignment.Center,
				VAlignment = VAlignment.Bottom,
				Clip = false,
				UseOrthographicTransforms = false,
				BackgroundColor = new Color(0, 0, 0, 0.5f),
				FontStyle = System.Drawing.FontStyle.Bold,
			};

			// These subscriptions are what make the renderer draw at all; once constructed it
			// draws whenever the game raises these events.
			Game.BeforeDraw += OnBeforeDraw;
			Game.Rendering.UnderlayHook.AfterDraw += OnDrawUnderlays;
			Game.Rendering.OverlayHook.AfterDraw += OnDrawOverlays;
		}

		/// <summary>
		/// Draws a black-bordered damage bar in screen space just above the part's selection rect,
		/// with optional key bindings for the part's control groups. It is called from the hover
		/// and part-selection paths.
		/// </summary>
		public void DrawHealthBarFor(Part part, bool drawControlGroups = false)
		{
			if (part == null)
				throw new ArgumentNullException(nameof(part));

			// The selection rect is turned from ship space to world space and then to screen
			// space, and the bar is anchored at the top centre of that screen rect.
			var screenPart = part.Ship.TransformShapeToWorld(part.SelectionRect);
			var arrowLoc = Game.Viewport.TransformScreenShapeFromWorld(screenPart);
			var arrowTopCenter = new Vector2D(arrowLoc.X + arrowLoc.Width / 2, arrowLoc.Top);

			var value = part.DamageFraction;

			// The bar scales with the inverse square root of the camera scale, so it shrinks more
			// slowly than the world as the camera scale grows: a UniformScale of 4 gives Magic 0.5
			// and a 24 by 5 bar before UI scaling.
			var Magic = (float)Math.Pow(1 / Game.Camera.UniformScale, 0.5);
			float WIDTH = 48 * Magic;
			float HEIGHT = 10 * Magic;
			float BORDER = 1;
			// Centring the rect half a bar height above the anchor puts the bar's bottom edge on
			// the top of the part's rect.
			var r = Rect.CenteredOn(arrowTopCenter - new Vector2D(0, HEIGHT / 2 * GuiRoot.GlobalUIScale), new Vector2D(WIDTH, HEIGHT) * GuiRoot.GlobalUIScale);
			var seg = new Quad(r, Color.Black);
			// The fill is inset by the border on each side, and then only its width is cut to the
			// health left: at 0.25 damage it keeps three quarters of the inner width.
			var r2 = r.Inflate(-BORDER * GuiRoot.GlobalUIScale, -BORDER * GuiRoot.GlobalUIScale);
			r2.Width *= 1 - value;

			// This is the number of health blocks a full bar shows; the UV width below repeats the
			// block sprite that many times, scaled by the health left.
			var blockCount = part.Rules.MaxHealth / Rules.HealthBarHPPerBlock;

			// For example, MaxHealth 100 with 20 HP per block gives 5 blocks, and 0.4 damage gives
			// a UV width of 3, so three blocks show. The small horizontal inset of the UV trims
			// the sprite at both ends.
			var uv = new Rect(0, 0, (1 - value) * blockCount, 1).Inflate(-0.05f, 0);
			// Red rises from 0 at no damage to 1 at half damage, while green is at least 1 up to
			// half damage and falls to 0 at full damage, so the fill goes green, then yellow, then
			// red.
			var fillColor = new Color(Mathx.InverseLerp(0, 0.5f, value), Mathx.InverseLerp(1, 0.5f, value), 0);
			var quad = new Quad(r2, fillColor, uv);

			using (Graphics.PushTransform())
			{
				// The anchor is already in screen pixels, so the world transform is swapped for an
				// orthographic one; the using block restores the previous transform.
				Graphics.Transform = Matrix.ProjectionOrthographic(Graphics, 1);

				// The border quad is drawn untextured before the textured fill is drawn over it.
				Graphics.SetToMaterial(null);
				Graphics.Draw(ref seg);
				Graphics.SetToMaterial(Rules.HealthBarBlockSprite);
				Graphics.Draw(ref quad);

				if (drawControlGroups)
				{
					using (var sb = TempStringBuilder.Alloc())
					{
						// For each group index the part belongs to, the primary binding is used,
						// or the secondary if there is no primary. Groups with neither are left
						// out, giving text like " A, B " with one pad space at each end.
						for (int i = 0; i < Parts.ControlGroups.ControlGroupCount; i++)
						{
							if (part.ControlGroups.Contains(i))
							{
								var input = Inputs.ControlGroups.SelectPartGroup[i].Primary ?? Inputs.ControlGroups.SelectPartGroup[i].Secondary;
								if (input != null)
								{
									if (sb.Length > 0)
									{
										sb.Append($", {input}");
									}
									else
									{
										sb.Append($" {input}");
									}
								}
							}
						}

						if (sb.Length > 0)
						{
							sb.Append(" ");
							_partControlGroupsText.Text = sb.ToString();
							// A zero-height rect on the bar's top edge, with bottom alignment,
							// lays the text out upward from that edge.
							_partControlGroupsText.Rect = IntRect.FromEdges
							((int)r.Left, (int)r.Top, (int)r.Right, (int)r.Top); // Less expensive method of drawing text above selection marker
							_partControlGroupsText.FontScale = GuiRoot.GlobalUIScale;
							_partControlGroupsText.Draw();
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the tint for a ship: a selected ship darkens only as the blueprint view fades
		/// in, while an unselected one uses whichever of blueprint opacity or background dim is
		/// larger. With blueprint 0.3 and dim 0.8, an unselected ship is tinted 80% toward
		/// ShipDarkenColor.
		/// </summary>
		public Color GetShipColorFactor(Ship ship)
		{
			var factor = BlueprintOpacity; // 0 = live, 1 = blueprint
			if (!ship.IsSelected)
				factor = Math.Max(factor, BackgroundDimFactor);
			return Color.Lerp(Color.White, Rules.ShipDarkenColor, factor);
		}

		/// <summary>
		/// The task comes from the counter bumped in OnDrawUnderlays just before the selection
		/// state's underlay, and count is handed on to the counter's manager as given.
		/// </summary>
		public Task UntilBeforeDrawUnderlays(int count = 1)
		{
			return _beforeDrawUnderlaysTasks.CreateTask(count);
		}

		/// <summary>
		/// Paired with the counter bumped at the very end of OnDrawUnderlays, after prohibited
		/// zones.
		/// </summary>
		public Task UntilAfterDrawUnderlays(int count = 1)
		{
			return _afterDrawUnderlaysTasks.CreateTask(count);
		}

		/// <summary>
		/// Paired with the counter bumped at the start of OnDrawOverlays, before any overlay is
		/// drawn.
		/// </summary>
		public Task UntilBeforeDrawOverlays(int count = 1)
		{
			return _beforeDrawOverlaysTasks.CreateTask(count);
		}

		/// <summary>
		/// Paired with the counter bumped after blueprints and redprints but before the selection
		/// state's overlay.
		/// </summary>
		public Task UntilAfterDrawOverlays(int count = 1)
		{
			return _afterDrawOverlaysTasks.CreateTask(count);
		}

		/// <summary>
		/// Runs before the scene draws, so ship tints read through GetShipColorFactor use this
		/// frame's dim value.
		/// </summary>
		void OnBeforeDraw(object sender, DrawEventArgs e)
		{
			if (DimBackground)
			{
				// The step passed is DeltaTime divided by the duration: at 60 frames per second
				// with a 0.5 second duration each frame passes 1/30, so a full fade takes about 30
				// frames.
				BackgroundDimFactor = (BackgroundDimFactor).MoveToward(1, App.Clock.DeltaTime / Rules.BackgroundTransitionDuration);
			}
			else
			{
				BackgroundDimFactor = (BackgroundDimFactor).MoveToward(0, App.Clock.DeltaTime / Rules.BackgroundTransitionDuration);
			}
		}

		/// <summary>
		/// Draws beneath the scene in this order: grid, selection-state underlay, command paths,
		/// ship rings, context circle, name label, then prohibited zones. Later items draw over
		/// earlier ones.
		/// </summary>
		void OnDrawUnderlays(object sender, DrawEventArgs e)
		{
			// With the root widget inactive the whole pass is skipped. The grid and
			// prohibited-zone fades then stop advancing, and the underlay counters are not bumped.
			if (!Game.Gui.RootWidget.WidgetActive)
				return;

			// Grid
			if (ShowShipGrid)
			{
				ShipGridOpacity = ShipGridOpacity.MoveToward(1, App.Clock.DeltaTime / Rules.GridTransitionDuration);
			}
			else
			{
				ShipGridOpacity = ShipGridOpacity.MoveToward(0, App.Clock.DeltaTime / Rules.GridTransitionDuration);
			}

			// The grid keeps drawing while it fades out and stops only once its opacity reaches
			// exactly 0.
			if (ShipGridOpacity > 0f)
			{
				DrawSelectedShipGrid();
			}

			// GameState underlays
			_beforeDrawUnderlaysTasks.Increment();

			var selState = Game.Gui.GetSelectionState();
			if (selState != null)
			{
				selState.DrawUnderlay();
			}

			bool showSelected, appendMode, widgetMode, focusMode;
			// Read once here and shared by the helpers, so they all work from one input state in
			// this pass.
			Game.PlayerInput.GetPlayerInputState(out showSelected, out appendMode, out widgetMode, out focusMode);

			if (Game.PlayerInput.IsPlayerControlEnabled)
				DrawSelectedCommandUnderlays(showSelected, appendMode, widgetMode, focusMode);

			// Drawn even when player control is off; that case picks the uncontrollable circle
			// styles.
			DrawShipSelectionCircles(showSelected, focusMode);

			if (!focusMode)
				DrawContextCircle();

			DrawShipMouseoverUnderlays();

			// Prohibited zones are drawn here, under the ship, only until the blueprint view is
			// fully in; from then on OnDrawOverlays draws them above. When both passes run in a
			// frame they see the same BlueprintOpacity, so only one of them moves this fade.
			if (BlueprintOpacity < 1)
			{
				if (ShowProhibitedZones)
				{
					ProhibitedZoneOpacity = ProhibitedZoneOpacity.MoveToward(1, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
				}
				else
				{
					ProhibitedZoneOpacity = ProhibitedZoneOpacity.MoveToward(0, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
				}

				if (ProhibitedZoneOpacity > 0f)
				{
					Game.PlayerInput.GetSingleSelectedShip()?.BlueprintRenderer.DrawProhibitedZones(ProhibitedZoneOpacity);
				}
			}

			_afterDrawUnderlaysTasks.Increment();
		}

		/// <summary>
		/// Draws the cell grid of the single selected ship in the ship's own space, so it moves and
		/// turns with the ship; nothing is drawn when zero or several ships are selected.
		/// </summary>
		void DrawSelectedShipGrid()
		{
			var selectedShip = Game.PlayerInput.GetSingleSelectedShip();
			if (selectedShip == null)
				return;

			var ship = selectedShip;
			var borders = ship.Rules.MaxBorders;

			// The grid colour slides from the live colour to the blueprint colour with the
			// blueprint fade, and its alpha is scaled by the grid's own fade.
			var color = Color.Lerp(Rules.ShipGridLiveModeColor, Rules.ShipGridBlueprintModeColor, BlueprintOpacity);
			color.A *= ShipGridOpacity;

			using (Graphics.PushTransformMultiply(ship.WorldTransform))
			{
				Graphics.SetToMaterial(null);

				// Vertical lines
				for (int x = borders.Left; x <= borders.Right; x++)
				{
					var a = new Vector2D(x, borders.Top);
					var b = new Vector2D(x, borders.Bottom);
					var seg = new Seg(new Segment(a, b), color);
					Graphics.Draw(ref seg);
				}

				// Horizontal lines
				for (int y = borders.Top; y <= borders.Bottom; y++)
				{
					var a = new Vector2D(borders.Left, y);
					var b = new Vector2D(borders.Right, y);
					var seg = new Seg(new Segment(a, b), color);
					Graphics.Draw(ref seg);
				}
			}
		}

		/// <summary>
		/// Draws command paths under the scene, first for commandable ships in the selection rect
		/// and then for the selected ships; DrawSelectedCommandOverlays repeats the same choices
		/// for the layer above.
		/// </summary>
		void DrawSelectedCommandUnderlays(bool showSelected, bool appendMode, bool widgetMode, bool focusMode)
		{
			var uniformScale = Game.Camera.UniformScale;
			var pixelToWorldScale = Game.PixelToWorldScale;

			// The rect-ship pass is skipped in focus mode and when the rect holds parts of the one
			// selected ship, because that drag picks parts rather than ships.
			if (!focusMode && !(Game.PlayerInput.SelectedShips.Count == 1 && Game.PlayerInput.HasPartsInSelectionRect(
						Game.PlayerInput.SelectedShips.GetAnyItem<Ship>())))
			{
				using (var ships = TempList<Ship>.Alloc())
				{
					Game.PlayerInput.GetCommandableShipsInSelectionRect(ships);
					foreach (var ship in ships)
					{
						// Selected ships are left out here because the second block draws them,
						// possibly with a pending command.
						if (showSelected && Game.PlayerInput.SelectedShips.Contains(ship))
							continue;

						ship.Commands.DrawCommandUnderlays(Game.WorldMouseLoc, uniformScale, pixelToWorldScale, widgetMode);
					}
				}
			}

			// Selected ships' commands show only while no parts are selected.
			if (showSelected && Game.PlayerInput.SelectedShips.Count > 0 && Game.PlayerInput.SelectedParts.Count == 0)
			{
				foreach (var ship in Game.PlayerInput.CommandableSelectedShips)
				{
					Command pendingCommand;
					if (Game.PlayerInput.PendingCommands.TryGetValue(ship, out pendingCommand))
					{
						// In append mode the queued commands are drawn and the pending one starts
						// from where the queue ends. Otherwise the pending command alone is drawn
						// from the ship's centre, with isSimulated set from widgetMode rather than
						// false.
						if (appendMode)
						{
							ship.Commands.DrawCommandUnderlays(Game.WorldMouseLoc, uniformScale, pixelToWorldScale, widgetMode);
							pendingCommand.DrawUnderlay(ship.Commands.NextCommandOrigin, Game.WorldMouseLoc, 
							                           Game.Camera.UniformScale, pixelToWorldScale, isSimulated: false, enabled: true);
						}
						else
						{
							pendingCommand.DrawUnderlay(ship.WorldCenter, Game.WorldMouseLoc, 
							                           Game.Camera.UniformScale, pixelToWorldScale, widgetMode, true);
						}
					}
					else
					{
						ship.Commands.DrawCommandUnderlays(Game.WorldMouseLoc, uniformScale, pixelToWorldScale, widgetMode);
					}
				}
			}
		}

		/// <summary>
		/// Draws rings around selected ships, then tentative or focus rings around the ships the
		/// selection rect or cursor would pick.
		/// </summary>
		void DrawShipSelectionCircles(bool showSelected, bool focusMode)
		{
			// Draw the selection circles around selected Ships
			if (showSelected
			    && ShipGridOpacity < 1
			    && Game.PlayerInput.SelectedParts.Count == 0)
			{
				// Rings fade out as the grid fades in and are skipped once the grid is fully
				// shown; they are also hidden while any part is selected.
				var additiveColorFactor = new Color(1, 1, 1, 1 - ShipGridOpacity);

				foreach (var ship in Game.PlayerInput.SelectedShips)
				{
					var shipExists = ship.Exists;
					if (shipExists)
					{
						// The bounds are in ship space: they are widened to include blueprint and
						// destroyed parts when those views are on, and only the centre is then
						// moved to world space.
						var shipBounds = ship.Parts.BoundingCircle.Value;

						if (ShowBlueprints && ship.BlueprintParts.Count > 0)
						{
							shipBounds = Circle.BoundCircles(shipBounds, ship.BlueprintParts.BoundingCircle.Value);
						}

						if (ShowRedprints && ship.DestroyedParts.Count > 0)
						{
							shipBounds = Circle.BoundCircles(shipBounds, ship.DestroyedParts.BoundingCircle.Value);	
						}

						var shapeRenderer = ship.Commands.CanReceiveCommandsFromLocalPlayer && Game.PlayerInput.IsPlayerControlEnabled
							? Rules.SelectedShipCircle
							: Rules.SelectedUncontrollableShipCircle;

						// The ring comes from shared rules, so its thickness is scaled by the
						// camera for this draw and restored afterwards; without the restore each
						// draw would compound the scale.
						var t = shapeRenderer.Thickness;
						shapeRenderer.InnerRadius = shipBounds.Radius + SELECTION_CIRCLE_INFLATE;
						shapeRenderer.Thickness *= Game.Camera.UniformScale;
						shapeRenderer.Draw(Graphics, ship.TransformPointToWorld(shipBounds.Center), additiveColorFactor);
						shapeRenderer.Thickness = t;
					}
				}
			}

			// Selection rect circles
			using (var shipList = TempList<Ship>.Alloc())
			{
				Game.PlayerInput.GetShipsInSelectionRect(shipList, focusMode);
				if (focusMode)
				{
					// When the camera is already focused on the only ship in the rect, the ring is
					// dropped so that DrawPartSelectionBoxes can show that ship's parts instead.
					if (shipList.Count != 1 || !Game.Camera.ViewController.IsFocusedOnLinkKey(shipList[0]))
					{
						foreach (var ship in shipList)
						{
							var t = Rules.FocusShipCircle.Thickness;
							Rules.FocusShipCircle.InnerRadius = ship.Parts.BoundingRadius + SELECTION_CIRCLE_INFLATE;
							Rules.FocusShipCircle.Thickness *= Game.Camera.UniformScale;
							Rules.FocusShipCircle.Draw(Graphics, ship.WorldCenter, Color.White);
							Rules.FocusShipCircle.Thickness = t;
						}
					}
				}
				else
				{
					// When the rect covers only the single selected ship, its parts are being
					// picked, so no ship ring is drawn.
					if (shipList.Count != 1 || shipList[0] != Game.PlayerInput.GetSingleSelectedShip())
					{
						foreach (var ship in shipList)
						{
							// A click with a zero-size rect over an enemy of any selected ship
							// draws no tentative ring here.
							if (!(Game.PlayerInput.WorldSelectionRect.Value.Size == Vector2D.Zero && Game.PlayerInput.SelectedShips.Any(s => s.IsEnemiesWith(ship))))
							{
								if (showSelected && Game.PlayerInput.SelectedShips.Contains(ship))
									continue;

								var shapeRenderer = ship.Commands.CanReceiveCommandsFromLocalPlayer && Game.PlayerInput.IsPlayerControlEnabled
														? Rules.TentativeShipCircle
														: Rules.TentativeUncontrollableShipCircle;
								var t = shapeRenderer.Thickness;
								shapeRenderer.InnerRadius = ship.Parts.BoundingRadius + SELECTION_CIRCLE_INFLATE;
								shapeRenderer.Thickness *= Game.Camera.UniformScale;
								shapeRenderer.Draw(Graphics, ship.WorldCenter, Color.White);
								shapeRenderer.Thickness = t;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Called from the overlay pass: it draws boxes for selected parts, then for parts under
		/// the selection rect, and it sets a health bar and tooltip when exactly one part is under
		/// the rect.
		/// </summary>
		void DrawPartSelectionBoxes(bool showSelected, bool appendMode, bool focusMode)
		{
			// Part selection rect boxes
			using (var shipList = TempList<Ship>.Alloc())
			{
				Game.PlayerInput.GetShipsInSelectionRect(shipList, focusMode);

				// Boxes for selected parts follow the same grid fade as the ship rings, and are
				// shown only when Inputs.Game.Selection is off or append mode is on.
				if (showSelected
				    && ShipGridOpacity < 1
				    && (!Inputs.Game.Selection || appendMode))
				{
					var additiveColorFactor = new Color(1, 1, 1, 1 - ShipGridOpacity);

					foreach (var part in Game.PlayerInput.SelectedParts)
					{
						if (part.Ship?.Exists == true)
						{
							// Boxes are centred on the part's world centre and rotated by the
							// ship's rotation, so they line up with rotated ships.
							var box = Rect.CenteredOn(part.WorldCenter, part.SelectionSize);
							if (part.Ship.Commands.CanReceiveCommandsFromLocalPlayer)
							{
								Rules.SelectedPartNineSlice.Draw(box, part.Ship.Rotation, additiveColorFactor, 0, 1);
							}
							else
							{
								Rules.SelectedUncontrollablePartNineSlice.Draw(box, part.Ship.Rotation, additiveColorFactor, 0, 1);
							}
						}
					}
				}

				if (focusMode)
				{
					// Focus-mode part boxes appear only once the camera is focused on the single
					// ship under the rect.
					if (shipList.Count == 1 && Game.Camera.ViewController.IsFocusedOnLinkKey(shipList[0]))
					{
						using (var partList = TempList<Part>.Alloc())
						{
							Game.PlayerInput.GetPartsInSelectionRect(shipList[0], partList);
							foreach (var part in partList)
							{
								var box = Rect.CenteredOn(part.WorldCenter, part.SelectionSize);
								Rules.FocusPartNineSlice.Draw(box, part.Ship.Rotation, Color.White, 0, 1);
							}

							// A single hovered part gets a health bar and becomes the tooltip
							// object, but not while Inputs.Game.Selection is on.
							if (!Inputs.Game.Selection && partList.Count == 1)
							{
								DrawHealthBarFor(partList[0]);
								Game.Gui.GameObjectForToolTip = partList[0];
							}
						}
					}
				}
				else
				{
					var ship = Game.PlayerInput.GetSingleSelectedShip();
					if (shipList.Count == 1 && shipList[0] == ship)
					{
						using (var partList = TempList<Part>.Alloc())
						{
							Game.PlayerInput.GetPartsInSelectionRect(ship, partList);
							foreach (var part in partList)
							{
								// Parts already selected keep their selected box and do not also
								// get a tentative one.
								if (showSelected && Game.PlayerInput.SelectedParts.Contains(part))
									continue;

								var box = Rect.CenteredOn(part.WorldCenter, part.SelectionSize);
								if (ship.Commands.CanReceiveCommandsFromLocalPlayer)
								{
									Rules.TentativePartNineSlice.Draw(box, part.Ship.Rotation, Color.White, 0, 1);
								}
								else
								{
									Rules.TentativeUncontrollablePartNineSlice.Draw(box, part.Ship.Rotation, Color.White, 0, 1);
								}
							}

							if (!Inputs.Game.Selection && partList.Count == 1)
							{
								// Outside focus mode the bar also lists the part's control-group
								// bindings.
								DrawHealthBarFor(partList[0], true);
								Game.Gui.GameObjectForToolTip = partList[0];
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Draws an attack ring around the ship the cursor command would target, but only with
		/// player control on, no parts selected and the command context naming a ship.
		/// </summary>
		void DrawContextCircle()
		{
			if (!Game.PlayerInput.IsPlayerControlEnabled)
				return;

			if (Game.PlayerInput.SelectedParts.Count > 0)
				return;

			var context = Game.PlayerInput.GetCommandContext();
			
			var shipContext = context as CommandContext.ShipContext;
			if (shipContext != null)
			{
				var ship = shipContext.Target;

				var t = Rules.TentativeAttackCommandCircle.Thickness;
				Rules.TentativeAttackCommandCircle.InnerRadius = ship.Parts.BoundingRadius + SELECTION_CIRCLE_INFLATE;
				Rules.TentativeAttackCommandCircle.Thickness *= Game.Camera.UniformScale;
				Rules.TentativeAttackCommandCircle.Draw(Graphics, ship.WorldCenter, Color.White);
				Rules.TentativeAttackCommandCircle.Thickness = t;
			}
		}

		/// <summary>
		/// Draws the ship name label over the hovered ship; it returns early when no ship is
		/// hovered or the ship has a null or empty name.
		/// </summary>
		void DrawShipMouseoverUnderlays()
		{
			var underCursor = Game.PlayerInput.GetShipUnderCursor();

			if (String.IsNullOrEmpty(underCursor?.Metadata.ShipName))
				return;

			// The offset of one radius plus the inflate is turned by the camera rotation before
			// being added to the centre, so the label stays at the same screen side of the ship
			// however the camera turns.
			Vector2D topLabelNonFlipped = underCursor.WorldCenter + new Vector2D(0, underCursor.Parts.BoundingRadius + SELECTION_CIRCLE_INFLATE).RotateAroundOrigin((float)Game.Camera.Rotation);
			var viewPoint = (IntVector2D)Game.Viewport.TransformScreenPointFromWorld(topLabelNonFlipped);

			_shipNameText.Rect = new IntRect(viewPoint, IntVector2D.Zero);
			// The name check above only gates the label; its text comes from the game mode and may
			// differ from the name.
			_shipNameText.Text = Game.Mode.GetShipMouseOverText(underCursor);
			_shipNameText.FontScale = GuiRoot.GlobalUIScale;

			_shipNameText.Draw();
		}

		/// <summary>
		/// Draws above the scene: command visuals and the selection rect when player control is on,
		/// then prohibited zones, blueprints and redprints, and last the selection state's overlay.
		/// </summary>
		void OnDrawOverlays(object sender, DrawEventArgs e)
		{
			if (!Game.Gui.RootWidget.WidgetActive)
				return;

			_beforeDrawOverlaysTasks.Increment();

			if (Game.PlayerInput.IsPlayerControlEnabled)
			{
				bool showSelected, appendMode, widgetMode, focusMode;
				Game.PlayerInput.GetPlayerInputState(out showSelected, out appendMode, out widgetMode, out focusMode);

				DrawPartTargetOverlays(showSelected, appendMode, focusMode);
				DrawSelectedCommandOverlays(showSelected, appendMode, widgetMode, focusMode);
				DrawPartSelectionBoxes(showSelected, appendMode, focusMode);
				DrawSelectionRect(focusMode);
			}

			// This is the counterpart of the underlay branch: from full blueprint opacity on,
			// prohibited zones are drawn here, before the blueprints.
			if (BlueprintOpacity >= 1)
			{
				if (ShowProhibitedZones)
				{
					ProhibitedZoneOpacity = ProhibitedZoneOpacity.MoveToward(1, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
				}
				else
				{
					ProhibitedZoneOpacity = ProhibitedZoneOpacity.MoveToward(0, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
				}

				if (ProhibitedZoneOpacity > 0f)
				{
					Game.PlayerInput.GetSingleSelectedShip()?.BlueprintRenderer.DrawProhibitedZones(ProhibitedZoneOpacity);
				}
			}

			if (ShowBlueprints)
			{
				BlueprintOpacity = BlueprintOpacity.MoveToward(1, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
			}
			else
			{
				BlueprintOpacity = BlueprintOpacity.MoveToward(0, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
			}

			// Blueprints are drawn only for a single selected ship, while redprints below are
			// drawn for every selected ship.
			if (BlueprintOpacity > 0f)
			{
				Game.PlayerInput.GetSingleSelectedShip()?.BlueprintRenderer.DrawBlueprints(BlueprintOpacity);
			}

			if (ShowRedprints)
			{
				RedprintOpacity = RedprintOpacity.MoveToward(1, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
			}
			else
			{
				RedprintOpacity = RedprintOpacity.MoveToward(0, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
			}

			if (RedprintOpacity > 0f)
			{
				foreach (var ship in Game.PlayerInput.SelectedShips)
				{
					ship.RedprintRenderer.DrawRedprints(RedprintOpacity);
				}
			}

			// Unlike the underlay pass, the after counter is bumped before the selection state
			// draws.
			_afterDrawOverlaysTasks.Increment();

			var sel2 = Game.Gui.GetSelectionState();
			if (sel2 != null)
			{
				sel2.DrawOverlay();
			}
		}

		/// <summary>
		/// Draws lines from the selected weapons to their targets, a box and reticle on each
		/// target, and a tentative box on an enemy part under the cursor.
		/// </summary>
		void DrawPartTargetOverlays(bool showSelected, bool appendMode, bool focusMode)
		{
			if (showSelected || appendMode)
			{
				// The hash set merges identical segments, so two weapons with the same line add
				// only one entry. The dictionary keeps one time per target part.
				using (var weaponTargeted = TempDictionary<Part, Time>.Alloc())
				using (var lines = TempHashSet<Segment>.Alloc())
				{
					foreach (var ship in Game.PlayerInput.SelectedShips)
					{
						if (ship.Commands.CanReceiveCommandsFromLocalPlayer)
						{
							if (Game.PlayerInput.SelectedParts.Count > 0)
							{
								// With parts selected, only weapons on selected parts count;
								// otherwise every weapon of each commandable selected ship does.
								ship.Weapons.GetTargetInfo(weaponTargeted, lines, w => Game.PlayerInput.SelectedParts.Contains(w.Part));
							}
							else
							{
								ship.Weapons.GetTargetInfo(weaponTargeted, lines);
							}
						}
					}

					foreach (var line in lines)
					{
						// Line width grows with the square root of the camera scale: a scale of 4
						// doubles it.
						Rules.TargetLine.Draw(line.Point1, line.Point2, Color.White, 0, (float)Math.Pow(Game.Camera.UniformScale,.5f));
					}

					foreach(var kv in weaponTargeted)
					{
						var target = kv.Key;
						var targetTime = kv.Value;

						var pt = target.WorldSelectionCenter;

						// t is the time since the recorded target time. While it is negative the
						// box is skipped and only the reticle is drawn.
						var t = Game.Time - targetTime;

						var time = (float)Rules.TargetNineSliceShrinkDuration;
						// Draw nine slice
						if (t >= 0)
						{
							// Over the shrink duration the box fades in and tightens from the
							// inflated size to the part's own size. Halfway through, for example,
							// it is half opaque with half the extra inflate.
							var t2 = InverseLerp(0, time, (float)t);
							var color = Color.Lerp(Color.TransparentWhite, Color.White, t2);
							var inflate = Lerp(Rules.TargetNineSliceShrinkFromInflate, 0, t2);
							var size = (Vector2D)target.SelectionSize + new Vector2D(inflate, inflate) * 2;
							var selectionRect = Rect.CenteredOn(pt, size);

							Rules.TargetNineSlice.Draw(selectionRect, target.Ship.Rotation, color, 0, 1);
						}

						// Draw reticle
						Graphics.SetToMaterial(Rules.ReticleSprite);
						var spriteRect = Rect.CenteredOn(pt, Rules.ReticleSprite.Size);
						var reticleQuad = new Quad(spriteRect, Rules.ReticleSprite);
						Graphics.Draw(ref reticleQuad);
					}
				}
			}
			
			// A hover target must be a part under the cursor on a ship that is an enemy of a
			// selected weapon's ship.
			if (showSelected && !focusMode)
			{
				// Mouse hover over non-owned ship that's in command mode
				var partTarget = Game.Ships.FindUnderPoint(Game.WorldMouseLoc)?.Parts.GetPartUnderWorldPoint(Game.WorldMouseLoc, PartRectType.Selection);
				if (partTarget != null && Game.PlayerInput.HasSelectedWeapons(w => w.Ship.IsEnemiesWith(partTarget.Ship)))
				{
					var selectionRect = Rect.CenteredOn(partTarget.WorldSelectionCenter, partTarget.SelectionSize);
					Rules.TentativeTargetNineSlice.Draw(selectionRect, partTarget.Ship.Rotation, Color.White, 0, 1);
					// The bar is drawn through the overlay renderer of the part's own game.
					partTarget.Game.Overlays.DrawHealthBarFor(partTarget);
					Game.Gui.GameObjectForToolTip = partTarget;
				}
			}
		}
		
		/// <summary>
		/// Draws the upper layer of command paths with the same rules as
		/// DrawSelectedCommandUnderlays; the two must stay in step so paths above and below match.
		/// </summary>
		void DrawSelectedCommandOverlays(bool showSelected, bool appendMode, bool widgetMode, bool focusMode)
		{
			var uniformScale = Game.Camera.UniformScale;
			var pixelToWorldScale = Game.PixelToWorldScale;

			if (!focusMode && !(Game.PlayerInput.SelectedShips.Count == 1 && Game.PlayerInput.HasPartsInSelectionRect(
						Game.PlayerInput.SelectedShips.GetAnyItem<Ship>())))
			{
				using (var ships = TempList<Ship>.Alloc())
				{
					Game.PlayerInput.GetCommandableShipsInSelectionRect(ships);
					foreach (var ship in ships)
					{
						if (showSelected && Game.PlayerInput.SelectedShips.Contains(ship))
							continue;

						ship.Commands.DrawCommandOverlays(Game.WorldMouseLoc, uniformScale, pixelToWorldScale, widgetMode);
					}
				}
			}

			if (showSelected && Game.PlayerInput.SelectedShips.Count > 0 && Game.PlayerInput.SelectedParts.Count == 0)
			{
				foreach (var ship in Game.PlayerInput.CommandableSelectedShips)
				{
					Command pendingCommand;
					if (Game.PlayerInput.PendingCommands.TryGetValue(ship, out pendingCommand))
					{
						if (appendMode)
						{
							ship.Commands.DrawCommandOverlays(Game.WorldMouseLoc, uniformScale, pixelToWorldScale, widgetMode);
							// In append mode the pending command gets false where the non-append
							// path passes widgetMode.
							pendingCommand.DrawOverlay(ship.Commands.NextCommandOrigin, Game.WorldMouseLoc, 
							                           Game.Camera.UniformScale, pixelToWorldScale, false, true);
						}
						else
						{
							pendingCommand.DrawOverlay(ship.WorldCenter, Game.WorldMouseLoc, 
							                           Game.Camera.UniformScale, pixelToWorldScale, widgetMode, true);
						}
					}
					else
					{
						ship.Commands.DrawCommandOverlays(Game.WorldMouseLoc, uniformScale, pixelToWorldScale, widgetMode);
					}
				}
			}
		}

		/// <summary>
		/// Draws the drag rectangle in world space with a fill and a four-sided outline, in focus
		/// colours in focus mode; a missing or zero-size rect draws nothing.
		/// </summary>
		void DrawSelectionRect(bool focusMode)
		{
			if (!Game.PlayerInput.WorldSelectionRect.HasValue ||
					Game.PlayerInput.WorldSelectionRect.Value.Size == Vector2D.Zero)
				return;

			// The rect is normalised by Regularize before drawing; the fill and the four edges all
			// use this result.
			var r = Game.PlayerInput.WorldSelectionRect.Value.Regularize();
			var fillSprite = focusMode ? Rules.FocusFillSprite : Rules.SelectionFillSprite;
			Graphics.SetToMaterial(fillSprite);
			var fillQuad = new Quad(r, fillSprite);
			Graphics.Draw(ref fillQuad);

			var outlineSprite = focusMode ? Rules.FocusOutlineSprite : Rules.SelectionOutlineSprite;

			Graphics.SetToMaterial(outlineSprite);

			// Each edge uses the matching edge of the outline sprite's UV rect, so the sprite's
			// border art maps onto that side.
			var side = new Seg(r.Edge1, outlineSprite.VertexColor, outlineSprite.UVRect.LeftEdge);
			Graphics.Draw(ref side);

			side = new Seg(r.Edge2, outlineSprite.VertexColor, outlineSprite.UVRect.TopEdge);
			Graphics.Draw(ref side);

			side = new Seg(r.Edge3, outlineSprite.VertexColor, outlineSprite.UVRect.RightEdge);
			Graphics.Draw(ref side);

			side = new Seg(r.Edge4, outlineSprite.VertexColor, outlineSprite.UVRect.BottomEdge);
			Graphics.Draw(ref side);
		}
	}
}
