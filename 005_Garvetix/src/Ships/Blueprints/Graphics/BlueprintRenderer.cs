using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Halfling;
using Garvetix.Game;
using Halfling.Geometry;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Doors;
using Halfling.Graphics;
using Garvetix.Data;
using Halfling.Timing;
using Halfling.Collections;
using Garvetix;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Blueprints.Graphics
{
	class BlueprintRenderer : ShipComponent, IDisposable
	{
		/// <summary>
		/// Cells of padding added on every side of the ship bounds in screenshots; a 10x4 ship is
		/// framed as 16x10.
		/// </summary>
		const float BOUNDS_EXTEND = 3;

		public ShipBlueprintRules Rules => Ship.Rules.Blueprints;
		
		readonly HashSet<IGeometryRefreshable> _geometryRefreshes = new HashSet<IGeometryRefreshable>();

		//These "managed primitives" are a kind of wrapper that make the drawing code more flexible.  
		//They're wrappers around light primitives (in this case quads), they're the kind of thing that you'll most likely be drawing instead of the raw primitives.
		//A "prim manager" is just a place where you store memory for primitive datatypes (quads in this case), they're managed by a "painter" so to speak which is in charge of drawing what's stored there.
		//Also, they're "backed by textures", meaning when drawn, a graphics card texture needs to be set.
		readonly Halfling.Graphics.PrimitiveManager<Quad> _prohibitedQuads = new PrimitiveManager<Quad>(App.Graphics, PerformanceMode.Unchanging);
		/// <summary>
		/// Holds one entry per ProhibitedCellAdded call for a cell, all sharing a single quad, so
		/// overlapping prohibited zones count references instead of drawing duplicates.
		/// </summary>
		readonly MultiDictionary<IntVector2, ManagedPrimitive<Quad>> _prohibitedMPs = new MultiDictionary<IntVector2, ManagedPrimitive<Quad>>(true);

		public AtlasQuadManager PartQuads1 { get; } = new AtlasQuadManager();
		public AtlasQuadManager PartQuads2 { get; } = new AtlasQuadManager();

		public AtlasQuadManager InvalidPartQuads1 { get; } = new AtlasQuadManager();
		public AtlasQuadManager InvalidPartQuads2 { get; } = new AtlasQuadManager();

		public AtlasQuadManager ExternalWallQuads { get; } = new AtlasQuadManager();
		public AtlasQuadManager DoorQuads { get; } = new AtlasQuadManager();
		public AtlasQuadManager InvalidDoorQuads { get; } = new AtlasQuadManager();

		readonly HashSet<ICustomBlueprintRenderer> _customBlueprints = new HashSet<ICustomBlueprintRenderer>();

		public BlueprintRenderer(Ship ship)
		{
			if (ship == null)
			{
				throw new ArgumentNullException(nameof(ship));
			}
			ship.BlueprintParts.ProhibitedCellAdded += AddProhibitedCell;
			ship.BlueprintParts.ProhibitedCellRemoved += RemoveProhibitedCell;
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

		public static async Task FlashInvalidPart(CommonBasePart part, int count, Time interval, bool flashProhibitedZone)
		{
			await App.Clock.UntilElapsed(interval);

			for (int i = 0; i < count; i++)
			{
				// The part may be removed while flashing is still awaiting; a part without a ship
				// is taken as that and ends the flash.
				if (part.Ship == null)
				{
					return;
				}

				float startTime = (float)App.Clock.Time;

				// The part's own no-build cells are hidden while it flashes and restored
				// afterwards; each remove is paired with a restore in the same loop pass.
				if (flashProhibitedZone)
				{
					foreach (IntVector2 m in part.GetProhibitedCells())
					{
						part.Ship.BlueprintParts.TemporarilyRemoveProhibitedZone(m);
					}
				}

				// Redraws every overlay frame for one interval, then waits another interval, so
				// each flash is on for one interval and off for one.
				while (App.Clock.Time < startTime + interval)
				{
					if (part.Ship == null)
					{
						return;
					}

					// Drawn in ship space, the part's own place and turn given, as invalid.
					using (App.Graphics.PushTransformMultiply(part.Node.WorldTransform))
					{
						Ship ship = part.Ship;
						part.Rules.DrawBlueprint(part.Location, part.Rotation * (MathF.PI / 2), part.Rotation, false, false,
							(cell, rectType) => ship.BlueprintParts[cell, rectType] is BlueprintPart bp ? bp : null,
							_ => 0);
					}

					await part.Sim.Overlays.UntilAfterDrawOverlays();
				}

				if (flashProhibitedZone)
				{
					foreach (IntVector2 m in part.GetProhibitedCells())
					{
						part.Ship?.BlueprintParts.RestoreTemporarilyRemovedProhibitedZone(m);
					}
				}

				await App.Clock.UntilElapsed(interval);
			}
		}

		public static async Task FlashInvalidDoor(CommonBaseDoor door, int count, Time interval)
		{
			for (int i = 0; i < count; i++)
			{
				// A null node means the door is gone, so flashing stops early.
				if (door.Node == null)
				{
					return;
				}
					
				await door.Sim.Overlays.UntilAfterDrawOverlays();

				float startTime = (float)App.Clock.Time;
				while (App.Clock.Time < startTime + interval)
				{
					if (door.Node == null)
					{
						return;
					}
					
					using (App.Graphics.PushTransformMultiply(door.Node.WorldTransform))
					{
						door.Rules.DrawBlueprint(door.Location.Center, 0, door.Location.Orientation, Color.White, false);
					}

					//This simply awaits until the overlays are done being rendered for that frame, to synchronise the graphics cycles with the game cycles.
					await door.Sim.Overlays.UntilAfterDrawOverlays();
				}

				await App.Clock.UntilElapsed(interval);
			}
		}

		/// <summary>
		/// Each add must be matched by one RemoveProhibitedCell; only the first add for a cell
		/// creates a quad.
		/// </summary>
		public void AddProhibitedCell(IntVector2 cell)
		{
			ManagedPrimitive<Quad> mp;
			if (_prohibitedMPs.ContainsKey(cell))
			{
				mp = _prohibitedMPs[cell].First();
				_prohibitedMPs.Add(cell, mp);
				return;
			}

			Rect rect = new Rect(cell, Vector2.One);
			Quad quad = new Quad(rect, GameApp.Rules.Game.GameGui.Build.ProhibitedZoneSprite);
			ManagedPrimitive<Quad> toAdd = _prohibitedQuads.CreatePrimitive(quad);
			_prohibitedMPs.Add(cell, toAdd);
		}
		public void RemoveProhibitedCell(IntVector2 cell)
		{
			// Drops one reference; the quad is disposed only after the cell's last reference is
			// gone.
			ManagedPrimitive<Quad> mp = _prohibitedMPs[cell].First();
			_prohibitedMPs[cell].Remove(mp);
			if (!_prohibitedMPs.ContainsKey(cell))
			{
				_prohibitedMPs.Remove(cell);
				mp.Dispose();
			}
		}

		public void AddCustomBlueprintRenderer(ICustomBlueprintRenderer cbr)
		{
			if (cbr==null)
			{
				throw new ArgumentNullException(nameof(cbr));
			}
			_customBlueprints.Add(cbr);
		}
		public void RemoveCustomBlueprintRnederer(ICustomBlueprintRenderer cbr)
		{
			if (cbr == null)
			{
				throw new ArgumentNullException(nameof(cbr));
			}
			_customBlueprints.Remove(cbr);
		}

		/// <summary>
		/// The plan drawn into a new texture at a fixed number of pixels per cell, framed like
		/// <see cref="CaptureScreenShot(RenderTarget)"/>.
		/// </summary>
		public RenderTarget CaptureFullSizeScreenShot()
		{
			const int pixelsPerCell = 32;
			Rect bounds = ((Rect)Ship.BlueprintParts.BoundingRect.GetValueOrDefault(IntRect.Zero)).Inflate(BOUNDS_EXTEND, BOUNDS_EXTEND);
			RenderTarget rt = App.Graphics.CreateRenderTarget(new IntVector2((int)(bounds.Width * pixelsPerCell), (int)(bounds.Height * pixelsPerCell)));
			CaptureScreenShot(rt);
			return rt;
		}

		public void CaptureScreenShot(RenderTarget rt)
		{
			if (rt == null)
			{
				throw new ArgumentNullException(nameof(rt));
			}
			// An empty design leaves the render target untouched.
			if (Ship.BlueprintParts.Count==0)
			{
				return;
			}

			// Pending geometry refreshes are applied first so the capture reflects the current
			// design.
			RefreshGeometry();
			int pixelWidth = rt.SourceSize.X;
			int pixelHeight = rt.SourceSize.Y;

			Rect shipBoundingRect = Ship.BlueprintParts.BoundingRect.GetValueOrDefault(IntRect.Zero);
			Rect boundingRect = shipBoundingRect.Inflate(BOUNDS_EXTEND, BOUNDS_EXTEND);
			// The smaller axis ratio is chosen so the whole padded rect fits; a 16x10 rect in a
			// 320x320 target gives min(20, 32) = 20 pixels per cell.
			float zoom = Mathx.Min(pixelWidth / boundingRect.Width, pixelHeight / boundingRect.Height);

			using (App.Graphics.BeginDraw())
			{
				IntRect? oldViewport = App.Graphics.Viewport;
				App.Graphics.Viewport = new IntRect(0, 0, pixelWidth, pixelHeight);
				using (App.Graphics.PushTransform())
				{
					using (App.Graphics.PushClipper())
					{
						using (App.Graphics.PushRenderTarget(rt))
						{
							// Maps world units into clip space, -1..1 across the viewport; the
							// negative Y scale flips the axis so up in the world is up in the
							// image.
							App.Graphics.Transform = Matrix.Scaling(2f / pixelWidth * zoom, -2f / pixelHeight * zoom);
							App.Graphics.Clipper = null;

							App.Graphics.Clear(Color.Zero);
							DrawBlueprintsAt(Vector2.Zero, Direction.Zero, true, false, true);
						}
					}
				}
				// The viewport is not covered by the Push scopes, so it is restored by hand.
				App.Graphics.Viewport = oldViewport;
			}
		}

		/// <summary>
		/// Draws the plan over the ship where it is, at <paramref name="opacity"/>.
		/// </summary>
		public void DrawBlueprints(float opacity)
		{
			using (App.Graphics.PushTransformMultiply(Ship.WorldTransform))
			{
				DrawBlueprintQuads(true, true, new Color(1, 1, 1, opacity));
			}
		}

		/// <summary>
		/// Draws the cells the plan forbids building on over the ship, at <paramref name="opacity"/>.
		/// </summary>
		public void DrawProhibitedZones(float opacity)
		{
			using (App.Graphics.PushTransformMultiply(Ship.WorldTransform))
			{
				DrawProhibitedQuads(new Color(1, 1, 1, opacity));
			}
		}

		/// <summary>
		/// Draws the plan as if the ship stood at <paramref name="worldLoc"/> turned
		/// <paramref name="rotation"/> (a ship being placed): all of it in the invalid style when
		/// the place is not valid, the forbidden cells unless <paramref name="hideProhibited"/>, and
		/// the parts' own drawings when <paramref name="drawCustom"/>.
		/// </summary>
		public void DrawBlueprintsAt(Vector2 worldLoc, Direction rotation, bool isLocValid = true, bool hideProhibited = true, bool drawCustom = true)
		{
			RefreshGeometry();
			using (App.Graphics.PushTransformMultiply(Matrix.Translation(worldLoc) * Matrix.RotationZ(rotation.ToRadians())))
			{
				DrawBlueprintQuads(isLocValid, drawCustom, Color.White);
				if (!hideProhibited)
					DrawProhibitedQuads(Color.White);
			}
		}

		void DrawBlueprintQuads(bool valid, bool drawCustom, Color colorScale)
		{
			App.Graphics.Color = colorScale;
			App.Graphics.SetToMaterial(valid ? Rules.Material : Rules.InvalidMaterial);
			ExternalWallQuads.DrawForEachTexture(Rules.AtlasTextures);
			PartQuads1.DrawForEachTexture(Rules.AtlasTextures);
			PartQuads2.DrawForEachTexture(Rules.AtlasTextures);
			DoorQuads.DrawForEachTexture(Rules.AtlasTextures);
			if (Settings.ShowInvalidBlueprints)
			{
				App.Graphics.SetToMaterial(Rules.InvalidMaterial);
				InvalidPartQuads1.DrawForEachTexture(Rules.AtlasTextures);
				InvalidPartQuads2.DrawForEachTexture(Rules.AtlasTextures);
				InvalidDoorQuads.DrawForEachTexture(Rules.AtlasTextures);
			}
			if (drawCustom)
			{
				foreach (ICustomBlueprintRenderer cbr in _customBlueprints)
					cbr.DrawCustomBlueprint(colorScale);
			}
			App.Graphics.Color = Color.White;
		}

		void DrawProhibitedQuads(Color colorScale)
		{
			App.Graphics.Color = colorScale;
			App.Graphics.SetToMaterial(GameApp.Rules.Game.GameGui.Build.ProhibitedZoneSprite);
			_prohibitedQuads.Draw();
			App.Graphics.Color = Color.White;
		}

		public bool RegisterGeometryRefresh(IGeometryRefreshable toRefresh)
		{
			return _geometryRefreshes.Add(toRefresh);
		}

		public bool UnregisterGeometryRefresh(IGeometryRefreshable toRefresh)
		{
			return _geometryRefreshes.Remove(toRefresh);
		}

		void RefreshGeometry()
		{
			foreach (IGeometryRefreshable geomRefresh in _geometryRefreshes)
			{
				geomRefresh.RefreshGeometry(Ship);
			}
			// Each registration is used once; objects must register again to be refreshed on the
			// next capture.
			_geometryRefreshes.Clear();
		}
	}

	//For drawing stuff that doesn't line up well with the cell grid.
	class RulesRenderedCustomBlueprint : BlueprintPartComponent, ICustomBlueprintRenderer
	{
		public RulesRenderedCustomBlueprint(PartComponentRules rules) : base(rules)
		{
		}

		public void DrawCustomBlueprint(Color colorScale)
		{
			// The part's integer rotation is converted to radians in quarter turns, and the toggle
			// lookup falls back to the component default when no state is saved.
			Rules.DrawBlueprint(Part.Rules, Part.Location.ToVector2(), Part.Rotation * Mathx.HalfPi, Part.Rotation, Part.IsValid, false, 
				(loc, prt) => (PartInfo)Ship.BlueprintParts[loc, prt], 
				id => 
				{
					int toggleState;
					if (Ship.Metadata.PartUIToggleStates.TryGetValue((new PartSaveData(Part), id), out toggleState))
					{
						return toggleState;
					}
					return Part.Rules.UIToggleComponentsByID[id].Default;
				});
		}

		protected override void OnPartAttached()
		{
			Ship.BlueprintRenderer.AddCustomBlueprintRenderer(this);
		}

		protected override void OnPartDetaching()
		{
			Ship.BlueprintRenderer.RemoveCustomBlueprintRnederer(this);
		}
	}
}
