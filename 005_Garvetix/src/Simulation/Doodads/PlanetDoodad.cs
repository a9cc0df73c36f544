/*
 * Places a planet in the simulation as a backdrop. Its stored state is an origin location, an
 * origin scale and a distance; each camera draws it moved and shrunk by a parallax computed from
 * that distance. The doodad owns up to three scene components. A PlanetRenderer builds the planet
 * texture in ever larger passes and queues itself with the doodads manager to be drawn in distance
 * order. A PlanetLightSource is optional, and so is a ProximityDamage that registers avoidance
 * circles and draws a damage ring. Changing Style or Seed replaces the renderer, and Style also
 * adds or drops the other components to match the new rules.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Planets;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Creative.Gui;
using Garvetix.Ships;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Performance;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using ReflectiveSerializationAttribute = Halfling.Serialization.ReflectiveSerializationAttribute;
using SerializeAttribute = Halfling.Serialization.SerializeAttribute;

namespace Garvetix.Simulation.Doodads;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Planet")]
internal partial class PlanetDoodad : Doodad, ITransformableSimObject, IDeletableSimObject, IConfigurableSimObject
{
	public PlanetDoodadRules Rules
	{
		// Unsafe.As does no runtime type check, so base.Rules must always hold a
		// PlanetDoodadRules; the Style setter keeps this by assigning only rules looked up by a
		// style ID.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => Unsafe.As<PlanetDoodadRules>(base.Rules);
	}

	/// <summary>
	/// Not serialized: the constructor that reads saved data rebuilds it from Rules.ID, so a loaded
	/// planet's style follows its rules.
	/// </summary>
	private MPValue<ID<DoodadRules>> _style;

	public MPValue<ID<DoodadRules>> Style
	{
		get => _style;
		set
		{
			// Only a change to the confirmed style rebuilds anything, so assigning an MPValue
			// whose confirmed ID is unchanged just stores it.
			bool changed = value.Confirmed != _style.Confirmed;
			if (changed)
			{
				Components.Remove(_renderer);
				_renderer.Dispose();
				
				if (_proximityDamage != null)
				{
					Components.Remove(_proximityDamage);
					_proximityDamage = null;
				}
			}
			_style = value;
			if (changed)
			{
				// These fractions must be taken while Rules still returns the old rules, because
				// the next assignment swaps them. Scale and distance then keep their relative
				// place in the new ranges: for example, origin scale 2 in range 1..3 is halfway,
				// and becomes 6 in a new range 4..8.
				float scaleT = Mathx.InverseLerp(Rules.ScaleRange, _originScale);
				float distanceT = Mathx.InverseLerp(Rules.DistanceRange, _distance.Confirmed);

				base.Rules = GameApp.Rules.GetDoodadRules(_style.Confirmed);
				
				_originScale = Mathx.Lerp(Rules.ScaleRange, scaleT);
				_distance = new (Mathx.Lerp(Rules.DistanceRange, distanceT));
				// A new renderer is never instant, so after a style change the planet reappears
				// through the low-resolution passes of GeneratePlanetLODs.
				_renderer = new (this, Rules, instant: false, textureScale: _textureScale);
				Components.Add(_renderer);

				// An existing light source is kept rather than rebuilt, because it reads location
				// and distance from the doodad each time and holds nothing from the old rules.
				if (Rules.IsLightSource)
				{
					if (_lightSource == null)
					{
						_lightSource = new PlanetLightSource(this);
						Components.Add(_lightSource);
					}
				}
				else if (_lightSource != null)
				{
					Components.Remove(_lightSource);
					_lightSource = null;
				}
				
				// Unlike the light source, proximity damage was removed above whenever the style
				// changed, so it is always built fresh from the new rules' radii and the adjusted
				// origin scale.
				if (Rules.ProximityDamage != null)
				{
					_proximityDamage = new (this, Rules.ProximityDamage);
					Components.Add(_proximityDamage);
				}
			}
		}
	}

	[Serialize]
	private MPValue<uint> _seed;

	public MPValue<uint> Seed
	{
		get => _seed;
		set
		{
			// The seed feeds planet generation, so a new confirmed seed needs a new renderer;
			// style, scale and distance stay as they are.
			bool changed = value.Confirmed != _seed.Confirmed;
			if (changed)
			{
				Components.Remove(_renderer);
				_renderer.Dispose();
			}
			_seed = value;
			if (changed)
			{
				_renderer = new (this, Rules, instant: false, textureScale: _textureScale);
				Components.Add(_renderer);
			}
		}
	}
	
	/// <summary>
	/// The origin location and origin scale are where and how large the planet is before parallax;
	/// the camera-space transform is derived from them on each draw.
	/// </summary>
	[Serialize]
	private Vector2 _originLoc;
	[Serialize]
	private float _originScale;
	[Serialize]
	private MPValue<float> _distance;

	public MPValue<float> Distance
	{
		get => _distance;
		set => _distance = value;
	}

	/// <summary>
	/// Saved data without this field loads with 1, which keeps the rules' texture size unchanged.
	/// </summary>
	[Serialize(Optional = true, DefaultValue = 1f)]
	private float _textureScale;

	RotRect ISelectableSimObject.SelectionRect
	{
		// Selection uses the square around the renderer's circle, turned by the world rotation, so
		// a click near a corner can still select a round planet.
		get => _renderer.Circle.BoundingRect.RotateAroundCenter((float)WorldRotation);
	}

	private PlanetRenderer _renderer;
	private PlanetLightSource _lightSource;
	private ProximityDamage _proximityDamage;

	public PlanetDoodad(PlanetDoodadRules rules, uint seed, Vector2 originLoc, float originScale, float distance, bool instant, bool isForMenu = false, float textureScale = 1f, ObjectID id = default, HashSet<ID<SimObjectSpawner>> spawnTags = null)
		: base(rules, id, spawnTags)
	{
		_style = new (rules.ID);
		_seed = new (seed);
		_originLoc = originLoc;
		_originScale = originScale;
		_distance = new (distance);
		_textureScale = textureScale;
		// The fields must be set before this call, because the renderer and the proximity damage
		// read the seed, texture scale and origin scale when they are built.
		ConstructComponents(instant, isForMenu);
	}

	[GenericConstructor]
	public PlanetDoodad(GenericSerialReader reader)
		: base(reader)
	{
		// From this point on SimObject core constructor is complete and the game rules reference has been resolved
		_style = new(Rules.ID);

		// In case we have map overrides, also take the planet rotation from there. but it cannot be spawned with rotation, ever.
		base.Rotation = reader.ReadOptionalFromPath("Rotation", Direction.Zero, ReadFlags.None, progressTracker: null);
		
		// Planets loaded from saved data skip the progressive passes and are generated at full
		// size when first activated.
		ConstructComponents(instant: true);
	}

	[MemberNotNull(nameof(_renderer))]
	private void ConstructComponents(bool instant, bool isForMenu = false)
	{
		_renderer = new PlanetRenderer(this, Rules, instant, textureScale: _textureScale);
		Components.Add(_renderer);
		
		// Menu planets get only a renderer: no light is added to the scene and no damage areas are
		// registered.
		if (!isForMenu)
		{
			if (Rules.IsLightSource)
			{
				_lightSource = new (this);
				Components.Add(_lightSource);
			}

			if (Rules.ProximityDamage != null)
			{
				_proximityDamage = new (this, Rules.ProximityDamage);
				Components.Add(_proximityDamage);
			}
		}
	}

	public override void WriteTo(GenericSerialWriter writer)
	{
		base.WriteTo(writer);
		// Pairs with the optional "Rotation" read in the loading constructor; a missing entry
		// loads as Direction.Zero.
		writer.WriteToPath("Rotation", Rotation, WriteFlags.None, progressTracker: null);
	}

	bool ISelectableSimObject.IntersectsWith(RotRect rr)
	{
		return _renderer.Circle.IntersectsWith(ref rr);
	}

	void IDeletableSimObject.DeleteSelf()
	{
		Sim.Doodads.Remove(this, true);
	}

	Vector2 ITransformableSimObject.WorldCenter
	{
		get => WorldLocation;
	}

	float ITransformableSimObject.WorldScale
	{
		get => WorldUniformScale;
	}

	float ITransformableSimObject.MinWorldScale
	{
		// The editor's scale limits are the rules' origin-scale range as the current camera sees
		// it at this distance, so they shrink as the planet gets farther away.
		get => GetScaleFactor(Sim.Camera.Camera, _distance.Confirmed) * Rules.ScaleRange.Min;
	}

	float ITransformableSimObject.MaxWorldScale
	{
		get => GetScaleFactor(Sim.Camera.Camera, _distance.Confirmed) * Rules.ScaleRange.Max;
	}

	bool ITransformableSimObject.SetLocalTransform(Vector2 localCenter, Direction localRot, float localScale)
	{
		// Only the stored origin values change here; the scene node is placed again from them
		// before each camera draws, so nothing else needs updating and the call always reports
		// success.
		_originLoc = localCenter;
		Rotation = localRot;
		_originScale = localScale;
		return true;
	}

	void ITransformableSimObject.GetLocalTransform(Vector2 worldCenter, Direction worldRot, float worldScale, out Vector2 localCenter, out Direction localRot, out float localScale)
	{
		localCenter = GetOriginLocationFromVisual(Sim.Camera.Camera, worldCenter, _distance.Confirmed);
		localRot = worldRot;
		// The dragged visual scale is turned back into an origin scale and clamped to the rules'
		// range, which keeps SetLocalTransform within the same limits as Min/MaxWorldScale.
		localScale = Mathx.Clamp(GetOriginScaleFromVisual(Sim.Camera.Camera, worldScale, _distance.Confirmed), Rules.ScaleRange);
	}

	void ITransformableSimObject.DrawGhost(Vector2 worldCenter, Direction worldRot, float worldScale, Color color)
	{
		_renderer.DrawGhost(worldCenter, worldRot, worldScale, color);
	}

	private PlanetDoodadConfigWindow _configWindow;

	void IConfigurableSimObject.ShowConfigWindow()
	{
		// One config window per planet: a second request brings the open one to the front instead
		// of creating another.
		if (_configWindow != null)
			Game.Gui.FloatingWindows.Children.RaiseToFront(_configWindow);
		else
		{
			var w = new PlanetDoodadConfigWindow(Game, this);
			Game.Gui.FloatingWindows.AddChild(w);
			
			w.ScreenRect = Rect.CenteredOn(Game.Gui.FloatingWindows.ScreenRect.Center, w.ScreenRect.Size);
			
			w.SelfActive = true; // opening the window activates it.
			
			// Clearing the field when the window deactivates lets the next request create a fresh
			// window, while the old one is unparented once it stops rendering.
			w.SelfDeactivated += (a, b) => _configWindow = null;
			w.SelfRenderingDeactivated += (_, _) => w.Unparent();
			
			_configWindow = w;
		}
	}

	public static float GetScaleFactor(SceneCamera cam, float distance)
	{
		if (cam == null)
			throw new ArgumentNullException(nameof(cam));
		
		// The camera's world scale acts as its distance to the plane at distance zero, so the
		// factor is camScale / (camScale + distance). For example, camScale 2 and distance 6 give
		// 0.25, and distance 0 gives 1, which means no shrinking.
		float camScale = cam.Node.WorldUniformScale;
		float distToCam = camScale + distance;

		return camScale / distToCam;
	}

	public static float GetParallax(SceneCamera cam, float distance)
	{
		if (cam == null)
			throw new ArgumentNullException(nameof(cam));
		
		float camScale = cam.Node.WorldUniformScale;
		
		// This is 1 minus GetScaleFactor: camScale 2 and distance 6 give 0.75, and distance 0
		// gives 0, so a planet at zero distance stays fixed in the world.
		return 1 - (camScale / (camScale + distance));
	}

	public static float GetOriginScaleFromVisual(SceneCamera cam, float visualScale, float distance)
	{
		if (cam == null)
			throw new ArgumentNullException(nameof(cam));

		// Divides by the factor that GetVisualScaleFromOrigin multiplies by; with factor 0.25, a
		// visual scale of 10 comes from an origin scale of 40.
		return visualScale / GetScaleFactor(cam, distance);
	}

	/// <summary>
	/// Where the planet is drawn, seen through <paramref name="cam"/>: its origin moved toward the
	/// camera by the parallax, so a far planet follows the camera more.
	/// </summary>
	public static Vector2 GetVisualLocationFromOrigin(SceneCamera cam, Vector2 originLoc, float distance)
	{
		if (cam == null)
			throw new ArgumentNullException(nameof(cam));

		// Example: origin (0,0), camera at (100,0) and parallax 0.75 put the planet at (75,0),
		// three quarters of the way toward the camera.
		return Vector2.Lerp(originLoc, cam.Node.WorldLocation, GetParallax(cam, distance));
	}

	/// <summary>
	/// Inverse of <see cref="GetVisualLocationFromOrigin"/>: the origin that is drawn at
	/// <paramref name="visualLoc"/>.
	/// </summary>
	public static Vector2 GetOriginLocationFromVisual(SceneCamera cam, Vector2 visualLoc, float distance)
	{
		if (cam == null)
			throw new ArgumentNullException(nameof(cam));

		// visual = origin + parallax * (camera - origin), and 1 - parallax is the scale factor.
		return (visualLoc - cam.Node.WorldLocation * GetParallax(cam, distance)) / GetScaleFactor(cam, distance);
	}

	public static float GetVisualScaleFromOrigin(SceneCamera cam, float originScale, float distance)
	{
		if (cam == null)
			throw new ArgumentNullException(nameof(cam));
		
		return originScale * GetScaleFactor(cam, distance);
	}

	Vector3 GetLightNormal()
	{
		// The light normal is computed from the origin position with the confirmed distance as
		// depth, not from where the current camera draws the planet.
		var loc = new Vector3(_originLoc, _distance.Confirmed);
		return Sim.Rendering.GetLightNormal(loc);
	}

	Direction ITransformableSimObject.WorldRotation => WorldRotation;
	
	private partial class PlanetRenderer : SceneComponent, IPlanetRenderer, IMinimapDoodad
	{
		public Circle Circle
		{
			get
			{
				var pos = Node.WorldLocation;
				// The radius is half the node's world scale times the largest layer scale; for
				// example, world scale 10 and a largest layer of 1.2 give radius 6.
				return new Circle(pos, (Node.WorldUniformScale / 2) * _maxLayerScale);
			}
		}

		private readonly PlanetDoodad _doodad;
		private readonly PlanetDoodadRules _rules;
		private readonly PlanetStyleRules _style;
		
		private readonly float _maxLayerScale;
		
		/// <summary>
		/// Cancelled by Dispose so that a running GeneratePlanetLODs stops and throws away a pass
		/// that finishes after the renderer is gone.
		/// </summary>
		private readonly CancellationTokenSource _cancelSource = new();

		private Planet _planet;
		private RenderTarget _prerendered;

		private readonly IntVector2 _textureSize;
		
		public void Dispose()
		{
			_cancelSource.Cancel();
			_planet?.Dispose();
			_prerendered?.Dispose();
		}
		
		public void Draw()
		{
			DrawGhost(Node.WorldLocation, Node.WorldRotation, Node.WorldUniformScale, Color.White);
		}

		/// <summary>
		/// Draws the planet centred on <paramref name="worldCenter"/>, <paramref name="worldScale"/>
		/// across, tinted by <paramref name="color"/>; nothing before its first texture is made. The
		/// planet keeps the rotation it was generated with.
		/// </summary>
		public void DrawGhost(Vector2 worldCenter, Direction worldRot, float worldScale, Color color)
		{
			// Until the first pass of GeneratePlanetLODs finishes, and in non-instant mode,
			// nothing is drawn.
			if (_planet == null)
				return;
			_planet.Draw(Rect.CenteredOn(worldCenter, new Vector2(worldScale, worldScale)), _doodad.GetLightNormal(),
				_doodad.Sim.Clock.Time, color);
		}

		/// <summary>
		/// On the minimap the planet stands at its origin and origin size, tinted by the rules'
		/// minimap colour.
		/// </summary>
		void IMinimapDoodad.DrawOnMinimap(float pixelScale, Color colorScale, RotRect minimapWorldBounds)
		{
			// The minimap uses the unshifted origin and origin scale, because parallax belongs
			// only to the camera drawing the scene.
			var circle = new Circle(_doodad._originLoc, _doodad._originScale / 2 * _maxLayerScale);
			if (!minimapWorldBounds.IntersectsWith(circle))
				return;
			DrawGhost(_doodad._originLoc, _doodad.WorldRotation, _doodad._originScale, _rules.MinimapColorScale * colorScale);
		}

		/// <summary>
		/// Places the planet where <paramref name="camera"/> sees it (parallax and size by its
		/// distance), before that camera draws.
		/// </summary>
		private void SetTransformForCamera(SceneCamera camera)
		{
			// Positions use the displayed distance, while sorting in CompareTo and the light
			// normal use the confirmed one.
			float distance = _doodad._distance.Displayed;
			Node.Location = GetVisualLocationFromOrigin(camera, _doodad._originLoc, distance);
			Node.UniformScale = GetVisualScaleFromOrigin(camera, _doodad._originScale, distance);
		}

		public int CompareTo(IPlanetRenderer other)
		{
			if (other == null) return 1;
			// The comparison runs from other to this, so an ascending sort puts farther planets
			// first: this at 5 and other at 10 returns a positive value, placing this one after.
			// The cast assumes every IPlanetRenderer is a PlanetRenderer.
			return ((PlanetRenderer)other)._doodad._distance.Confirmed.CompareTo(_doodad._distance.Confirmed);
		}

		public PlanetRenderer(PlanetDoodad doodad, PlanetDoodadRules rules, bool instant, float textureScale)
		{
			_doodad = doodad;
			_rules = rules;
			_style = GameApp.Rules.GetPlanetStyleRules(_rules.StyleID);
			// Each side of the rules' texture size is multiplied by textureScale and rounded; for
			// example, 512 x 512 at scale 0.5 becomes 256 x 256.
			_textureSize = new IntVector2((int)MathF.Round(rules.TextureSize.X * textureScale), (int)MathF.Round(rules.TextureSize.Y * textureScale));
			
			float maxScale = 0f;
			// Null layers count as scale 0, so they never widen the circle.
			foreach (var l in _style.Layers)
				maxScale = Mathx.Max(l?.Scale ?? 0f, maxScale);

			_maxLayerScale = maxScale * textureScale;

			Activated += (a, b) =>
			{
				// The node is moved for each camera just before that camera draws the scene, so a
				// single planet node can serve both the main view and the miniview.
				RootNode.BeforeDraw += OnBeforeSceneDraw;
				RootNode.AfterDraw += OnAfterSceneDraw;
				
				// A planet loaded or spawned instantly is made at full size at once (by now it has
				// its rotation).
				if (instant)
					_planet ??= new Planet(_style, _textureSize, _doodad._seed.Confirmed, extraRot: _doodad.Rotation);
				// generate LODs by creating progressively larger planets in memory, replacing our smaller texture with the results of the next larger texture
				else
					GeneratePlanetLODs();
			};
			// Unhooking here keeps a deactivated renderer from being moved by later scene draws.
			Deactivated += (a, b) =>
			{
				RootNode.BeforeDraw -= OnBeforeSceneDraw;
				RootNode.AfterDraw -= OnAfterSceneDraw;
			};
		}

		protected override void OnComponentActivated()
		{
			// Only rules whose minimap colour has a non-zero alpha put the planet on the minimap;
			// deactivation checks the same test, so adding and removing stay paired.
			if (_rules.MinimapColorScale.A > 0)
				_doodad.Sim.Doodads.AddMinimapDoodad(this);
		}

		protected override void OnComponentDeactivated()
		{
			if (_rules.MinimapColorScale.A > 0)
				_doodad.Sim.Doodads.RemoveMinimapDoodad(this);
		}
		
		private void OnBeforeSceneDraw(object sender, DrawEventArgs e)
		{
			SetTransformForCamera(e.Camera);
		}

		private void OnAfterSceneDraw(object sender, DrawEventArgs e)
		{
			// After the miniview camera has drawn, the node goes back to the main sim camera's
			// transform, so code that reads the node between draws sees the main-view position.
			if (e.Camera == _doodad.Game?.Gui.Miniview.Camera)
			{
				// restore minimview transform
				SetTransformForCamera(_doodad.Sim.Camera.Camera);
			}
		}

		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			// Outside a game (a menu backdrop) every planet is drawn behind the rest of the scene.
			((ISimDoodadsManagerMembers)_doodad.Sim.Doodads).QueuePlanetRender(this, _doodad.Game != null ? _rules.RenderStage : PlanetDoodadRules.PlanetRenderStage.Lower);
		}

		protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			return Circle.BoundingRect;
		}

		private async void GeneratePlanetLODs()
		{
			// The first pass is at most 8 pixels a side, and each pass doubles. For a 100 x 100
			// target the passes are 8, 16, 32, 64 and 100, the last one clamped from 128; a 4 x 4
			// target gets a single 4 x 4 pass.
			int width = Mathx.Min(8, _textureSize.X);
			int height = Mathx.Min(8, _textureSize.Y);

			// If the target size is not 8 times a power of two, the doubling overshoots it, so
			// each pass is clamped to the target and the loop ends after a full-size pass.
			while (width / 2 < _textureSize.X || height / 2 < _textureSize.Y)
			{
				int w = Mathx.Min(width, _textureSize.X);
				int h = Mathx.Min(height, _textureSize.Y);
				
				bool lastPass = w == _textureSize.X && h == _textureSize.Y;
				// Intermediate passes use linear filtering without mipmaps; only the full-size
				// pass keeps the planet's default sampling.
				var overrideSampleMode = lastPass ? (TextureSampleMode?)null : TextureSampleMode.LinearFilteringNoMips;

				Planet planet;
				
				try
				{
					if (_doodad.Game != null) // only thread in a real game
					{
						// Inside a game, every pass goes through the game's single-thread task
						// queue; menu planets use the thread pool.
						planet = await _doodad.Game!.SingleThreadTaskQueue.Run(_ => new Planet(_style, new(w, h), _doodad._seed.Confirmed, _cancelSource.Token, extraRot: _doodad.Rotation, overrideSampleMode: overrideSampleMode));
					}
					else
					{
						planet = await Task.Run(() => new Planet(_style, new(w, h), _doodad._seed.Confirmed, _cancelSource.Token, extraRot: _doodad.Rotation, overrideSampleMode: overrideSampleMode));
					}
				}
				catch (TaskCanceledException)
				{
					break; // In case the desired size was changed our parent will delete us and respawn.
				}

				// Dispose may run while a pass is being built; that late planet is disposed here
				// rather than stored in a disposed renderer.
				if (_cancelSource.IsCancellationRequested)
				{
					planet.Dispose();
					break;
				}

				var old = _planet;

				// The replaced planet and any prerendered target are disposed on the main thread,
				// while the new planet is stored at once so the next draw uses the larger texture.
				App.Director.ExecuteOnMainThread(() =>
				{
					old?.Dispose();
					_prerendered?.Dispose();
					_prerendered = null;
				});
				
				_planet = planet;
				
				width *= 2;
				height *= 2;
			}
		}

		private void OnWorldTransformChanged(object sender, EventArgs e)
		{
			SetNeedsReBound();
		}
	}

	private class PlanetLightSource : SceneComponent, ILightSource
	{
		private readonly PlanetDoodad _doodad;
		
		/// <summary>
		/// The light sits at the origin location, with the displayed distance as its depth.
		/// </summary>
		public Vector3 LightSource => new (_doodad._originLoc, _doodad._distance.Displayed);
		
		public PlanetLightSource(PlanetDoodad doodad)
		{
			if (doodad == null)
				throw new ArgumentNullException(nameof(doodad));

			_doodad = doodad;
			
			Activated += OnActivated;
			Deactivated += OnDeactivated;
		}

		/// <summary>
		/// Registration goes through the scene root's rendering, so the light is active only while
		/// the component is in an active sim scene.
		/// </summary>
		private void OnActivated(object sender, EventArgs e)
		{
			((SimRoot)Node.Root).Rendering.AddLightSource(this);
		}
		
		private void OnDeactivated(object sender, EventArgs e)
		{
			((SimRoot)Node.Root).Rendering.RemoveLightSource(this);
		}
	}

	private class ProximityDamage : SceneComponent, IMinimapDoodad
	{
		private readonly PlanetDoodad _doodad;
		private readonly PlanetDoodadRules.ProximityDamageRules _rules;

		private readonly DamageAvoider _instantKillAvoider;
		private readonly DamageAvoider _raycastAvoider;
		
		private readonly CircleRenderer _raycastDamageCircle;
		private readonly CircleRenderer _raycastDamageMinimapCircle;
		
		/// <summary>
		/// ConditionalWeakTable does not keep its Ship keys alive, so effect entries go away with
		/// their ships.
		/// </summary>
		private readonly ConditionalWeakTable<Ship, CustomEffectInfo> _shipEffects = new();

		public ProximityDamage(PlanetDoodad doodad, PlanetDoodadRules.ProximityDamageRules rules)
		{
			if (doodad == null)
				throw new ArgumentNullException(nameof(doodad));
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));
			
			_doodad = doodad;
			_rules = rules;

			// Rules give the radii relative to the planet's radius: for example, a factor of 1.5
			// with origin scale 200 gives 1.5 × 200 / 2 = 150 world units, computed once at
			// construction.
			if (rules.InstantKillRadius is { } igr)
				_instantKillAvoider = new (doodad, igr * _doodad._originScale / 2);
			
			if (rules.RaycastDamageRadius is { } rdr)
				_raycastAvoider    = new (doodad, rdr * _doodad._originScale / 2);
			
			doodad.WorldTransformChanged += OnWorldTransformChanged;

			FixedUpdateBucket = 7;

			RenderBucket = -1050; // behind Doodads pass but in front of HUD
			// Drawing needs both a raycast radius and a ring style. Draw relies on this flag for
			// its non-null assertions, just as DrawOnMinimap relies on its registration condition.
			RenderingEnabled = rules.RaycastDamageRadius != null && rules.RaycastDamageCircle != null;
			
			if (rules.RaycastDamageRadius != null)
			{
				if (rules.RaycastDamageCircle != null)
					_raycastDamageCircle = new (rules.RaycastDamageCircle);

				if (rules.RaycastDamageMinimapCircle != null)
					_raycastDamageMinimapCircle = new (rules.RaycastDamageMinimapCircle);
			}
		}

		public void Dispose()
		{
			_raycastDamageCircle?.Dispose();
			_raycastDamageMinimapCircle?.Dispose();
		}

		void IMinimapDoodad.DrawOnMinimap(float pixelScale, Color colorScale, RotRect minimapWorldBounds)
		{
			if (!minimapWorldBounds.IntersectsWith(GetRenderCircle())) return;
			
			float radius = _rules.RaycastDamageRadius!.Value * _doodad._originScale / 2;
			
			// The minimap ring's thickness is multiplied by pixelScale; subtracting it from the
			// radius puts the ring's outer edge exactly on the damage radius.
			_raycastDamageMinimapCircle!.Thickness = _rules.RaycastDamageMinimapCircle!.Thickness * pixelScale;
			_raycastDamageMinimapCircle.InnerRadius = radius - _raycastDamageMinimapCircle.Thickness;
			
			Rect uv = _rules.RaycastDamageMinimapCircle.UVRect;
			// The texture is tiled along the circumference and rounded up. For example, radius
			// 150, thickness 10 and UV width 1 give ceil(2π × 150 / 10) = ceil(94.25) = 95
			// repeats.
			uv.Width = Mathx.Ceiling(uv.Width * 2f * MathF.PI * radius / _rules.RaycastDamageMinimapCircle.Thickness);
			_raycastDamageMinimapCircle.UVRect = uv;
			
			_raycastDamageMinimapCircle.Draw(App.Graphics, _doodad._originLoc, colorScale);
		}

		protected override void OnComponentActivated()
		{
			if (_instantKillAvoider != null)
				_doodad.Sim.Doodads.AddAvoidableDoodad(_instantKillAvoider);
			if (_raycastAvoider != null)
				_doodad.Sim.Doodads.AddAvoidableDoodad(_raycastAvoider);
			if (_rules.RaycastDamageRadius != null && _rules.RaycastDamageMinimapCircle != null)
				_doodad.Sim.Doodads.AddMinimapDoodad(this);
		}
		
		protected override void OnComponentDeactivated()
		{
			if (_instantKillAvoider != null)
				_doodad.Sim.Doodads.RemoveAvoidableDoodad(_instantKillAvoider);
			if (_raycastAvoider != null)
				_doodad.Sim.Doodads.RemoveAvoidableDoodad(_raycastAvoider);
			if (_rules.RaycastDamageRadius != null && _rules.RaycastDamageMinimapCircle != null)
				_doodad.Sim.Doodads.RemoveMinimapDoodad(this);
			
			// Continuous effects are only ended for ships still in a sim, and with immediate false
			// they finish normally instead of being cut off.
			foreach ((var ship, var effect) in _shipEffects)
			{
				if (ship.Sim != null)
					effect.Node.EndContinuous(immediate: false);
			}
		}

		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			if (_doodad.Game == null || !_doodad.Game.Gui.RootWidget.SelfActive) return; // don't render this in menu..
			
			float radius = _rules.RaycastDamageRadius!.Value * _doodad._originScale / 2;
			
			// The ring thickness follows camera zoom by the rules' exponent: exponent 1 with
			// camera scale 2 doubles it, and exponent 0 keeps it fixed.
			_raycastDamageCircle!.Thickness = _rules.RaycastDamageCircle!.Thickness * Mathx.Pow(camera.Node.WorldUniformScale, _rules.RaycastDamageCircleThicknessZoomExponent);
			_raycastDamageCircle.InnerRadius = radius - _raycastDamageCircle.Thickness;
			
			Rect uv = _rules.RaycastDamageCircle.UVRect;
			uv.Width = Mathx.Ceiling(uv.Width * 2f * MathF.PI * radius / _rules.RaycastDamageCircle.Thickness);
			_raycastDamageCircle.UVRect = uv;
			
			_raycastDamageCircle.Draw(App.Graphics, _doodad._originLoc, Color.White);
		}

		protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			return GetRenderCircle().BoundingRect;
		}

		private Circle GetRenderCircle()
		{
			float radius = _rules.RaycastDamageRadius!.Value * _doodad._originScale / 2;
			return new Circle(_doodad._originLoc, radius);
		}

		private void OnWorldTransformChanged(object sender, EventArgs e)
		{
			SetNeedsReBound();
		}

		/// <summary>
		/// A custom effect shape that sits on a ship. Hit tests use the ship's bounding circle,
		/// FindClosestPoint returns its input, and random points are drawn from Points.
		/// </summary>
		private class CustomEffectInfo : ICustomEffectShape
		{
			public readonly Ship Ship;
			public readonly MultiMediaEffectNode Node;
			public readonly List<Vector2> Points = [];

			public CustomEffectInfo(Ship ship, MultiMediaEffectNode node)
			{
				Ship = ship;
				Node = node;
				
				node.Parameters.CustomShape = this;
			}

			bool ICustomEffectShape.IntersectsWith(RotRect rr) => Ship.WorldBoundingCircle.IntersectsWith(rr);
			bool ICustomEffectShape.IntersectsWith(Circle c) => Ship.WorldBoundingCircle.IntersectsWith(c);
			Vector2 ICustomEffectShape.FindClosestPoint(Vector2 point) => point;
			Vector2 ICustomEffectShape.GetRandomPoint(Rand rand) => rand.SelectElement(Points);
		}
	}

	private class DamageAvoider : IAvoidableDoodad
	{
		private readonly PlanetDoodad _doodad;
		
		private readonly float _radius;

		public Circle WorldCircle => new Circle(_doodad._originLoc, _radius);

		/// <summary>
		/// Infinite mass and zero velocity make the damage circle a fixed obstacle for whatever
		/// avoids it.
		/// </summary>
		float IAvoidableDoodad.Mass => float.PositiveInfinity;
		Vector2 IAvoidableDoodad.LinearVelocity => Vector2.Zero;
		
		public DamageAvoider(PlanetDoodad doodad, float radius)
		{
			_doodad = doodad;
			_radius = radius;
		}

		bool IAvoidableDoodad.MatchesTags(HashSet<ID<SimObjectSpawner>> tags)
			=> tags != null && _doodad.Tags != null && tags.Overlaps(_doodad.Tags);
	}

	/// <summary>
	/// Comparable so the doodads manager can order the queued planets by distance before calling
	/// Draw on each one.
	/// </summary>
	public interface IPlanetRenderer : IComparable<IPlanetRenderer>
	{
		void Draw();
	}

	/// <summary>
	/// Drawing reaches the queue through this interface by casting Sim.Doodads to it, so the
	/// doodads manager must implement it.
	/// </summary>
	public interface ISimDoodadsManagerMembers
	{
		void QueuePlanetRender(IPlanetRenderer planet, PlanetDoodadRules.PlanetRenderStage stage);
	}
}
