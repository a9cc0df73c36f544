/*
 * Builds a developer debug menu for a running game and performs the actions chosen from it. The
 * constructor registers OnDebugMenu with App.Dev when the game raises PushingDelayed and removes
 * it on PoppingDelayed. It also creates one instance of each concrete DebugOverlay type it finds.
 * The menu is immediate-mode: each MenuItem call returns whether it was clicked, and each toggle
 * or edit field returns the current value, which is written straight back into game state. Flags
 * set from the menu are read later by DrawDebugPointLight and DrawSimulationOverlays. Ship
 * commands act on the player's selection, mostly through GetSelectedParts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Garvetix.Codex;
using Garvetix.Factions;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Modes;
using Garvetix.Modes.Career;
using Garvetix.Modes.Career.Missions;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Quick;
using Halfling.Logging;
using Halfling.Numerics;
using Halfling.Physics2D.Dynamics;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Game.DebugTools;

partial class GameDebugTools
{
	/// <summary>
	/// Used both as the amounts applied by the Cheat menu items and as the numbers shown in their
	/// labels.
	/// </summary>
	const int AddMoneyAmount = 100000;
	const int AddFameAmount = 100;
	const int AddReputationAmount = 100;

	public GameRoot Game { get; }
	/// <summary>
	/// Read through Game on every access instead of being cached.
	/// </summary>
	public SimRoot Sim => Game.Sim;

	/// <summary>Go as fast as possible, for profiling or load testing.</summary>
	public bool FullThrottle { get; set; } = false;
	/// <summary>Advances one tick only on each event/input. Useful for analyzing and debugging.</summary>
	public bool TickStepMode { get; set; } = false;

	/// <summary>
	/// Null until the first OpenPartDebugger call, which creates it.
	/// </summary>
	PartDebugger _partDebugger;


	public GameDebugTools(GameRoot game)
	{
		if (game is null) throw new ArgumentNullException(nameof(game));

		Game = game;

		// Adding and removing happen as a pair, so the menu is registered only between these two
		// game events.
		Game.PushingDelayed += delegate { App.Dev.AddDebugMenus(OnDebugMenu); };
		Game.PoppingDelayed += delegate { App.Dev.RemoveDebugMenus(OnDebugMenu); };

		// Scans every assembly loaded at this moment and creates one instance of each non-abstract
		// DebugOverlay type. Activator.CreateInstance needs a public parameterless constructor and
		// throws if a type lacks one.
		_debugOverlays = AppDomain.CurrentDomain
			.GetAssemblies()
			.SelectMany(assembly => assembly.GetLoadableTypes())
			.Where(type => typeof(DebugOverlay).IsAssignableFrom(type) && !type.IsAbstract)
			.Select(type => (DebugOverlay)Activator.CreateInstance(type)!)
			.ToArray();
	}



	/// <summary>
	/// Set by the "Point Light At Cursor" toggle.
	/// </summary>
	bool _renderPointLight;

	/// <summary>
	/// Draws the debug light sprite into the light buffer, centred on the mouse's world position.
	/// Nothing is drawn if the toggle is off or no light buffer exists.
	/// </summary>
	public void DrawDebugPointLight()
	{
		if (_renderPointLight && Sim.Rendering.LightBuffer != null)
		{
			// The transform is pushed before the render target, and the two are popped in reverse
			// order when the using blocks end.
			using (App.Graphics.PushTransform(Sim.Viewport.WorldToViewportTransform))
			using (App.Graphics.PushRenderTarget(Sim.Rendering.LightBuffer))
			{
				App.Graphics.SetToMaterial(Sim.Rules.DebugPointLightSprite);
				// The light source is the 2D mouse position lifted to the height set in Rules.
				App.Graphics.SetVector3(ShaderConstantIDs.PointLightSource, new Vector3(Sim.WorldMouseLoc, Sim.Rules.DebugPointLightHeight));
				App.Graphics.Draw(new Quad(
					Rect.CenteredOn(Sim.WorldMouseLoc, Sim.Rules.DebugPointLightSprite.Size),
					Sim.Rules.DebugPointLightSprite));
			}
		}
	}


	/// <summary>
	/// Set by the "Fixtures" toggle in the Debug submenu.
	/// </summary>
	bool _debugFixtures;

	/// <summary>
	/// Assigned in the constructor; the null-forgiving initializer only satisfies nullable
	/// analysis.
	/// </summary>
	DebugOverlay[] _debugOverlays = null!;


	/// <summary>
	/// Draws the fixtures of every body in the physics world in world space, and only while the
	/// Fixtures toggle is on.
	/// </summary>
	public void DrawSimulationOverlays()
	{
		if (_debugFixtures)
		{
			using (App.Graphics.PushTransform(Sim.Viewport.WorldToViewportTransform))
			{
				foreach (Body body in Sim.PhysicsWorld.BodyList)
					DrawBodyFixtures(body);
			}
		}
	}


	/// <summary>
	/// The widget is created and attached to the root widget once; later calls only reactivate that
	/// same instance.
	/// </summary>
	public void OpenPartDebugger()
	{
		if (_partDebugger == null)
		{
			_partDebugger = new(Game);
			Game.Gui.RootWidget.AddChild(_partDebugger);
		}
		_partDebugger.SelfActive = true;
	}

	/// <summary>
	/// Each braced block opens one top-level menu category. The category is closed when its `using
	/// var` is disposed at the end of the block, which is why the braces are needed.
	/// </summary>
	void OnDebugMenu(QuickGui gui)
	{
		{
			using var _ = gui.MenuCategory("Sim");
			FullThrottle = gui.MenuToggleItem(ToggleButton.Style.Switch, "GO FULL THROTTLE", FullThrottle);
			TickStepMode = gui.MenuToggleItem(ToggleButton.Style.Switch, "TICK STEP MODE", TickStepMode);

			gui.MenuSeparator();

			if (gui.MenuItem("Edit GameRoot"))
				App.Dev.OpenEditorWindow(Game);
			if (gui.MenuItem("Part Debugger"))
				OpenPartDebugger();

			using (gui.MenuSubCategory("Debug"))
			{
				foreach (var overlay in _debugOverlays)
					gui.MenuToggleItem(ToggleButton.Style.Switch, overlay.ToggleName, ref overlay.Enabled);

				gui.MenuToggleItem(ToggleButton.Style.Switch, "Fixtures", ref _debugFixtures);
			}

			gui.MenuToggleItem(ToggleButton.Style.Switch, "Point Light At Cursor", ref _renderPointLight);

			using (gui.MenuSubCategory("Load Background"))
			{
				foreach (var style in Game.Rules.Backgrounds.Styles)
				{
					if (gui.MenuItem(style.ID.ToString()))
						Sim.Rendering.SetBackground(style, null);
				}
			}

			gui.MenuSeparator();

			if (gui.MenuItem("Recenter Ships")) RecenterShips();
			if (gui.MenuItem("Reseed RNGs"))
			{
				Sim.Rand.Reseed();
				foreach (var ship in Sim.Ships)
					ship.Rand.Reseed();
			}
			if (gui.MenuItem("Clear Junk"))
			{
				// The junk ships are copied first, so removing them from Sim.Ships does not change
				// the sequence being enumerated.
				var junkShips = new List<Ship>(Sim.Ships.Where(s => s.IsJunk));
				int totalCrewCount = 0;
				foreach (var s in junkShips)
				{
					// Crew is counted before the ship is removed so that the log line can report
					// it.
					totalCrewCount += s.Crew.OnShip.Count;
					Sim.Ships.Remove(s);
				}
				Logger.Log($"Removed {junkShips.Count} ships ({totalCrewCount} total crew).");
			}
			if (gui.MenuItem("Clear Resource Nuggets"))
				Sim.Nuggets.Clear();

			gui.MenuSeparator();

			// The helper items appear only when the helper widgets exist. Clicking flips
			// visibility and raises the window above the other floating windows.
			if (Game.Gui.CameraHelper != null)
				if (gui.MenuItem("Camera Helper"))
				{
					Game.Gui.CameraHelper.SelfActive = !Game.Gui.CameraHelper.SelfActive;
					Game.Gui.FloatingWindows.Children.RaiseToFront(Game.Gui.CameraHelper);
				}

			if (Game.Gui.BenchmarkHelper != null)
				if (gui.MenuItem("Benchmark Helper"))
				{
					Game.Gui.BenchmarkHelper.SelfActive = !Game.Gui.BenchmarkHelper.SelfActive;
					Game.Gui.FloatingWindows.Children.RaiseToFront(Game.Gui.BenchmarkHelper);
				}
		}
		{
			using var _ = gui.MenuCategory("Map");
			if (gui.MenuItem("Regenerate"))
			{
				// A fresh seed is stored before InitGalaxyMap runs, so each regeneration builds a
				// different map.
				Game.Mode.Init.RandSeed = App.Rand.UInt64();
				var initMap = Game.Mode.InitGalaxyMap(out var initNode);
				Game.SwitchGalaxyMap(initMap, initNode, true);
			}

			if (gui.MenuItem("Regenerate Continuously"))
				RegenerateContinouslyAsync();
		}
		{
			using var _ = gui.MenuCategory("Ship");

			using (gui.MenuSubCategory("Set Health"))
			{
				if (gui.MenuItem("100%"))
				{
					foreach (var p in GetSelectedParts())
						p.Health = p.Rules.MaxHealth;
				}

				if (gui.MenuItem("66%"))
				{
					// The result is truncated toward zero: MaxHealth 150 gives (int)99.0 = 99
					// here, and 150 × 0.33 = 49.5 gives 49 in the next item.
					foreach (var p in GetSelectedParts())
						p.Health = (int)(p.Rules.MaxHealth * 0.66);
				}

				if (gui.MenuItem("33%"))
				{
					foreach (var p in GetSelectedParts())
						p.Health = (int)(p.Rules.MaxHealth * 0.33);
				}

				if (gui.MenuItem("0%"))
				{
					// Unlike the other health items, the selection is copied into a list before
					// any health changes, so the loop walks a fixed snapshot.
					foreach (var p in GetSelectedParts().ToList())
						p.Health = 0;
				}

				if (gui.MenuItem("Random"))
				{
					foreach (var p in GetSelectedParts())
						p.Health = App.Rand.Int32(1, p.Rules.MaxHealth);
				}
			}

			using (gui.MenuSubCategory("Crew"))
			{
				if (gui.MenuItem("Set to Max"))
					foreach (var ship in Sim.PlayerInput.SelectedShips)
						ship.Crew.AdjustCrewPopulation();
				if (gui.MenuItem("Set to Zero"))
					foreach (var ship in Sim.PlayerInput.SelectedShips)
						ship.Crew.DeleteAllAssigned();

				if (gui.MenuItem("Add One"))
					foreach (var ship in Sim.PlayerInput.SelectedShips)
						ship.Crew.CreateCrewsAtRandomParts(1);
				if (gui.MenuItem("Add Five"))
					foreach (var ship in Sim.PlayerInput.SelectedShips)
						ship.Crew.CreateCrewsAtRandomParts(5);

				if (gui.MenuItem("Remove One"))
					foreach (var ship in Sim.PlayerInput.SelectedShips)
						ship.Crew.DeleteRandomAssigned(1);
				if (gui.MenuItem("Remove Five"))
					foreach (var ship in Sim.PlayerInput.SelectedShips)
					ship.Crew.DeleteRandomAssigned(5);
			}

			using (gui.MenuSubCategory("Drain"))
			{
				// Read once per menu build. Because MenuItem is called before the `|`, each
				// resource's item is still emitted, and clicking All runs every resource's branch
				// in the same pass.
				bool allClicked = gui.MenuItem("All");

				gui.MenuSeparator();

				foreach (var resource in GameApp.Rules.Resources)
				{
					if (gui.MenuItem(resource.ID.ToString()) | allClicked)
					{
						foreach (var part in GetSelectedParts())
							foreach (var component in part.Components)
							{
								// Storage and typed grids are matched as a whole on ResourceType.
								// Flex grids are checked tile by tile, and only matching tiles are
								// cleared.
								switch (component)
								{
									case ResourceStorage storage:
										if (storage.ResourceType == resource.ID)
											storage.Resources = 0;
										break;

									case TypedResourceGrid grid:
										if (grid.ResourceType == resource.ID)
											grid.Resources = 0;
										break;

									case FlexResourceGrid grid:
										foreach (var tile in grid)
										{
											if (tile.ResourceType.ValueEquals(resource.ID))
												tile.ClearResources();
										}
										break;
								}
							}
					}
				}
			}

			using (gui.MenuSubCategory("Fill"))
			{
				bool allClicked = gui.MenuItem("All");

				gui.MenuSeparator();

				foreach (var resource in GameApp.Rules.Resources)
				{
					if (gui.MenuItem(resource.ID.ToString()) | allClicked)
					{
						foreach (var part in GetSelectedParts())
							foreach (var component in part.Components)
							{
								switch (component)
								{
									case ResourceStorage storage:
										if (storage.ResourceType == resource.ID)
											storage.Resources = storage.MaxResources;
										break;

									case TypedResourceGrid grid:
										if (grid.ResourceType == resource.ID)
											grid.Resources = grid.MaxResources;
										break;

									case FlexResourceGrid grid:
										foreach (var tile in grid)
										{
											// A tile is matched on its confirmed preferred type if
											// it has one, otherwise on its current type. A
											// matching tile is filled to the resource's
											// MaxStackSize.
											if ((tile.PreferredResourceType.Confirmed ?? tile.ResourceType).ValueEquals(resource.ID))
												tile.SetResources(resource.MaxStackSize, resource.ID);
										}
										break;
								}
							}
					}
				}
			}

			// All returns true for an empty selection, so with nothing selected the toggle shows
			// on. Flipping it then changes no ship.
			bool allInvulnerable = Sim.PlayerInput.SelectedShips.All(s => s.SelfInvulnerable);
			bool newInvulnerable = gui.MenuToggleItem(ToggleButton.Style.Switch, "Invulnerable", allInvulnerable);
			if (newInvulnerable != allInvulnerable)
				Sim.PlayerInput.SelectedShips.ForEach(s => s.SelfInvulnerable = newInvulnerable);

			bool allAutoRotate = Sim.PlayerInput.SelectedShips.All(s => s.Weapons.AutoRotate);
			bool newAutoRotate = gui.MenuToggleItem(ToggleButton.Style.Switch, "Auto Rotate Weapons", allAutoRotate);
			if (newAutoRotate != allAutoRotate)
				Sim.PlayerInput.SelectedShips.ForEach(s => s.Weapons.AutoRotate = newAutoRotate);

			if (gui.MenuItem("Delete"))
			{
				// The selection is copied before ships are removed from the simulation.
				foreach (var ship in new List<Ship>(Sim.PlayerInput.SelectedShips))
					Sim.Ships.Remove(ship);
			}

			// Generate Icon is offered only when GetSingleSelectedShip returns a ship. The 78×78
			// indicator icon is rendered in a one-time pre-draw callback and then passed to the
			// save dialog.
			var selectedShip = Sim.PlayerInput.GetSingleSelectedShip();
			if (selectedShip != null)
				if (gui.MenuItem("Generate Icon"))
					Sim.AddOneTimePreDrawCallback(delegate
						{
							var icon = selectedShip.Renderer.GetIcon(ShipIconType.Indicator, new IntVector2(78, 78));
							SaveMediaDialog.SaveImage(icon);
						});
		}
		{
			using var _ = gui.MenuCategory("Cheat");

			if (gui.MenuItem($"Add ${AddMoneyAmount}"))
				Game.LocalPlayerState.AddMoney(AddMoneyAmount);

			using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.MinAutoWidth(150), QuickWidgetModifiers.MaxAutoWidth(150)))
			{
				gui.Label(" Money: ", QuickWidgetModifiers.PercentileWidth(40), QuickWidgetModifiers.TextAlignLeft);
				// The field's value is written back to Money on every menu build, not only after
				// an edit.
				Game.LocalPlayerState.Money = gui.Int32EditField(Game.LocalPlayerMoney, QuickWidgetModifiers.Dock(DockMode.Fill), QuickWidgetModifiers.PercentileWidth(60));
			}

			// Fame, reputation and mission controls exist only in the career game mode.
			if (Game.Mode is CareerGameModeManager career)
			{
				gui.MenuSeparator();

				if (gui.MenuItem($"Add {AddFameAmount} Fame"))
					career.PlayerFame += AddFameAmount;

				using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.MinAutoWidth(150), QuickWidgetModifiers.MaxAutoWidth(150)))
				{
					gui.Label(" Fame: ", QuickWidgetModifiers.PercentileWidth(40), QuickWidgetModifiers.TextAlignLeft);
					career.PlayerFame = gui.Int32EditField(career.PlayerFame, QuickWidgetModifiers.Dock(DockMode.Fill), QuickWidgetModifiers.PercentileWidth(60));
				}

				gui.MenuSeparator();

				foreach (var faction in GameApp.Rules.Factions)
				{
					using (gui.MenuSubCategory(faction.NameKey.Text))
					{
						if (gui.MenuItem($"Add {AddReputationAmount} Rep"))
							career.AddFactionReputation(faction.ID, AddReputationAmount);
						if (gui.MenuItem($"Sub {AddReputationAmount} Rep"))
							career.AddFactionReputation(faction.ID, -AddReputationAmount);

						using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.MinAutoWidth(150), QuickWidgetModifiers.MaxAutoWidth(150)))
						{
							gui.Label(" Rep: ", QuickWidgetModifiers.PercentileWidth(40), QuickWidgetModifiers.TextAlignLeft);
							// The reputation is read and then set again on every build, even when
							// the field was not edited.
							int oldRep = career.GetFactionReputation(faction.ID);
							int newRep = gui.Int32EditField(oldRep, QuickWidgetModifiers.Dock(DockMode.Fill), QuickWidgetModifiers.PercentileWidth(60));
							career.SetFactionReputation(faction.ID, newRep);
						}
					}
				}

				gui.MenuSeparator();

				using (gui.MenuSubCategory("Missions"))
				{
					foreach (var m in career.Missions)
					{
						using (gui.MenuSubCategory(m.Name.Text))
						{
							// Because of `else if`, the Fail item is not emitted in a pass where
							// Complete was clicked.
							if (gui.MenuItem("Complete"))
								m.Completion = CompletionState.Completed;
							else if (gui.MenuItem("Fail"))
								m.Completion = CompletionState.Failed;
						}
					}
				}
			}

		}
		{
			using var _ = gui.MenuCategory("Tutorials");

			if (gui.MenuItem("Trigger All Tutorials"))
			{
				// Every codex page is reset to shown, not hidden and unseen.
				foreach (var page in GameApp.Rules.Codex.CodexPages)
				{
					page.IsShown = true;
					page.IsHidden = false;
					page.IsSeen = false;
				}
			}

			gui.MenuSeparator();

			foreach (var page in GameApp.Rules.Codex.CodexPages)
			{
				using (gui.MenuSubCategory(page.TitleKey.ToString()))
				{
					// Each toggle writes its value straight back to the page on every build.
					page.IsShown = gui.MenuToggleItem(ToggleButton.Style.Switch, "Shown", page.IsShown);
					page.IsSeen = gui.MenuToggleItem(ToggleButton.Style.Switch, "Seen", page.IsSeen);
					page.IsHidden = gui.MenuToggleItem(ToggleButton.Style.Switch, "Hidden", page.IsHidden);
				}
			}
		}
		{
			using var _ = gui.MenuCategory("Generate");

			if (gui.MenuItem("Wreckage"))
				GenerateWreckage();
			if (gui.MenuItem("builtins_wreckage.rules"))
				GenerateWreckageRules();
		}

		// The game mode and then the sim mode append their own menus after the ones built here.
		Game.Mode.OnDebugMenus(gui);
		Sim.Mode.OnDebugMenus(gui);
	}

	/// <summary>
	/// Yields the explicitly selected parts if there are any; otherwise it yields every part of
	/// every selected ship. The iterator is lazy, so the selection is read only when the caller
	/// enumerates it.
	/// </summary>
	IEnumerable<Part> GetSelectedParts()
	{
		if (Sim.PlayerInput.SelectedParts.Count > 0)
		{
			foreach (var part in Sim.PlayerInput.SelectedParts)
				yield return part;
		}
		else
		{
			foreach (var ship in Sim.PlayerInput.SelectedShips)
				foreach (var part in ship.Parts)
					yield return part;
		}
	}

	/// <summary>
	/// For each selected ship, it matches the blueprint to the physical ship, applies that update
	/// instantly at no cost, and saves the design under a name made from the blueprint hash. A file
	/// that already exists is counted and skipped. A cancelled save is counted neither as saved nor
	/// as existing.
	/// </summary>
	void GenerateWreckage()
	{
		int saveCount = 0;
		int exists = 0;
		foreach (var ship in Sim.PlayerInput.SelectedShips)
		{
			// The update object is disposed when each iteration ends.
			using var update = ShipUpdateInfo.Alloc(ship);
			update.MatchBlueprintsToPhysical();
			update.Apply(ConstructionMode.InstantFree);
			string hashString = ship.BlueprintParts.GetHashString();
			var path = Paths.DataFolder / "builtin_ships" / "Wreckage" / (hashString + ".ship.png");
			if (!File.Exists(path))
			{
				ship.SaveDesignAs(path, true, out bool cancelled);
				if (!cancelled)
					saveCount++;
			}
			else
				exists++;
		}
		OneButtonDialog.Show($"Saved {saveCount} ships. ({exists} existing)");
	}

	/// <summary>
	/// Overwrites builtins_wreckage.rules in the Wreckage folder with a Ships list containing one
	/// entry per *.ship.png file found there. For example, a file named abc.ship.png produces the
	/// line `:~{ File="abc.ship.png"; }` after a tab.
	/// </summary>
	static void GenerateWreckageRules()
	{
		var folderPath = Paths.DataFolder / "builtin_ships" / "Wreckage";
		using (StreamWriter file = new StreamWriter(folderPath / "builtins_wreckage.rules"))
		{
			file.Write("Tags = [wreckage]\nIDPrefix = \"Wreckage\"\n\nShips\n[\n");

			foreach (string pngFilePath in Directory.GetFiles(folderPath, "*.ship.png"))
			{
				string fileName = Path.GetFileName(pngFilePath);
				file.Write("\t:~{ File=\"" + fileName + "\"; }\n");
			}

			file.Write("]");
		}
	}


	/// <summary>
	/// Repeats the Regenerate action with a new seed and then waits one second on App.Clock. The
	/// loop has no exit condition.
	/// </summary>
	async void RegenerateContinouslyAsync()
	{
		while (true)
		{
			Game.Mode.Init.RandSeed = App.Rand.UInt64();
			var initMap = Game.Mode.InitGalaxyMap(out var initNode);
			Game.SwitchGalaxyMap(initMap, initNode, true);

			await App.Clock.UntilElapsed(Time.FromSeconds(1));
		}
	}

}
