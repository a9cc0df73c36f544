/*
 * A point of interest that can start out undiscovered, shows a HUD indicator, and can remove
 * itself from the sim when set conditions are met. While it is active and undiscovered it sits in
 * a spatial tree kept per SimRoot. MarkAllDiscovered queries that tree by area and clears
 * IsUndiscovered. That setter takes the doodad out of the tree, raises Discovered, tells the
 * game's event hub and may remove the doodad. Both constructors end in CreateComponents, which
 * hooks activation and deactivation; those handlers add or drop the tree entry and the
 * auto-removal subscriptions. The nested indicator source reads the doodad's rules and state to
 * choose visibility, icons, mouseover text and mission marks.
 */
namespace Garvetix.Simulation.Doodads;

using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Career;
using Garvetix.Modes.Career.Missions;
using Garvetix.Modes.Career.Missions.Objectives;
using Garvetix.Modes.Creative.Gui;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Special;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Input;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

[SerialDerivedType(TypeName = "POI")]
[ReflectiveSerialization(Explicit = true)]
class POIDoodad :
	Doodad,
	ITransformableSimObject,
	ISelectableSimObject, IDeletableSimObject,
	IConfigurableSimObject
{
	/// <summary>
	/// No type check is made, so the base rules object must really be a POIDoodadRules for this to
	/// be valid.
	/// </summary>
	public new POIDoodadRules Rules =>
		Unsafe.As<POIDoodadRules>(base.Rules);

	public POIIndicatorSource? IndicatorSource { get; private set; }

	[Serialize]
	public POIDoodadRules.Parameters Parameters { get; init; }

	[Serialize(Optional = true)]
	public string? CustomName { get; set; }
	/// <summary>
	/// The escaped form is what the mouseover text uses, since that text carries markup such as the
	/// gray tag added for missions.
	/// </summary>
	public string? XmlSafeCustomName => CustomName == null ? null : StringTools.EscapeForXml(CustomName);

	[Serialize(Optional = true)]
	public ObjectID? AutoRemoveWhenLandmarkDiscovered { get; private set; }
	[Serialize(Optional = true)]
	public List<ObjectiveTargetShip>? AutoRemoveWhenShipsDestroyed { get; private set; }

	/// <summary>
	/// A tree exists per SimRoot; the weak table does not keep a sim alive. Entries are added only
	/// on activation or rediscovery, and removed on discovery or deactivation.
	/// </summary>
	private static readonly ConditionalWeakTable<SimRoot, GeoTree<POIDoodad, Circle>> s_undiscovered = new();

	private bool p_isUndiscovered;
	[Serialize(Optional = true)]
	public bool IsUndiscovered
	{
		get => p_isUndiscovered; set
		{
			// Setting the same value does nothing, so events fire only on a real change. When
			// inactive, only the flag is stored and OnActivated registers the doodad later.
			if (value != p_isUndiscovered)
			{
				p_isUndiscovered = value;
				if (IsActive)
				{
					if (p_isUndiscovered)
					{
						AddToUndiscovered();
						Undiscovered?.Invoke(this, EventArgs.Empty);
					}
					else
					{
						// The tree entry is dropped before any handler runs, so a handler that
						// queries the tree no longer finds this doodad.
						RemoveFromUndiscovered();
						Discovered?.Invoke(this, EventArgs.Empty);
						Game?.EventHub.OnPOIDiscovered(this);
						if (Parameters?.AutoRemoveWhenDiscovered == true)
						{
							// Removal comes last, so the Discovered handlers and the event hub see
							// the doodad while it is still in the sim.
							Sim?.Doodads.Remove(this);
						}
					}
				}
			}
		}
	}

	public bool IsExplored
	{
		// Returns false only when all four hold: the doodad is undiscovered, HideIfUnexplored is
		// set, the sim runs in career mode, and the exploration map does not cover a circle at
		// Location with radius WorldUniformScale.
		get
		{
			if (!IsUndiscovered) { return true; }
			if (Parameters?.HideIfUnexplored != true) { return true; }
			if (Sim.Mode is not CareerSimModeManager careerSim) { return true; }
			return careerSim.Exploration.IsExplored(new Circle(Location, WorldUniformScale));
		}
	}

	// Note: some of these parameters correspond to properties on the object.
	public POIDoodad(POIDoodadRules rules,
		Vector2 loc, POIDoodadRules.Parameters parameters,
		ObjectID id = default, ObjectID? autoRemoveWhenLandmarkDiscovered = null,
		List<ObjectiveTargetShip>? autoRemoveWhenShipsDestroyed = null,
		HashSet<ID<SimObjectSpawner>>? spawnTags = null)
		: base(rules, id, spawnTags)
	{
		Parameters = parameters;
		Location = loc;
		AutoRemoveWhenLandmarkDiscovered =
			autoRemoveWhenLandmarkDiscovered;
		AutoRemoveWhenShipsDestroyed = autoRemoveWhenShipsDestroyed;
		// Null parameters or a null Undiscovered value fall back to the rules default. The object
		// is not active yet, so only the flag is stored here.
		IsUndiscovered = parameters?.Undiscovered ?? rules.DefaultToUndiscovered;

		CreateComponents();
	}

	[GenericConstructor]
	public POIDoodad(GenericSerialReader reader)
		: base(reader)
	{
		// Location is read by hand under the same path that WriteTo writes it to.
		Location = reader.ReadFromPath<Vector2>("Location");

		CreateComponents();
	}

	void CreateComponents()
	{
		// Without a HudIcon no indicator is made, and IndicatorSource stays null.
		if (Rules.HudIcon != null)
		{
			Components.Add(IndicatorSource = new POIIndicatorSource(this));
		}
		Activated += OnActivated;
		Deactivated += OnDeactivated;
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		base.GetIntegrityHash(iHash);
		Location.GetIntegrityHash(iHash);
		Rotation.GetIntegrityHash(iHash);
		Scale.GetIntegrityHash(iHash);
		// A missing landmark ID hashes as the default ID.
		AutoRemoveWhenLandmarkDiscovered.GetValueOrDefault().GetIntegrityHash(iHash);
		if (AutoRemoveWhenShipsDestroyed == null)
		{
			// A null list hashes like an empty one, as a count of 0.
			0.GetIntegrityHash(iHash);
		}
		else
		{
			AutoRemoveWhenShipsDestroyed.Count.GetIntegrityHash(iHash);
			for (int i = 0; i < AutoRemoveWhenShipsDestroyed.Count; i++)
			{
				AutoRemoveWhenShipsDestroyed[i].GetIntegrityHash(iHash);
			}
		}
		IsUndiscovered.GetIntegrityHash(iHash);
	}

	public MissionAssociation GetMissionAssociation(out Mission? mission)
	{
		// Mission links exist only in career game mode; any other mode gives None and a null
		// mission.
		if (Game?.Mode is CareerGameModeManager ctx) { return ctx.Missions.GetMissionAssociation(this, out mission); }
		mission = null;
		return MissionAssociation.None;
	}
	public override void WriteTo(GenericSerialWriter writer)
	{
		base.WriteTo(writer);
		writer.WriteToPath("Location", Location);
	}

	public class POIIndicatorSource : ObjectIndicatorSource
	{
		public POIDoodad Doodad { get; }

		public override float UISize => Doodad.Rules.HudIcon.Size.X;
		public override Color Color => Settings.GetCurrentNeutralColor();
		/// <summary>
		/// An IndicatorSort of 5 gives -9995.
		/// </summary>
		public override int Sort => -10_000 + Doodad.Rules.IndicatorSort;
		public override ObjectID SortTiebreaker => Doodad.UniqueID;
		public override bool HasDefaultIcon => true;
		public override bool HasCustomIcon =>
			Doodad.GetMissionAssociation(out _) != MissionAssociation.None;
		public override CommandContext CommandContext =>
			new CommandContext.DoodadContext(Doodad);

		public POIIndicatorSource(POIDoodad doodad)
		{
			if (doodad is null) { throw new ArgumentNullException(nameof(doodad)); }

			Doodad = doodad;
		}

		public override bool? ShouldShowA(out bool allowOffScreen, out bool isPingable)
		{
			// These indicators are never shown off screen and never pingable. No path returns
			// null.
			allowOffScreen = false;
			isPingable = false;
			// A doodad that is undiscovered and not yet explored stays hidden.
			if (!Doodad.IsExplored && Doodad.IsUndiscovered) { return false; }
			if (Doodad.Parameters?.ShowOnlyInFog == true)
			{
				// With ShowOnlyInFog set, the icon shows only while the location lies outside
				// every local player sight circle.
				return !Sim.Ships.LocalPlayerSightCirclesContains(Doodad.WorldLocation);
			}
			return true;
		}
		public override void GetIcons(out ISprite? normal, out ISprite? highlighted, out ISprite? pressed)
		{
			// The undiscovered icon is optional; when it is absent, the normal HudIcon is used in
			// either state.
			if (Doodad.IsUndiscovered && Doodad.Rules.UndiscoveredHudIcon != null)
			{
				normal = highlighted = pressed = Doodad.Rules.UndiscoveredHudIcon;
			}
			else
			{
				normal = highlighted = pressed = Doodad.Rules.HudIcon;
			}
		}

		/// <summary>
		/// The mark of the POI's mission, tracked or not, at its offset from the icon's middle.
		/// </summary>
		public override void DrawCustomIcon(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale, InputState inputState)
		{
			var missions = GameApp.Rules.CareerMode.Gui.Missions;
			// Any association other than Tracked, including None, draws the untracked mark.
			if (Doodad.GetMissionAssociation(out _) == MissionAssociation.Tracked)
				DrawIconMark(gfx, missions.TrackedMissionPOIIcon, uiScreenRect.Center + missions.TrackedMissionPOIIconOffset, colorScale);
			else
				DrawIconMark(gfx, missions.UntrackedMissionPOIIcon, uiScreenRect.Center + missions.UntrackedMissionPOIIconOffset, colorScale);
		}

		public override string? GetMouseoverText()
		{
			string? name;
			// Once discovered, the custom name wins. While undiscovered, the rules' undiscovered
			// description comes first and the custom name is a fallback.
			if (!Doodad.IsUndiscovered)
			{
				name = Doodad.XmlSafeCustomName ?? Doodad.Rules.DescriptionKey?.Text;
			}
			else
			{
				name = Doodad.Rules.UndiscoveredDescriptionKey?.Text
					?? Doodad.XmlSafeCustomName ?? Doodad.Rules.DescriptionKey?.Text;
			}
			Doodad.GetMissionAssociation(out var mission);
			if (mission != null)
			{
				// If no name was found, the null concatenates as empty and only the mission line
				// is returned.
				name += $"\n<gray>{mission.Name}</gray>";
			}
			return name;
		}

		public override void OnClicked()
		{
			Doodad.FocusCamera();
		}
		public override void OnFocusClicked()
		{
			Doodad.FocusCamera();
		}
	}

	#region Interfaces
	public event EventHandler<EventArgs>? Discovered;
	public event EventHandler<EventArgs>? Undiscovered;

	Vector2 ITransformableSimObject.WorldCenter => WorldLocation;
	float ITransformableSimObject.WorldScale => WorldUniformScale;
	/// <summary>
	/// Scale and rotation are fixed, which matches SetLocalTransform applying only the center.
	/// </summary>
	float ITransformableSimObject.MinWorldScale => 1f;
	bool ITransformableSimObject.CanScale => false;
	bool ITransformableSimObject.CanRotate => false;
	Direction ITransformableSimObject.WorldRotation => WorldRotation;

	RotRect ISelectableSimObject.SelectionRect
	{
		get
		{
			// A tiny box centered on Location, so selection works like a point.
			return new RotRect(Location, new Vector2(0.01f), Direction.Zero);
		}
	}

	bool ISelectableSimObject.IntersectsWith(RotRect rr)
	{
		return rr.Contains(Location);
	}

	void IDeletableSimObject.DeleteSelf()
	{
		Sim.Doodads.Remove(this, dispose: true);
	}

	bool ITransformableSimObject.SetLocalTransform(Vector2 localCenter, Direction localRot, float localScale)
	{
		// Rotation and scale arguments are ignored.
		Location = localCenter;
		return true;
	}

	void ITransformableSimObject.DrawGhost(Vector2 worldCenter, Direction worldRot, float worldScale, Color color) =>
		DrawGhost(worldCenter, worldRot, worldScale, color);

	/// <summary>
	/// The POI shows as its HUD icon, at the icon's screen size.
	/// </summary>
	protected virtual void DrawGhost(Vector2 worldCenter, Direction worldRot, float worldScale, Color color)
	{
		ISprite? icon = Rules.HudIcon;
		if (icon == null) { return; }
		App.Graphics.SetToMaterial(icon);
		// The icon size is multiplied by the camera's world scale.
		App.Graphics.Draw(new Quad(Rect.CenteredOn(worldCenter, icon.Size * Sim.Camera.WorldUniformScale), icon.VertexColor * color, icon.UVRect));
	}

	#region IConfigurableSimObject

	private POIDoodadConfigWindow? _configWindow;
	void IConfigurableSimObject.ShowConfigWindow()
	{
		// Each doodad keeps at most one config window; a repeat call raises the existing one.
		if (_configWindow != null)
		{
			Game.Gui.FloatingWindows.Children.RaiseToFront(_configWindow);
		}
		else
		{
			var c = new POIDoodadConfigWindow(Game, this);
			Game.Gui.FloatingWindows.AddChild(c);
			c.ScreenRect = Rect.CenteredOn(Game.Gui.FloatingWindows.ScreenRect.Center, c.ScreenRect.Size);
			c.SelfActive = true;
			// Clearing the field lets the next call create a new window.
			c.SelfDeactivated += (_, _) => { _configWindow = null; };
			c.SelfRenderingDeactivated += (_, _) => c.Unparent();
			_configWindow = c;
		}
	}
	#endregion

	/// <summary>
	/// Marks undiscovered POIs in the area as discovered.
	/// </summary>
	public static void MarkAllDiscovered(SimRoot sim, I2DShape area)
	{
		if (sim is null) { throw new ArgumentNullException(nameof(sim)); }

		// No tree means no undiscovered POI was ever registered for this sim, so there is nothing
		// to mark.
		if (s_undiscovered.TryGetValue(sim, out var tree))
		{
			// Matches are collected first because each setter below removes its object from this
			// same tree.
			using var objs = TempList<Geo<POIDoodad, Circle>>.Alloc();
			tree.FindIntersectsWith(area, objs);
			foreach (var obj in objs)
			{
				obj.Object.IsUndiscovered = false;
			}
		}
	}
	#endregion

	#region Impl
	private void OnActivated(object? sender, EventArgs e)
	{
		// Registration waits for activation because the tree is keyed by the Sim the doodad
		// belongs to.
		if (IsUndiscovered)
		{
			AddToUndiscovered();
		}
		if (AutoRemoveWhenLandmarkDiscovered.HasValue && Game != null)
		{
			WeakEventHandler.Subscribe<EventHub, Landmark>(Game.EventHub, nameof(EventHub.LandmarkDiscovered), OnLandmarkDiscovered, false);
		}
		if (AutoRemoveWhenShipsDestroyed != null)
		{
			foreach (var ots in AutoRemoveWhenShipsDestroyed)
			{
				ots.Killed += OnAutoRemoveShipKilled;
			}
			// Ships that died before activation are checked once here. The handler still removes
			// the doodad only if all listed ships are dead.
			if (AutoRemoveWhenShipsDestroyed.Any(ots => !ots.IsAlive))
			{
				OnAutoRemoveShipKilled(null, null);
			}
		}
	}

	private void OnDeactivated(object? sender, EventArgs e)
	{
		// Try to move existing move commands to point towards any ship under this
		if (Sim.Ships.DetFindUnderPoint(WorldLocation, true) is Ship ship)
		{
			MoveCommand.ReplaceMoveCommandsWith(UniqueID, ship);
		}

		if (AutoRemoveWhenLandmarkDiscovered.HasValue && Game != null)
		{
			WeakEventHandler.Unsubscribe<EventHub, Landmark>(Game.EventHub, nameof(EventHub.LandmarkDiscovered), OnLandmarkDiscovered, false);
		}
		if (AutoRemoveWhenShipsDestroyed != null)
		{
			foreach (var ots in AutoRemoveWhenShipsDestroyed)
			{
				ots.Killed -= OnAutoRemoveShipKilled;
			}
		}
		// This mirrors OnActivated so that the tree holds only active doodads.
		// RemoveFromUndiscovered throws if the sim has no tree.
		if (IsUndiscovered)
		{
			RemoveFromUndiscovered();
		}
	}

	private void OnLandmarkDiscovered(object? sender, Landmark landmark)
	{
		// The event hub is shared, so landmarks from other sims are ignored.
		if (landmark.Sim == Sim)
		{
			if (landmark.Ship.UniqueID == AutoRemoveWhenLandmarkDiscovered)
			{
				// Clearing the flag first raises the discovery events before the doodad is
				// removed.
				IsUndiscovered = false;
				Sim?.Doodads.Remove(this);
			}
		}
	}

	private void OnAutoRemoveShipKilled(object? sender, EventArgs? e)
	{
		// The sender is null when this is called from OnActivated.
		if (AutoRemoveWhenShipsDestroyed.All(ots => !ots.IsAlive))
		{
			IsUndiscovered = false;
			Sim?.Doodads.Remove(this);
		}
	}

	private void AddToUndiscovered()
	{
		// The tree for a sim is created on first use.
		var tree = s_undiscovered.GetValue(Sim, _ => new());
		tree.Add(this, GetDiscoveryArea());
	}
	private void RemoveFromUndiscovered()
	{
		if (!s_undiscovered.TryGetValue(Sim, out var tree))
		{
			throw new Exception("Attempted to remove an undiscovered POIDoodad but the SimRoot had no tree.");
		}
		tree.RemoveObject(this, uint.MaxValue);
	}
	/// <summary>
	/// A zero-radius circle at the world location, so only an area covering that point discovers
	/// the doodad. Subclasses can widen it.
	/// </summary>
	protected virtual Circle GetDiscoveryArea() => new Circle(WorldLocation, 0);
	#endregion
}
