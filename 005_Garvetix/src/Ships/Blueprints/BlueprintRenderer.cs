/*
 * Draws a ship's blueprint overlay from prebuilt atlas quad layers, either in the ship's world
 * transform or at any position and rotation, and can render it into a render target to save as an
 * image. Objects queue for a geometry refresh through RegisterGeometryRefresh, and each draw or
 * capture refreshes them once before drawing. Prohibited build cells reach it through the ship's
 * blueprint-part events and are kept as reference-counted quads. Static helpers flash an invalid
 * part or door by redrawing its blueprint after each overlay pass for a set time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Localization;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Doors;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Collections;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Logging;
using Halfling.Timing;
using static Halfling.App;

namespace Garvetix.Ships.Blueprints
{
	class BlueprintRenderer : ShipComponent, IDisposable
	{
		/// <summary>
		/// Margin, in world units, added to the blueprint bounding rect before sizing or fitting a
		/// screenshot, so edge parts are not flush with the image border.
		/// </summary>
		const float BOUNDS_EXTEND = 3.0f;


		public ShipBlueprintRules Rules => Ship.Rules.Blueprints;

		public AtlasQuadManager PartQuads1 { get; } = new AtlasQuadManager();
		public AtlasQuadManager PartQuads2 { get; } = new AtlasQuadManager();

		public AtlasQuadManager InvalidPartQuads1 { get; } = new AtlasQuadManager();
		public AtlasQuadManager InvalidPartQuads2 { get; } = new AtlasQuadManager();

		public AtlasQuadManager ExternalWallQuads { get; } = new AtlasQuadManager();

		public AtlasQuadManager DoorQuads { get; } = new AtlasQuadManager();
		public AtlasQuadManager InvalidDoorQuads { get; } = new AtlasQuadManager();

		/// <summary>
		/// Objects waiting for a geometry refresh; the set keeps a repeated registration from
		/// causing a second refresh.
		/// </summary>
		readonly HashSet<IGeometryRefreshable> _geometryRefreshes = new HashSet<IGeometryRefreshable>();

		readonly PrimitiveManager<Quad> _prohibitedQuads = new PrimitiveManager<Quad>(
			Graphics, PerformanceMode.SmallNumber);

		/// <summary>
		/// Prohibited cell to its single overlay quad.
		/// </summary>
		readonly MultiDictionary<IntVector2D, ManagedPrimitive<Quad>> _prohibitedMPs = new MultiDictionary<IntVector2D, ManagedPrimitive<Quad>>(
			dontAllowEmptySets: true);

		/// <summary>
		/// Number of sources currently prohibiting each cell; the quad is kept until this reaches
		/// zero.
		/// </summary>
		readonly Dictionary<IntVector2D, int> _prohibitedCounts = new Dictionary<IntVector2D, int>();

		/// <summary>
		/// Parts whose rules draw extra blueprint graphics of their own, drawn before the quad
		/// layers.
		/// </summary>
		readonly HashSet<BlueprintPart> _specialBlueprints = new HashSet<BlueprintPart>();


		/// <summary>
		/// If true, the blueprint graphics won't be updated and even drawing them will
		/// prevent the ship from updating its performance/power stats.
		/// </summary>
		public bool SuppressBlueprintGraphicsUpdates { get; set; }

		public BlueprintRenderer(Ship ship)
		{
			if (ship is null)
			{
				throw new ArgumentNullException(nameof(ship));
			}

			// Prohibited-cell changes arrive from the ship's blueprint parts as events, so the
			// overlay stays in step without polling.
			ship.BlueprintParts.ProhibitedCellAdded += this.AddProhibitedCell;
			ship.BlueprintParts.ProhibitedCellRemoved += this.RemoveProhibitedCell;
		}


		public void Dispose()
		{
			_prohibitedQuads.Dispose();

			PartQuads1.Dispose();
			PartQuads2.Dispose();

			InvalidPartQuads1.Dispose();
			InvalidPartQuads2.Dispose();

			ExternalWallQuads.Dispose();

			DoorQuads.Dispose();
			InvalidDoorQuads.Dispose();
		}


		public void DrawBlueprintsAt(Vector2D location, Direction rotation, bool valid,
			bool drawSpecialBlueprints, bool drawAtCenter)
		{
			// With no blueprint parts there is nothing to draw, and geometry is not refreshed.
			if (Ship.BlueprintParts.Count == 0) { return; }

			RefreshGeometry();

			// A move to location, a rotation, and, when drawAtCenter is set, a shift by minus the
			// parts' local center, so the blueprint sits centered on location instead of at its
			// own origin.
			var transformOffset = drawAtCenter ? Ship.BlueprintParts.LocalCenter : Vector2D.Zero;
			var transform = Matrix.Translation(location) *
							Matrix.RotationZ(rotation) *
							Matrix.Translation(-transformOffset);
			using (Graphics.PushTransformMultiply(transform))
			{
				if (drawSpecialBlueprints)
				{
					foreach (var specialPart in _specialBlueprints)
					{
						// Rotation is a count of quarter turns; multiplying by pi/2 gives radians,
						// so 1 becomes about 1.571.
						specialPart.Rules.DrawSpecialBlueprints(
								specialPart.Location,
								specialPart.Rotation * ((float)Math.PI / 2.0f),
								specialPart.Rotation,
								Color.White,
								isPlacing: false);
					}
				}
				
				Graphics.SetToMaterial(valid ? Rules.Material : Rules.InvalidMaterial);
				PartQuads1.DrawForEachTexture(Rules.AtlasTextures);
				PartQuads2.DrawForEachTexture(Rules.AtlasTextures);
				ExternalWallQuads.DrawForEachTexture(Rules.AtlasTextures);

				// Invalid layers always use the invalid material so they stand out on top of the
				// valid layers; the pass is skipped when all three are empty.
				if (InvalidPartQuads1.Count > 0 || InvalidPartQuads2.Count > 0 || InvalidDoorQuads.Count > 0)
				{
					Graphics.SetToMaterial(Rules.InvalidMaterial);
					InvalidPartQuads1.DrawForEachTexture(Rules.AtlasTextures);
					InvalidPartQuads2.DrawForEachTexture(Rules.AtlasTextures);
					InvalidDoorQuads.DrawForEachTexture(Rules.AtlasTextures);
				}

				// The invalid pass may have changed the material, so it is set again; doors are
				// drawn last so they sit on top of parts and walls.
				Graphics.SetToMaterial(valid ? Rules.Material : Rules.InvalidMaterial);
				DoorQuads.DrawForEachTexture(Rules.AtlasTextures);
			}
		}

		public void DrawProhibitedZones(float opacity)
		{
			using (Graphics.PushTransformMultiply(Node.WorldTransform))
			{
				Graphics.SetToMaterial(Game.Rules.GameGui.Build.ProhibitedZoneSprite);
				// Only the alpha channel is scaled, so the sprite's colors stay as they are while
				// the zones fade.
				Graphics.Color *= new Color(1.0f, 1.0f, 1.0f, opacity);
				_prohibitedQuads.Draw(Graphics);
			}
		}


		public void DrawBlueprints(float opacity, bool onlyInvalid = false)
		{
			RefreshGeometry();

			using (Graphics.PushTransformMultiply(Node.WorldTransform))
			{
				// Gives the shader a rotation of minus the ship's rotation plus the camera
				// rotation.
				Graphics.SetMatrix(ShaderConstantIDs.InvShipRotMatrix,
					Matrix.RotationZ(-(float)Ship.Rotation + Sim.Camera.Rotation));

				Color alpha = new Color(1.0f, 1.0f, 1.0f, opacity);

				// With onlyInvalid set, special blueprints, normal part layers and doors are
				// skipped; only the invalid layers are drawn.
				if (!onlyInvalid)
				{
					foreach (var specialPart in _specialBlueprints)
					{
						specialPart.Rules.DrawSpecialBlueprints(
								specialPart.Location,
								specialPart.Rotation * ((float)Math.PI / 2.0f),
								specialPart.Rotation,
								alpha,
								isPlacing: false);
					}

					Graphics.SetToMaterial(Rules.Material);
					Graphics.Color *= alpha;
					PartQuads1.DrawForEachTexture(Rules.AtlasTextures);
					PartQuads2.DrawForEachTexture(Rules.AtlasTextures);
					ExternalWallQuads.DrawForEachTexture(Rules.AtlasTextures);
				}

				if (InvalidPartQuads1.Count > 0 || InvalidPartQuads2.Count > 0 || InvalidDoorQuads.Count > 0)
				{
					Graphics.SetToMaterial(Rules.InvalidMaterial);
					Graphics.Color *= alpha;
					InvalidPartQuads1.DrawForEachTexture(Rules.AtlasTextures);
					InvalidPartQuads2.DrawForEachTexture(Rules.AtlasTextures);
					InvalidDoorQuads.DrawForEachTexture(Rules.AtlasTextures);
				}

				if (!onlyInvalid)
				{
					Graphics.SetToMaterial(Rules.Material);
					Graphics.Color *= alpha;
					DoorQuads.DrawForEachTexture(Rules.AtlasTextures);
				}
			}
		}


		/// <summary>
		/// Each of the count flashes waits for the overlay pass, redraws the part's blueprint after
		/// every overlay pass for interval, then pauses for interval. For example, count 3 and
		/// interval 0.5 gives three half-second flashes with half-second gaps. It ends early once
		/// part.Game is null.
		/// </summary>
		public static async Task FlashInvalidPart(CommonBasePart part, int count, Time interval, bool flashProhibitedZone)
		{
			for (int i = 0; i < count; ++i)
			{
				if (part.Game == null) { break; }

				// Drawing after the overlays have been drawn puts the flash on top of them.
				await part.Sim.Overlays.UntilAfterDrawOverlays();

				float startTime = Clock.Time;
				while (Clock.Time < startTime + interval)
				{
					if (part.Game == null) { return; }

					using (Graphics.PushTransformMultiply(part.Node.WorldTransform))
					{
						if (flashProhibitedZone)
						{
							Graphics.SetToMaterial(GameApp.Rules.Game.GameGui.Build.ProhibitedZoneSprite);
							foreach (var cell in part.GetProhibitedCells())
							{
								var r = new Rect(cell, Vector2D.One);
								var q = new Quad(r, GameApp.Rules.Game.GameGui.Build.ProhibitedZoneSprite);
								Graphics.Draw(ref q);
							}
							var rect = part.Rect;
							var physicalRect = part.PhysicalRect;
							// Cells inside the part's rect but outside its physical rect are drawn
							// as prohibited as well, as when the part claims space around its
							// physical body.
							if (rect != physicalRect)
							{
								foreach (var cell in rect.Where(c => !physicalRect.Contains(c)))
								{
									var r = new Rect(cell, Vector2D.One);
									var q = new Quad(r, GameApp.Rules.Game.GameGui.Build.ProhibitedZoneSprite);
									Graphics.Draw(ref q);
								}
							}
						}

						part.Rules.DrawBlueprint(part.Rect.TopLeft, (Direction)(((float)Math.PI / 2.0f) * part.Rotation),
							part.Rotation, false, isPlacing: false,
							(v, t) =>
							{
								// The neighbour lookup takes a position relative to the part, so
								// the part's location is added to get the ship cell.
								BlueprintPart otherPart = part.Ship.BlueprintParts[v + part.Location, t];
								return otherPart == null ? (PartInfo?)null : otherPart;
							});
					}
					await part.Sim.Overlays.UntilAfterDrawOverlays();
				}
				await Clock.UntilElapsed(interval);
			}
		}

		/// <summary>
		/// Works like FlashInvalidPart but ends once the door's node is null, and draws only the
		/// door blueprint at its center and orientation.
		/// </summary>
		public static async Task FlashInvalidDoor(CommonBaseDoor door, int count, Time interval)
		{
			for (int i = 0; i < count; ++i)
			{
				if (door.Node == null) { break; }

				await door.Sim.Overlays.UntilAfterDrawOverlays();

				float startTime = Clock.Time;
				while (Clock.Time < startTime + interval)
				{
					if (door.Node == null) { return; }

					using (Graphics.PushTransformMultiply(door.Node.WorldTransform))
					{
						door.Rules.DrawBlueprint(
							door.Location.Center, Direction.Zero, door.Location.Orientation, Color.White, isPlacing: false);
					}
					await door.Sim.Overlays.UntilAfterDrawOverlays();
				}
				await Clock.UntilElapsed(interval);
			}
		}


		public void AddProhibitedCell(IntVector2D cell)
		{
			ManagedPrimitive<Quad> primitive;
			// On a repeat add the existing quad is reused and only the count goes up, so
			// overlapping sources never stack quads.
			if (_prohibitedMPs.ContainsKey(cell))
			{
				// A cell can be prohibited by several sources at once, so each extra add reuses
				// the same primitive instead of drawing a second overlapping quad. A separate
				// count tracks how many sources still prohibit it.
				primitive = _prohibitedMPs[cell].First();
				_prohibitedCounts[cell]++;
			} else
			{
				var rect = new Rect(cell, Vector2D.One);
				var quad = new Quad(rect, GameApp.Rules.Game.GameGui.Build.ProhibitedZoneSprite);
				primitive = _prohibitedQuads.CreatePrimitive(quad);
				_prohibitedMPs.Add(cell, primitive);
				_prohibitedCounts[cell] = 1;
			}
		}

		public void RemoveProhibitedCell(IntVector2D cell)
		{
			// Expects the cell to have been added; the quad is removed and disposed only once the
			// count drops to zero, so two adds need two removes.
			var primitive = _prohibitedMPs[cell].First();
			if (--_prohibitedCounts[cell] > 0) { return; }
			_prohibitedCounts.Remove(cell);
			_prohibitedMPs[cell].Remove(primitive);
			if (!_prohibitedMPs.ContainsKey(cell))
			{
				_prohibitedMPs.Remove(cell);
				primitive.Dispose();
			}
		}

		public void AddSpecialBlueprint(BlueprintPart blueprintPart)
		{
			if (blueprintPart is null)
			{
				throw new ArgumentNullException(nameof(blueprintPart));
			}

			// Adding a part already in the set has no effect, so one remove is enough to stop
			// drawing it.
			_specialBlueprints.Add(blueprintPart);
		}

		public void RemoveSpecialBlueprint(BlueprintPart blueprintPart)
		{
			if (blueprintPart is null)
			{
				throw new ArgumentNullException(nameof(blueprintPart));
			}

			_specialBlueprints.Remove(blueprintPart);
		}


		public void CaptureScreenShot(RenderTarget rt)
		{
			if (rt is null)
			{
				throw new ArgumentNullException(nameof(rt));
			}
			if (Ship.BlueprintParts.Count == 0) { return; }


			RefreshGeometry();

			int width = rt.SourceSize.X;
			int height = rt.SourceSize.Y;

			// A missing bounding rect becomes a zero rect, so the zoom below comes from the margin
			// alone.
			Rect bounds = (Rect)(Ship.BlueprintParts.BoundingRect ?? IntRect.Zero);
			var extendedBounds = bounds.Inflate(BOUNDS_EXTEND, BOUNDS_EXTEND);
			// Chooses the largest zoom at which the extended bounds fit both axes. For extended
			// bounds 20 by 10 units and a 1024 by 1024 target, zoom is min(51.2, 102.4) = 51.2, so
			// the width fills the image and the height uses half.
			float zoom = Mathx.Min(width / extendedBounds.Width, height / extendedBounds.Height);

			using (Graphics.BeginDraw())
			{
				var oldViewport = Graphics.Viewport;
				// The viewport is set to match the target size and restored after drawing.
				Graphics.Viewport = new IntRect(0, 0, width, height);

				using (Graphics.PushTransform())
				using (Graphics.PushClipper())
				using (Graphics.PushRenderTarget(rt))
				{
					// Without this, the GUI area at the bottom of the screen covers the
					// screenshot, even if it's supposed to be above everything.
					Graphics.Transform = Matrix.Scaling(2.0f / width * zoom, -2.0f / height * zoom);
					// Mapping one world unit to zoom pixels: 2/width*zoom takes the extended width
					// to the clip-space span of 2; the negative Y scale flips the vertical axis.
					Graphics.Clipper = null;

					Graphics.Clear(Color.Zero);

					// Always drawn as valid, centered on the origin, and without special
					// blueprints.
					DrawBlueprintsAt(Vector2D.Zero, Direction.Zero, true, false, true);
				}

				Graphics.Viewport = oldViewport;
			}
		}

		public bool TrySaveFullSizeScreenShotAs(string filepath, bool dialogOnError)
		{
			if (filepath is null)
			{
				throw new ArgumentNullException(nameof(filepath));
			}
			if (dialogOnError && Ship.BlueprintParts.Count == 0)
			{
				OneButtonDialog.Show(Strings.GetText("Misc/NoBlueprints"));
				return false;
			}

			try
			{
				// 64 pixels per world unit of the extended bounds, capped at 4096 per axis;
				// extended bounds 16 by 12 give 1024 by 768, while 70 units wide give 4480, capped
				// to 4096.
				IntVector2D screenshotSize = (IntVector2D)(((Rect)Ship.BlueprintParts.BoundingRect.Value)
													.Inflate(BOUNDS_EXTEND, BOUNDS_EXTEND).Size) * 64;
				screenshotSize.X = Mathx.Min(screenshotSize.X, 4096);
				screenshotSize.Y = Mathx.Min(screenshotSize.Y, 4096);
				using (var rt = Graphics.CreateRenderTarget(screenshotSize))
				{
					CaptureScreenShot(rt);
					using (var data = rt.ToData())
					{
						data.SaveTo(filepath);
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				Logger.Log("Attempted to save screenshot to: " + filepath);
				Metrics.OnException(ex);

				if (dialogOnError)
				{
					// The message is escaped because the dialog text is read as XML.
					OneButtonDialog.Show(ex.Message.EscapeForXml());
				}

				return false;
			}
		}


		/// <summary>
		/// Returns false if the object is already waiting for a refresh.
		/// </summary>
		public bool RegisterGeometryRefresh(IGeometryRefreshable toRefresh)
		{
			return _geometryRefreshes.Add(toRefresh);
		}

		public bool UnregisterGeometryRefresh(IGeometryRefreshable toRefresh)
		{
			return _geometryRefreshes.Remove(toRefresh);
		}

		/// <summary>
		/// Each pending object is refreshed with the ship, then the set is cleared, so it runs
		/// again only after registering again.
		/// </summary>
		void RefreshGeometry()
		{
			foreach (var toRefresh in _geometryRefreshes)
			{
				toRefresh.RefreshGeometry(Ship);
			}
			_geometryRefreshes.Clear();
		}
	}
}
