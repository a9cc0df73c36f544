using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Ships
{
	/// <summary>
	/// Draws a ship: the quads of each of its render layers (parts, doors, fire, roofs...), its crew
	/// and its two decal layers. Each frame it queues itself with the simulation's stage renderers,
	/// which draw one stage of every ship together; the geometry registered for refresh is rebuilt
	/// first. It also plays the FTL jump animation and takes screenshots of the ship.
	/// </summary>
	internal class ShipRenderer : ShipComponent, IDisposable
	{
		/// <summary>
		/// Cells of padding added on every side of the ship bounds in screenshots.
		/// </summary>
		const float BOUNDS_EXTEND = 3;

		/// <summary>
		/// Pixels per cell of a full size screenshot.
		/// </summary>
		const int FULL_SIZE_PIXELS_PER_CELL = 32;

		readonly Ship _ship;
		readonly Dictionary<ID<ShipRenderLayerRules>, AtlasQuadManager> _layerQuads = new Dictionary<ID<ShipRenderLayerRules>, AtlasQuadManager>();
		readonly HashSet<IGeometryRefreshable> _geometryRefreshes = new HashSet<IGeometryRefreshable>();
		readonly List<ShipCrew> _crewByQuad = new List<ShipCrew>();
		readonly List<Action> _preCrewDrawCallbacks = new List<Action>();
		Time _ftlStartTime;
		bool _ftlJumpingIn;
		bool _isFtlAnimating;

		public PrimitiveManager<Quad> DecalQuads1 { get; } = new PrimitiveManager<Quad>(App.Graphics, PerformanceMode.Unchanging);
		public PrimitiveManager<Quad> DecalQuads2 { get; } = new PrimitiveManager<Quad>(App.Graphics, PerformanceMode.Unchanging);

		/// <summary>
		/// One quad per crewman on board, the part that changes with looks and pose.
		/// </summary>
		public GraphicsList<CrewQuadStatic> CrewQuadsStatic { get; } = new GraphicsList<CrewQuadStatic>(App.Graphics, PerformanceMode.Dynamic);

		/// <summary>
		/// One quad per crewman on board, the part that changes as he moves.
		/// </summary>
		public GraphicsList<CrewQuadDynamic> CrewQuadsDynamic { get; } = new GraphicsList<CrewQuadDynamic>(App.Graphics, PerformanceMode.Dynamic);

		/// <summary>
		/// How much of the roofs shows: 1 when roofs are shown, 0 when the interiors are.
		/// </summary>
		public float RoofOpacity { get; private set; } = 1f;

		/// <summary>
		/// How strongly the ship's effects play: they fade out with the ship during an FTL jump.
		/// </summary>
		public float IntensityDampenFactor => _isFtlAnimating ? 1f - GetFtlProgress() : 1f;

		public bool IsDoingFtlAnimation => _isFtlAnimating && GetFtlProgress() < 1f;

		/// <summary>
		/// How strong the FTL arrival effect is, from 1 as the ship appears down to 0; setting it
		/// plays the arrival from that point on.
		/// </summary>
		public float FtlEffect
		{
			get => _isFtlAnimating && _ftlJumpingIn ? 1f - GetFtlProgress() : 0f;
			set
			{
				StartFtlAnimation(true);
				_ftlStartTime -= _ship.Rules.FtlEffects.TotalDuration * (1f - Mathx.Clamp(value, 0f, 1f));
			}
		}

		public ShipRenderer(Ship ship)
		{
			_ship = ship ?? throw new ArgumentNullException(nameof(ship));
		}

		public void Dispose()
		{
			foreach (AtlasQuadManager quads in _layerQuads.Values)
			{
				quads.Dispose();
			}
			_layerQuads.Clear();
			DecalQuads1.Dispose();
			DecalQuads2.Dispose();
			CrewQuadsStatic.Dispose();
			CrewQuadsDynamic.Dispose();
		}

		/// <summary>
		/// The quads of render layer <paramref name="layer"/> of the ship's rules; an ID the rules do
		/// not know throws.
		/// </summary>
		public AtlasQuadManager GetLayerQuads(ID<ShipRenderLayerRules> layer)
		{
			if (!_layerQuads.TryGetValue(layer, out AtlasQuadManager quads))
			{
				if (!_ship.Rules.RenderLayers.ContainsKey(layer))
				{
					throw new ArgumentException($"Unknown ship render layer '{layer}'.", nameof(layer));
				}
				_layerQuads.Add(layer, quads = new AtlasQuadManager());
			}
			return quads;
		}

		#region Geometry
		/// <summary>
		/// Has <paramref name="toRefresh"/> rebuild its quads before the next drawing; false when it
		/// already waits.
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
		/// Rebuilds the quads of everything registered; each registration is used once.
		/// </summary>
		public void RefreshGeometry()
		{
			if (_geometryRefreshes.Count == 0)
			{
				return;
			}
			using var toRefresh = Halfling.Pooling.TempList<IGeometryRefreshable>.Alloc(_geometryRefreshes);
			_geometryRefreshes.Clear();
			foreach (IGeometryRefreshable geomRefresh in toRefresh)
			{
				geomRefresh.RefreshGeometry(_ship);
			}
		}
		#endregion

		#region Crew quads
		/// <summary>
		/// Gives <paramref name="crew"/> a quad and returns its index.
		/// </summary>
		public int AllocCrewQuads(ShipCrew crew)
		{
			if (crew == null)
			{
				throw new ArgumentNullException(nameof(crew));
			}
			_crewByQuad.Add(crew);
			CrewQuadsStatic.Add(default);
			CrewQuadsDynamic.Add(default);
			return _crewByQuad.Count - 1;
		}

		/// <summary>
		/// Frees the quad at <paramref name="startIndex"/>; the last crewman's quad moves into its
		/// place and he is told his new index.
		/// </summary>
		public void ReleaseCrewQuads(int startIndex)
		{
			int last = _crewByQuad.Count - 1;
			if (startIndex < 0 || startIndex > last)
			{
				throw new ArgumentOutOfRangeException(nameof(startIndex));
			}
			if (startIndex != last)
			{
				ShipCrew moved = _crewByQuad[last];
				_crewByQuad[startIndex] = moved;
				CrewQuadsStatic.GetRef(startIndex) = CrewQuadsStatic[last];
				CrewQuadsDynamic.GetRef(startIndex) = CrewQuadsDynamic[last];
				moved.OnNewQuadsStartIndex(startIndex);
			}
			_crewByQuad.RemoveAt(last);
			CrewQuadsStatic.RemoveAt(last);
			CrewQuadsDynamic.RemoveAt(last);
		}

		/// <summary>
		/// Has <paramref name="callback"/> draw once, in ship space, just under the crew (the next
		/// time the ship is drawn).
		/// </summary>
		public void EnqueueOneTimePreCrewDrawCallback(Action callback)
		{
			if (callback == null)
			{
				throw new ArgumentNullException(nameof(callback));
			}
			_preCrewDrawCallbacks.Add(callback);
		}
		#endregion

		#region FTL animation
		/// <summary>
		/// Plays the ship arriving by FTL jump (from <paramref name="direction"/>, through
		/// <paramref name="gate"/> when it came through one). The task completes when the
		/// animation has run its course.
		/// </summary>
		public System.Threading.Tasks.Task AnimateFtlJumpIn(Direction? direction = null, Ship gate = null)
		{
			StartFtlAnimation(true);
			PlayFtlEffects(_ship.Rules.FtlEffects.JumpInMediaEffects, direction ?? _ship.WorldFlightDirection);
			return App.Clock.UntilElapsed(_ship.Rules.FtlEffects.TotalDuration);
		}

		/// <summary>
		/// Plays the ship leaving by FTL jump towards <paramref name="direction"/>.
		/// </summary>
		public void AnimateFtlJumpOut(Direction direction, Ship gate = null)
		{
			StartFtlAnimation(false);
			PlayFtlEffects(_ship.Rules.FtlEffects.JumpOutMediaEffects, direction);
		}

		void PlayFtlEffects(MultiMediaEffectRules effects, Direction direction)
		{
			if (effects != null && Sim != null)
			{
				MultiMediaEffectNode.Alloc(effects, Sim, _ship.WorldCenter, direction).PlayOneShot();
			}
		}

		void StartFtlAnimation(bool jumpingIn)
		{
			_ftlStartTime = App.Clock.Time;
			_ftlJumpingIn = jumpingIn;
			_isFtlAnimating = true;
		}

		/// <summary>
		/// How far the jump animation has gone, from 0 to 1.
		/// </summary>
		float GetFtlProgress()
		{
			Time duration = _ship.Rules.FtlEffects.TotalDuration;
			if (duration <= Time.Zero)
			{
				return 1f;
			}
			return Mathx.Clamp((float)((App.Clock.Time - _ftlStartTime) / duration), 0f, 1f);
		}

		/// <summary>
		/// The ship's visibility during the jump: it fades in when arriving and out when leaving.
		/// </summary>
		float GetFtlAlpha()
		{
			if (!_isFtlAnimating)
			{
				return 1f;
			}
			float progress = GetFtlProgress();
			if (progress >= 1f)
			{
				_isFtlAnimating = false;
				return _ftlJumpingIn ? 1f : 0f;
			}
			return _ftlJumpingIn ? progress : 1f - progress;
		}
		#endregion

		#region Drawing
		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			SimRoot sim = Sim;
			if (sim == null)
			{
				return;
			}
			var rendering = sim.Rendering;
			RoofOpacity = (rendering.ForceShowRoofs ?? rendering.ShowRoofs) ? 1f : 0f;
			rendering.ShipLowestStage.QueueRender(this);
			rendering.ShipLowerStage.QueueRender(this);
			rendering.ShipUpperStage.QueueRender(this);
			if (Settings.ShowOnShipIndicators)
				rendering.ShipIndicatorsStage.QueueRender(this);
		}

		/// <summary>
		/// Draws the layers of <paramref name="stage"/> at the ship's place; the crew and decals go
		/// with the lower stage, after its layers. While a toolbox is open only the layers drawn for
		/// the local player and the non-roof layers show.
		/// </summary>
		public void DrawStage(ShipRenderStage stage, bool isToolbox)
		{
			RefreshGeometry();
			float alpha = GetFtlAlpha();
			if (alpha <= 0f)
			{
				return;
			}
			using (App.Graphics.PushTransformMultiply(_ship.WorldTransform))
			{
				DrawLayers(GetStageLayers(stage), isToolbox, false);
				if (stage == ShipRenderStage.Lower)
				{
					DrawDecalsAndCrew();
				}
			}
		}

		void DrawLayers(List<ShipRenderLayerRules> layers, bool isToolbox, bool ghost)
		{
			foreach (ShipRenderLayerRules layer in layers)
			{
				if (layer.IsRoof && (isToolbox || RoofOpacity <= 0f))
				{
					continue;
				}
				if (layer.DrawForLocalPlayerOnly && !_ship.IsLocalPlayerShip)
				{
					continue;
				}
				if (ghost && !layer.DrawWithShipGhost)
				{
					continue;
				}
				AtlasQuadManager quads = GetLayerQuadsFor(layer);
				if (quads == null || quads.Count == 0)
				{
					continue;
				}
				App.Graphics.SetToMaterial(ghost ? layer.GhostMaterial : layer.Material);
				quads.DrawForEachTexture(layer.AtlasTextures);
			}
		}

		AtlasQuadManager GetLayerQuadsFor(ShipRenderLayerRules layer)
		{
			foreach (var (id, rules) in _ship.Rules.RenderLayers)
			{
				if (rules == layer)
				{
					return _layerQuads.TryGetValue(id, out AtlasQuadManager quads) ? quads : null;
				}
			}
			return null;
		}

		void DrawDecalsAndCrew()
		{
			DecalQuads1.Draw();
			DecalQuads2.Draw();
			foreach (Action callback in _preCrewDrawCallbacks)
			{
				callback();
			}
			_preCrewDrawCallbacks.Clear();
		}

		List<ShipRenderLayerRules> GetStageLayers(ShipRenderStage stage) => stage switch
		{
			ShipRenderStage.Lowest => _ship.Rules.LowestRenderLayers,
			ShipRenderStage.Lower => _ship.Rules.LowerRenderLayers,
			ShipRenderStage.Upper => _ship.Rules.UpperRenderLayers,
			ShipRenderStage.Indicators => _ship.Rules.IndicatorsRenderLayers,
			_ => throw new NotSupportedException($"Unknown {nameof(ShipRenderStage)} '{stage}'."),
		};

		/// <summary>
		/// Draws the ship's ghost (its ghost layers in one colour) centred on
		/// <paramref name="center"/>, turned <paramref name="rotation"/> and scaled
		/// <paramref name="scale"/> about <paramref name="pivot"/> (a point of the ship).
		/// </summary>
		public void DrawShipGhost(Vector2 center, Direction rotation, Color colorScale, float scale, Vector2 pivot)
		{
			RefreshGeometry();
			Matrix transform = Matrix.Translation(center) * Matrix.RotationZ(rotation) * Matrix.Scaling(scale, scale) * Matrix.Translation(-pivot);
			using (App.Graphics.PushTransformMultiply(transform))
			{
				App.Graphics.Color = colorScale;
				for (int i = 0; i <= (int)ShipRenderStage.Indicators; i++)
				{
					DrawLayers(GetStageLayers((ShipRenderStage)i), false, true);
				}
				App.Graphics.Color = Color.White;
			}
		}
		#endregion

		#region Screenshots
		/// <summary>
		/// The ship drawn into a new texture of <paramref name="pixelSize"/>, fitted with some
		/// padding; the roofs show only with <paramref name="includeRoofLayer"/>.
		/// </summary>
		public RenderTarget CaptureScreenShot(IntVector2 pixelSize, bool includeRoofLayer)
		{
			RenderTarget rt = App.Graphics.CreateRenderTarget(pixelSize);
			CaptureScreenShot(rt, includeRoofLayer);
			return rt;
		}

		/// <summary>
		/// The ship drawn at full size (a fixed number of pixels per cell).
		/// </summary>
		public RenderTarget CaptureFullSizeScreenShot(bool includeBlueprintLayer)
		{
			Rect bounds = ((Rect)_ship.Parts.BoundingRect.GetValueOrDefault(IntRect.Zero)).Inflate(BOUNDS_EXTEND, BOUNDS_EXTEND);
			var size = new IntVector2((int)(bounds.Width * FULL_SIZE_PIXELS_PER_CELL), (int)(bounds.Height * FULL_SIZE_PIXELS_PER_CELL));
			return CaptureScreenShot(size, includeBlueprintLayer);
		}

		void CaptureScreenShot(RenderTarget rt, bool includeRoofLayer)
		{
			RefreshGeometry();
			int pixelWidth = rt.SourceSize.X;
			int pixelHeight = rt.SourceSize.Y;
			Rect bounds = ((Rect)_ship.Parts.BoundingRect.GetValueOrDefault(IntRect.Zero)).Inflate(BOUNDS_EXTEND, BOUNDS_EXTEND);
			float zoom = Mathx.Min(pixelWidth / bounds.Width, pixelHeight / bounds.Height);

			using (App.Graphics.BeginDraw())
			{
				IntRect? oldViewport = App.Graphics.Viewport;
				App.Graphics.Viewport = new IntRect(0, 0, pixelWidth, pixelHeight);
				using (App.Graphics.PushTransform())
				using (App.Graphics.PushClipper())
				using (App.Graphics.PushRenderTarget(rt))
				{
					App.Graphics.Transform = Matrix.Translation(-bounds.Center) * Matrix.Scaling(2f / pixelWidth * zoom, -2f / pixelHeight * zoom);
					App.Graphics.Clipper = null;
					App.Graphics.Clear(Color.Zero);
					for (int i = 0; i <= (int)ShipRenderStage.Upper; i++)
					{
						DrawLayers(GetStageLayers((ShipRenderStage)i), !includeRoofLayer, false);
						if (i == (int)ShipRenderStage.Lower)
						{
							DrawDecalsAndCrew();
						}
					}
				}
				App.Graphics.Viewport = oldViewport;
			}
		}
		#endregion
	}
}
