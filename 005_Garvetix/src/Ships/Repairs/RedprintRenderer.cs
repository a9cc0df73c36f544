/*
 * Keeps a ship's redprint quads in four atlas quad managers and draws them, either as a tinted
 * ghost at any position or over the ship in world space. Sprites queue themselves through
 * RegisterGeometryRefresh, and both draw methods first run and empty that queue, so the geometry
 * matches the latest adjacency. A repair indicator quad is added for each damaged part that did
 * not spawn from a destroyed one, and its sprite is cleared when that part is removed.
 */
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using static Halfling.App;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Repairs
{
	internal class RedprintRenderer : ShipComponent, IDisposable
	{
		public ShipRedprintRules Rules => Ship.Rules.Redprints;

		public AtlasQuadManager PartQuads { get; } = new AtlasQuadManager();
		public AtlasQuadManager ExternalWallQuads { get; } = new AtlasQuadManager();
		public AtlasQuadManager DoorQuads { get; } = new AtlasQuadManager();
		public AtlasQuadManager IndicatorQuads { get; } = new AtlasQuadManager();

		/// <summary>
		/// A set, so registering an object that is already queued changes nothing and returns
		/// false.
		/// </summary>
		private readonly HashSet<IGeometryRefreshable> _geometryRefreshes = new HashSet<IGeometryRefreshable>();
		/// <summary>
		/// Holds only parts that did not spawn from destroyed parts; the add and remove handlers
		/// both apply that test.
		/// </summary>
		private readonly Dictionary<Part, ManagedShipQuad> _damagedPartQuads = new Dictionary<Part, ManagedShipQuad>();

		public RedprintRenderer(Ship ship)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));

			ship.Parts.DamagedPartAdded += OnDamagedPartAdded;
			ship.Parts.DamagedPartRemoved += OnDamagedPartRemoved;
		}

		public void Dispose()
		{
			PartQuads.Dispose();
			ExternalWallQuads.Dispose();
			DoorQuads.Dispose();
			IndicatorQuads.Dispose();
		}

		public void DrawRedprintsGhost(Vector2D location, Halfling.Geometry.Direction rotation, Color color, float scale = 1, Vector2D? customCenterOffset = null)
		{
			RefreshGeometry();
			// Without a custom offset, the ghost is placed relative to the local centre of the
			// ship's blueprint parts.
			Vector2D centerOffset = customCenterOffset ?? Ship.BlueprintParts.LocalCenter;

			using (App.Graphics.PushTransformMultiply(Matrix.Translation(location) * Matrix.RotationZ((float)rotation) * Matrix.Scaling(scale, scale) * Matrix.Translation(-centerOffset)))
			{
				App.Graphics.SetToMaterial(Rules.Material);
				App.Graphics.Color = color;

				// The ghost draws part, wall and door quads but no indicators.
				PartQuads.DrawForEachTexture(Rules.AtlasTextures);
				ExternalWallQuads.DrawForEachTexture(Rules.AtlasTextures);
				DoorQuads.DrawForEachTexture(Rules.AtlasTextures);
			}
		}

		public void DrawRedprints(float opacity)
		{
			RefreshGeometry();

			using (App.Graphics.PushTransformMultiply(Node.WorldTransform))
			{
				// The shader receives the camera rotation minus the ship rotation.
				App.Graphics.SetMatrix(ShaderConstantIDs.InvShipRotMatrix, 
					Matrix.RotationZ(-(float)Ship.Rotation + Sim.Camera.Rotation));

				App.Graphics.SetToMaterial(Rules.Material);
				// Opacity scales the current alpha: an alpha of 1 with opacity 0.5 gives 0.5.
				App.Graphics.Color *= new Color(1, 1, 1, opacity);
				PartQuads.DrawForEachTexture(Rules.AtlasTextures);
				ExternalWallQuads.DrawForEachTexture(Rules.AtlasTextures);
				DoorQuads.DrawForEachTexture(Rules.AtlasTextures);

				App.Graphics.SetToMaterial(Rules.IndicatorsMaterial);
				App.Graphics.Color *= new Color(1, 1, 1, opacity);
				IndicatorQuads.DrawForEachTexture(Rules.IndicatorsAtlasTextures);
			}
		}

		public bool RegisterGeometryRefresh(IGeometryRefreshable toRefresh)
		{
			return _geometryRefreshes.Add(toRefresh);
		}

		public bool UnregisterGeometryRefresh(IGeometryRefreshable toRefresh)
		{
			return _geometryRefreshes.Remove(toRefresh);
		}

		private void OnDamagedPartAdded(Part part)
		{
			// Parts spawned from destroyed parts get no repair indicator.
			if (!part.SpawnedFromDestroyed)
			{
				// Add repair indicator
				ManagedShipQuad quad = new ManagedShipQuad(
					IndicatorQuads,
					Rules.RepairIndicatorSprite,
					false,
					((Rect)part.PhysicalRect).Center,
					Vector2D.Zero,
					Halfling.Geometry.Direction.Zero,
					0, 1,
					App.Clock);

				_damagedPartQuads.Add(part, quad);
			}
		}

		private void OnDamagedPartRemoved(Part part)
		{
			if (!part.SpawnedFromDestroyed)
			{
				// This lookup relies on OnDamagedPartAdded having stored the part under the same
				// condition.
				ManagedShipQuad quad = _damagedPartQuads[part];
				quad.Sprite = null;
				_damagedPartQuads.Remove(part);
			}
		}

		private void RefreshGeometry()
		{
			foreach (IGeometryRefreshable toRefresh in _geometryRefreshes)
				toRefresh.RefreshGeometry(Ship);

			// Clearing after the loop means each queued object refreshes once per draw, and the
			// set stays empty until something registers again.
			_geometryRefreshes.Clear();

		}
	}
}
