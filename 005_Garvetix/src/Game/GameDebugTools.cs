/*
 * Adds developer debug menus to a running game and draws physics fixture outlines over the
 * simulation. The constructor hooks the game's delayed push and pop events, so OnDebugMenu is
 * registered with the app's developer tools on push and removed on pop. OnDebugMenu builds its
 * menus and, in the same pass, carries out whichever items report a click. Most of those actions
 * apply to the player's selection, through GetSelectedParts or the selected ships. The Fixtures
 * toggle stored in _debugFixtures is what DrawSimulationOverlays checks before drawing anything.
 */
using Garvetix.GalaxyMap;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Physics2D.Collision.Shapes;
using Halfling.Physics2D.Dynamics;
using Halfling.Geometry;
using Halfling.Graphics;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Game
{
	internal partial class GameDebugTools
	{
		public GameRoot Game { get; }

		public SimRoot Sim => Game.Sim;

		/// <summary>
		/// Written back from the menu toggle every time the Sim category is built.
		/// </summary>
		public bool FullThrottle { get; set; }

		/// <summary>
		/// Created lazily on the first Part Debugger click and then reused, so only one such widget
		/// is ever added to the GUI root.
		/// </summary>
		PartDebugger _partDebugger;
		bool _debugFixtures = false;

		public GameDebugTools(GameRoot game)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));
			Game = game;

			// Adding and removing use the same method group on this instance, so the two delegates
			// compare equal and removal finds the one that was added.
			Game.PushingDelayed += (a, b) => App.Dev.AddDebugMenus(OnDebugMenu);
			Game.PoppingDelayed += (a, b) => App.Dev.RemoveDebugMenus(OnDebugMenu);
		}

		public void DrawSimulationOverlays()
		{
			// Nothing is drawn unless the Fixtures toggle is on. The pushed transform maps world
			// coordinates to the viewport and is undone when the using block ends.
			if(_debugFixtures)
			using (App.Graphics.PushTransform(Sim.Viewport.WorldToViewportTransform))
			{
				foreach (var body in Sim.PhysicsWorld.BodyList)
				{
					DrawBodyFixtures(body);
				}
			}
		}

		void OnDebugMenu(QuickGui gui)
		{
			using (gui.MenuCategory("Sim"))
			{
				// The toggle returns the possibly changed state, which is stored so the property
				// follows the user's clicks.
				FullThrottle = gui.MenuToggleItem(ToggleButton.Style.Toggle, "GO FULL THROTTLE", FullThrottle);
				gui.MenuSeparator();

				if(gui.MenuItem("Edit GameRoot"))
				{
					App.Dev.OpenEditorWindow(Game);
				}
				if(gui.MenuItem("Part Debugger") )
				{
					if(_partDebugger == null)
					{
						_partDebugger = new PartDebugger(Game);
						Game.Gui.RootWidget.AddChild(_partDebugger);
					}
					// Opening the debugger again reactivates the existing widget instead of adding
					// a second one.
					_partDebugger.SelfActive = true;
				}

				using (gui.MenuSubCategory("Debug"))
				{
					// The ref overload writes the toggled state straight into the field that
					// DrawSimulationOverlays reads.
					gui.MenuToggleItem(ToggleButton.Style.Toggle, "Fixtures", ref _debugFixtures);
				}
				using (gui.MenuSubCategory("Load Background"))
				{
					foreach (var style in Game.Rules.Backgrounds.Styles)
					{
						if (gui.MenuItem(style.ID.ToString()))
						{
							Sim.Rendering.SetBackground(style, seed: null);
						}
					}
				}
				gui.MenuSeparator();

				if (gui.MenuItem("View Stencil Target"))
				{
					App.Dev.ViewTexture(Sim.Rendering.StencilTarget);
				}
				if (gui.MenuItem("View Decals Target"))
				{

					App.Dev.ViewTexture(Sim.Rendering.RoofDecalsTarget);
				}
				gui.MenuSeparator();

				if (gui.MenuItem("Recenter Ships"))
				{
					RecenterShips();
				}
			}

			using (gui.MenuCategory("Map"))
			{
				if (gui.MenuItem("Regenerate"))
				{
					// The start location returned through the out parameter is not used here.
					Game.SwitchGalaxyMap(Game.Mode.InitGalaxyMap(out MapNode location), true);
				}
			}

			using(gui.MenuCategory("Ship"))
			{
				// r is reused: first as the "All" click flag in Drain and Fill, then as the
				// current auto-rotate state.
				bool r;
				using (gui.MenuSubCategory("Set Health"))
				{
					if (gui.MenuItem("100%"))
					{
						foreach (var part in GetSelectedParts())
							part.Health = part.Rules.MaxHealth;
					}

					if (gui.MenuItem("66%"))
					{
						foreach (var part in GetSelectedParts())
							part.Health = (int)(part.Rules.MaxHealth * 0.66);
					}

					if (gui.MenuItem("33%"))
					{
						foreach (var part in GetSelectedParts())
							part.Health = (int)(part.Rules.MaxHealth * 0.33);
					}

					if (gui.MenuItem("Random"))
					{
						foreach (var part in GetSelectedParts())
							part.Health = Game.Rand.Int32(1, part.Rules.MaxHealth);
					}
				}
				using(gui.MenuSubCategory("Crew"))
				{
					if(gui.MenuItem("Set to Max"))
					{
						foreach(var ship in Sim.PlayerInput.SelectedShips)
						{
							ship.Crew.AdjustCrewPopulation();
						}
					}
					if (gui.MenuItem("Set to Zero"))
					{
						foreach (var ship in Sim.PlayerInput.SelectedShips)
						{
							// Passes the ship's current crew count as the number of crew to
							// remove.
							ship.Crew.RemoveRandomCrew(ship.Crew.Count);
						}
					}
					if (gui.MenuItem("Add One"))
					{
						foreach (var ship in Sim.PlayerInput.SelectedShips)
						{
							ship.Crew.CreateCrewmenAtRandomParts(1);
						}
					}
					if (gui.MenuItem("Add Five"))
					{
						foreach (var ship in Sim.PlayerInput.SelectedShips)
						{
							ship.Crew.CreateCrewmenAtRandomParts(5);
						}
					}
					if (gui.MenuItem("Remove One"))
					{
						foreach (var ship in Sim.PlayerInput.SelectedShips)
						{
							ship.Crew.RemoveRandomCrew(1);
						}
					}
					if (gui.MenuItem("Remove Five"))
					{
						foreach (var ship in Sim.PlayerInput.SelectedShips)
						{
							ship.Crew.RemoveRandomCrew(5);
						}
					}
				}
				using(gui.MenuSubCategory("Drain"))
				{
					// The "All" click is read before the per-ammo items, so it can force every
					// item below to act in the same pass.
					r = gui.MenuItem("All");
					gui.MenuSeparator();
					foreach(var ammo in GameApp.Rules.Ammo)
					{
						// The single | evaluates MenuItem for every ammo type even when r is true.
						// With || the items after a true r would not be built in that pass.
						if(gui.MenuItem(ammo.ID.ToString()) | r)
						{
							foreach(var part in GetSelectedParts())
							{
								foreach(var s in part.Components.OfType<AmmoStorage>())
								{
									// Only storages holding the ammo type of the current entry are
									// emptied. "All" therefore empties every storage whose type
									// appears in the rules list.
									if (s.Rules.AmmoType == ammo.ID)
										s.Ammo = 0;
								}
							}
						}
					}
				}
				using(gui.MenuSubCategory("Fill"))
				{
					r = gui.MenuItem("All");
					gui.MenuSeparator();
					foreach (var ammo in GameApp.Rules.Ammo)
					{
						if (gui.MenuItem(ammo.ID.ToString()) | r)
						{
							foreach (var part in GetSelectedParts())
							{
								foreach (var s in part.Components.OfType<AmmoStorage>())
								{
									if (s.Rules.AmmoType == ammo.ID)
										s.Ammo = s.MaxAmmo;
								}
							}
						}
					}
				}
				// Shows as checked only if every selected ship auto-rotates. For example, one ship
				// on and one off shows unchecked, and clicking turns both on. With no selection,
				// All returns true.
				r = Sim.PlayerInput.SelectedShips.All(s => s.Weapons.AutoRotate);
				bool newAutoRotate = gui.MenuToggleItem(ToggleButton.Style.Toggle, "Auto Rotate Weapons", r);
				if(newAutoRotate != r)
				{
					Sim.PlayerInput.SelectedShips.ForEach(s => s.Weapons.AutoRotate = newAutoRotate);
				}

				if (gui.MenuItem("Delete"))
				{
					// Iterates over a copy, which stays unchanged even if removing a ship alters
					// the selection.
					foreach (var ship in new List<Ship>(Sim.PlayerInput.SelectedShips))
					{
						Sim.Ships.Remove(ship, true, false);
					}
				}
			}

			using(gui.MenuCategory("Cheat"))
			{
				if(gui.MenuItem("Add " + 100000.ToMoneyString()))
				{
					Game.LocalPlayerState.AddMoney(100000);
				}
				using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.MinAutoWidth(150), QuickWidgetModifiers.MaxAutoWidth(150)))
				{
					gui.Label(" Money: ", QuickWidgetModifiers.PercentileWidth(40), QuickWidgetModifiers.TextAlignLeft);
					// The field shows the current money each pass, and its value is passed to
					// SetMoney on every pass, even when unchanged.
					Game.LocalPlayerState.SetMoney(gui.Int32EditField(Game.LocalPlayerMoney, QuickWidgetModifiers.Dock(DockMode.Left), QuickWidgetModifiers.PercentileWidth(60)));
				}

				gui.MenuSeparator();
				if (gui.MenuItem($"Add {1000} Fuel"))
				{
					Game.LocalPlayerState.AddFuel(1000);
				}
				using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.MinAutoWidth(150), QuickWidgetModifiers.MaxAutoWidth(150)))
				{
					gui.Label(" Fuel: ", QuickWidgetModifiers.PercentileWidth(40), QuickWidgetModifiers.TextAlignLeft);
					// Same pattern as money, reading the fuel from LocalPlayerState.FtlFuel.
					Game.LocalPlayerState.SetFuel(gui.Int32EditField(Game.LocalPlayerState.FtlFuel, QuickWidgetModifiers.Dock(DockMode.Left), QuickWidgetModifiers.PercentileWidth(60)));
				}
			}


			// After the built-in categories, the game mode and then the sim mode add their own
			// menus.
			Game.Mode.OnDebugMenus(gui);
			Sim.Mode.OnDebugMenus(gui);
		}

		/// <summary>
		/// Draws the outline of each fixture of <paramref name="body"/> in the world: polygons edge
		/// by edge, circles as 16-sided rings.
		/// </summary>
		private static void DrawBodyFixtures(Body body)
		{
			App.Graphics.SetToMaterial(null);
			foreach (Fixture fixture in body.FixtureList)
			{
				switch (fixture.Shape)
				{
					case PolygonShape polygon:
						for (int i = 0; i < polygon.Vertices.Count; i++)
						{
							Vector2 a = body.GetWorldPoint(polygon.Vertices[i]);
							// The modulo pairs the last vertex with the first to close the
							// outline. With 4 vertices, i = 3 pairs with 0.
							Vector2 b = body.GetWorldPoint(polygon.Vertices[(i + 1) % polygon.Vertices.Count]);
							App.Graphics.Draw(new Seg(new Segment(a, b), Color.White));
						}
						break;
					case CircleShape circle:
						Vector2 center = body.GetWorldPoint(circle.Position);
						const int sides = 16;
						for (int i = 0; i < sides; i++)
						{
							// Each step is Tau/16 radians (22.5 degrees). Segment i joins angles i
							// and i+1, and the last one ends at Tau, closing the ring.
							Vector2 a = center + Vector2.FromAngle(MathF.Tau * i / sides) * circle.Radius;
							Vector2 b = center + Vector2.FromAngle(MathF.Tau * (i + 1) / sides) * circle.Radius;
							App.Graphics.Draw(new Seg(new Segment(a, b), Color.White));
						}
						break;
				}
			}
		}

		/// <summary>
		/// Moves all ships of the simulation together so that their mean center is the world's
		/// origin, keeping their places relative to one another.
		/// </summary>
		private void RecenterShips()
		{
			// Returning early on an empty list avoids dividing by zero below.
			if (Sim.Ships.Count == 0)
				return;
			Vector2 mean = Vector2.Zero;
			foreach (Ship ship in Sim.Ships)
				mean += ship.WorldCenter;
			// For example, ships at (0,0) and (10,4) give a mean of (5,2) and are moved to (-5,-2)
			// and (5,2).
			mean /= Sim.Ships.Count;
			foreach (Ship ship in Sim.Ships)
				ship.WorldCenter -= mean;
		}

		IEnumerable<Part> GetSelectedParts()
		{
			// An explicit part selection takes precedence. Otherwise every part of every selected
			// ship is yielded. The iterator runs lazily, each time it is enumerated.
			if (Sim.PlayerInput.SelectedParts.Count > 0)
			{
				foreach (var part in Sim.PlayerInput.SelectedParts)
				{
					yield return part;
				}
			}
			else
			{
				foreach (var ship in Sim.PlayerInput.SelectedShips)
				{
					foreach (var part in ship.Parts)
						yield return part;
				}
			}
		}
	}
}
