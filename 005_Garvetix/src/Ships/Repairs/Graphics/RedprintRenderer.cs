#nullable enable
using System;
using System.Collections.Generic;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Repairs.Graphics;

/// <summary>
/// Owns the four quad managers; Dispose releases all of them.
/// </summary>
internal class RedprintRenderer : ShipComponent, IDisposable
{
	/// <summary>
	/// Because this is a set, each object is refreshed at most once per pass, however often it
	/// registers.
	/// </summary>
	private readonly HashSet<IGeometryRefreshable> _geometryRefreshes = new HashSet<IGeometryRefreshable>();

	private readonly Dictionary<Part, ManagedShipQuad> _damagedPartQuads = new Dictionary<Part, ManagedShipQuad>();

	public AtlasQuadManager PartQuads { get; } = new AtlasQuadManager();

	public AtlasQuadManager ExternalWallQuads { get; } = new AtlasQuadManager();

	public AtlasQuadManager DoorQuads { get; } = new AtlasQuadManager();

	public AtlasQuadManager IndicatorQuads { get; } = new AtlasQuadManager();

	public ShipRedprintRules Rules => base.Ship.Rules.Redprints;

	public RedprintRenderer(Ship ship)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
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

	/// <summary>
	/// Draws the outline layers (parts, external walls, doors) and then the repair markers in the
	/// ship's frame, with their alpha scaled by <paramref name="opacity"/>. Pending geometry
	/// refreshes are applied first.
	/// </summary>
	public void DrawRedprints(float opacity)
	{
		RefreshGeometry();
		using (App.Graphics.PushTransformMultiply(base.Node.WorldTransform))
		{
			// The shaders turn the outline to the screen with the ship's rotation relative to the
			// camera, undone.
			App.Graphics.SetMatrix(ShaderConstantIDs.InvShipRotMatrix, Matrix.RotationZ(0f - (float)base.Ship.Rotation + (float)base.Sim.Camera.WorldRotation));
			App.Graphics.SetToMaterial(Rules.Material);
			// Multiplied, so a colour the caller set still applies.
			App.Graphics.Color *= new Color(1f, 1f, 1f, opacity);
			PartQuads.DrawForEachTexture(Rules.AtlasTextures);
			ExternalWallQuads.DrawForEachTexture(Rules.AtlasTextures);
			DoorQuads.DrawForEachTexture(Rules.AtlasTextures);
			App.Graphics.SetToMaterial(Rules.IndicatorsMaterial);
			// Applied again, since the material change may reset the colour.
			App.Graphics.Color *= new Color(1f, 1f, 1f, opacity);
			IndicatorQuads.DrawForEachTexture(Rules.IndicatorsAtlasTextures);
		}
	}

	public bool RegisterGeometryRefresh(IGeometryRefreshable toRefresh)
	{
		// Returns false if the object is already queued.
		return _geometryRefreshes.Add(toRefresh);
	}

	public bool UnregisterGeometryRefresh(IGeometryRefreshable toRefresh)
	{
		return _geometryRefreshes.Remove(toRefresh);
	}

	private void OnDamagedPartAdded(Part part)
	{
		// Parts spawned from destroyed ones get no repair marker. The removal handler uses the
		// same test, so the dictionary lookups stay matched.
		if (!part.SpawnedFromDestroyed)
		{
			// The repair marker is centred on the part's physical rect.
			ManagedShipQuad value = new ManagedShipQuad(IndicatorQuads, Rules.RepairIndicatorSprite, false, part.PhysicalRect.Rect.Center, Vector2.Zero, Direction.Zero, Halfling.Graphics.Color.White, 0f, 1f, App.Clock);
			_damagedPartQuads.Add(part, value);
		}
	}

	private void OnDamagedPartRemoved(Part part)
	{
		if (!part.SpawnedFromDestroyed)
		{
			// The indexer expects a marker added by OnDamagedPartAdded for this part.
			ManagedShipQuad managedShipQuad = _damagedPartQuads[part];
			managedShipQuad.Sprite = null;
			_damagedPartQuads.Remove(part);
		}
	}

	private void RefreshGeometry()
	{
		// RefreshGeometry implementations must not register or unregister during this loop,
		// because changing a HashSet while enumerating it throws.
		foreach (IGeometryRefreshable geometryRefresh in _geometryRefreshes)
		{
			geometryRefresh.RefreshGeometry(base.Ship);
		}
		// Cleared after the pass, so each object is refreshed once per registration.
		_geometryRefreshes.Clear();
	}
}
