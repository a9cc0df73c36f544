/*
 * A window for editing a ShipGenerator's stages and for replacing the player's selected ships with
 * ships that generator builds. The constructor puts a Generate button and an options menu in the
 * title bar and hooks OnEditorGui into the quick GUI callback. Each frame, OnEditorGui draws every
 * stage with a context menu and a collapsible property editor, then applies any delete or move
 * after the loop. Generate reseeds a shared FastRand from _seed. It then swaps each selected ship
 * for a new one, built either at once or step by step across sim updates while the window ignores
 * input.
 */
using Garvetix.Game;
using Garvetix.Generators.Ships.Stages;
using Garvetix.Gui;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.Components;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Generators.Ships.Editor;

internal class ShipGeneratorEditor : QuickWindowBox
{
	readonly ShipGenerator _generator;
	readonly EditorFactory _editorFactory = new();
	/// <summary>
	/// Reseeded from _seed before every Generate run, so a repeated seed starts generation from the
	/// same random state.
	/// </summary>
	readonly FastRand _rand = new();
	/// <summary>
	/// Edited in the options menu. When _incrementSeed is on it is bumped before use, so with the
	/// default of 0 the first run uses seed 1.
	/// </summary>
	ulong _seed;
	bool _incrementSeed = true;
	bool _showGenerationSteps;
	/// <summary>
	/// At 50, each generation step costs 0.02 s of the time budget in GenerateShipOverTime.
	/// </summary>
	const float STEPS_PER_SECOND = 50f;

	public GameRoot Game { get; }
	public SimRoot Sim => Game.Sim;

	/// <summary>
	/// Opened from something the generator makes (a generated-ship doodad): the window is titled
	/// with that thing's description when it has one.
	/// </summary>
	public ShipGeneratorEditor(GameRoot game, ShipGenerator generator, Garvetix.Localization.KeyString? descriptionKey) : this(game, generator)
	{
		if (descriptionKey != null)
			TitleText = descriptionKey.Text;
	}

	public ShipGeneratorEditor(GameRoot game, ShipGenerator generator) : base()
	{
		if (game == null)
			throw new ArgumentNullException(nameof(game));
		if (generator == null)
			throw new ArgumentNullException(nameof(generator));

		Game = game;
		_generator = generator;

		Size = new IntVector2(500, 500);

		TitleText = generator.ShipName;
		// Keeps the window within the game's root GUI widget.
		BoundsProvider = game.Gui.RootWidget;

		Button generateButton = new Button()
		{
			Text = " GENERATE! ",
			DockMode = DockMode.Left,
			AutoSize =
			{
				AutoWidthMode = AutoSizeMode.Expand
			},
			ToolTips =
			{
				InputDisabledText = "Must select one or more ships to replace with a generated ship."
			}
		};
		generateButton.Clicked += OnGenerateClicked;
		TitleBox.DockedChildren.Add(generateButton);
		// Re-evaluated before each frame's input, so the button is usable only while at least one
		// ship is selected; the tooltip explains the disabled case.
		generateButton.BeforeFrameInput += (_, _) => generateButton.SelfInputActive = Sim.PlayerInput.SelectedShips.Count > 0;

		MenuCategory options = new MenuCategory(WidgetRules.Instance.HamburgerMenu)
		{
			DockMode = DockMode.Left
		};
		TitleBox.DockedChildren.Add(options);

		// Extra code to add to the options menu, starting at the defined positio
		options.MenuBox.Components.Add(new QuickWidgetManager(OnOptionsMenuGui, options.MenuBox));

		// Editor Gui is run after the title bar and options menu, but before QuickWindowBox's ContentGui, which these are added to
		QuickWidgetManager.Callback += OnEditorGui;
	}

	void OnOptionsMenuGui(QuickGui gui)
	{
		gui.MenuToggleItem(ToggleButton.Style.Checkbox, "Show Steps", ref _showGenerationSteps);
		gui.MenuToggleItem(ToggleButton.Style.Checkbox, "Auto Increment Seed", ref _incrementSeed);
		// The seed row is fixed at 28 px high and 150 px wide, with the label taking 40% and the
		// number field 60%.
		using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28f), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.MinAutoWidth(150f), QuickWidgetModifiers.MaxAutoWidth(150f)))
		{
			gui.Label(" Seed: ", QuickWidgetModifiers.PercentileWidth(40f), QuickWidgetModifiers.TextAlignLeft);
			gui.UInt64EditField(ref _seed, QuickWidgetModifiers.Dock(DockMode.Left), QuickWidgetModifiers.PercentileWidth(60f));
		}
		gui.MenuSeparator();
		if (gui.MenuItem("Save"))
			_generator.Save();
	}

	void OnEditorGui(QuickGui gui)
	{
		// Manually lay out widgets as the options menu handles height by just having a vertical stack of options of varying types
		gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

		// These are recorded during the loop and applied after it. Only one takes effect per
		// frame, and a delete wins over a move.
		int? removeStageIdx = null;
		(int from, int to)? swapStageIndexes = null;

		for (int i = 0; i < _generator.Stages.Count; i++)
		{
			GeneratorStage curStage = _generator.Stages[i];

			// Declared outside the using so the stage's label below can open the menu.
			ContextMenuRef contextMenu;
			using (gui.ContextMenu(out contextMenu))
			{
				// The toggle returns the new state, which is written straight back to the stage.
				curStage.IsEnabled = gui.MenuToggleItem(ToggleButton.Style.Checkbox, "Enabled", curStage.IsEnabled);

				gui.MenuSeparator();

				if (gui.MenuItem("Delete"))
					removeStageIdx = i;
				if (i > 0 && gui.MenuItem("Move Up"))
					swapStageIndexes = (i, i - 1);
				if (i < _generator.Stages.Count - 1 && gui.MenuItem("Move Down"))
					swapStageIndexes = (i, i + 1);
			}

			// Expanded state and the editor path are keyed by the stage's hash code rather than
			// its index, so they stay with the stage when it is moved.
			string stageInstanceId = curStage.GetHashCode().ToString();

			QuickVar<bool> isExpanded = gui.GetVariable($"{stageInstanceId}.expanded", false);

			using (gui.LayoutRegion(null, QuickWidgetModifiers.Height(28f), QuickWidgetModifiers.DisableAutoHeight))
			{
				string label = $"<b>{curStage.Name}</b> <gray>({curStage.GetType().Name})</gray>";

				gui.Label(label,
					QuickWidgetModifiers.PercentileRect(0f, 0f, 100f, 100f),
					QuickWidgetModifiers.XmlFormatting,
					QuickWidgetModifiers.TextAlignLeft,
					contextMenu,
					EditorHelpers.ContextMenuTooltip,
					curStage.IsEnabled ? null : QuickWidgetModifiers.ColorScale(new Color(1, 1, 1, 0.5f)));

				if (gui.Button(isExpanded ? "-" : "+", QuickWidgetModifiers.Width(28f), QuickWidgetModifiers.Dock(DockMode.Left)))
					isExpanded.Value = !isExpanded;
			}

			if (isExpanded)
			{
				// The generator is set as the operation's custom object so nested editors and
				// newly created modules can look up ShipRules.Parts.
				using (SerialState state = SerialState.BeginOperation())
				{
					state.SetCustomObject(_generator);
					_editorFactory.OnEditorGui(gui, customPath: stageInstanceId, value: curStage);
				}
			}

			gui.HorizontalDivider();
		}

		using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28f)))
		{
			// The list of creatable stage subclasses is rebuilt every frame.
			List<Type> stageTypes = new List<Type>(EditorHelpers.GetInstantiatableSubclassesOf(typeof(GeneratorStage)));
			List<string> stageNames = new List<string>(stageTypes.Select(subclass => subclass.Name));

			// The choice is stored by type name and starts on the first type.
			QuickVar<string> curSelectedType = gui.GetVariable("newStageType", stageNames[0]);
			int selectedIndex = stageNames.IndexOf(curSelectedType);

			if (gui.Button(" New ", QuickWidgetModifiers.AutoWidth))
			{
				using (SerialState state = SerialState.BeginOperation())
				{
					state.SetCustomObject(_generator);

					_generator.Stages.Add((GeneratorStage)EditorHelpers.CreateNewInstanceOf(stageTypes[selectedIndex]));
				}
			}

			gui.DropList(stageNames, ref selectedIndex, QuickWidgetModifiers.Width(300f));
			// If no entry is selected, the index is -1 and null is stored.
			curSelectedType.Value = selectedIndex >= 0 ? stageNames[selectedIndex] : null;
		}

		// Remove / Re-Order Actions (cannot be done while iterating)
		if (removeStageIdx.HasValue)
			_generator.Stages.RemoveAt(removeStageIdx.Value);
		else if (swapStageIndexes.HasValue)
		{
			(int from, int to) = swapStageIndexes.Value;
			GeneratorStage c = _generator.Stages[from];
			_generator.Stages[from] = _generator.Stages[to];
			_generator.Stages[to] = c;
		}
	}

	void OnGenerateClicked(object sender, EventArgs eventArgs)
	{
		// If the generator is invalid, nothing happens and the seed is not advanced.
		if (!_generator.IsValid)
			return;

		if (_incrementSeed)
			_seed += 1;

		_rand.Reseed(_seed);

		// It iterates over a copy because the loop removes and adds entries in SelectedShips.
		foreach (Ship oldShip in new List<Ship>(Sim.PlayerInput.SelectedShips))
		{
			// The center is captured before removal. Only the instant path restores it; the
			// stepwise path carries over only Location.
			Vector2 wCenter = oldShip.WorldCenter;
			Sim.Ships.Remove(oldShip, dispose: true, handleLostShip: false);
			Sim.PlayerInput.SelectedShips.Remove(oldShip);

			Ship newShip = new Ship(_generator.ShipRules, _generator.ShipName, GetShipPlayerIndex());
			newShip.Location = oldShip.Location;

			if (_showGenerationSteps)
			{
				GenerateShipOverTime(newShip);
			}
			else
			{
				_generator.GenerateShipInstantly(newShip, _rand, true);
				newShip.WorldCenter = wCenter;
			}
			// In the stepwise path this runs after the first step, because GenerateShipOverTime
			// returns to its caller at its first await.
			Sim.Ships.Add(newShip);
			Sim.PlayerInput.SelectedShips.Add(newShip);
		}
	}

	async void GenerateShipOverTime(Ship ship)
	{
		SelfInputActive = false; // Disable GUI

		// The sim is paused during generation, and its displayed pause state is restored at the
		// end.
		bool wasPaused = Sim.IsPaused.Displayed;
		Sim.IsPaused = true;

		Time curTimeAvailable = 0f;
		// Each step spends 0.02 s of budget, and the budget is refilled by clock delta only while
		// waiting for sim updates. At about 0.0167 s per frame: after step 1 the budget is -0.02,
		// then -0.0033 after one update and 0.0133 after two, so steps run at roughly 50 per
		// second.
		Time timePerPart = 1f / STEPS_PER_SECOND;

		GeneratorProgress generatorProgress = _generator.GenerateShipInSteps(ship, _rand, true);
		while (!generatorProgress.IsFinished)
		{
			generatorProgress.Generate(1);

			curTimeAvailable -= timePerPart;
			while (curTimeAvailable <= 0f)
			{
				await Sim.UntilUpdate();
				curTimeAvailable += App.Clock.DeltaTime;
			}
		}

		Sim.IsPaused = wasPaused;
		SelfInputActive = true;
	}

	protected int GetShipPlayerIndex()
	{
		int playerIdx = Game.LocalPlayerIndex;
		// A negative local player index gives the new ship player 0.
		if (playerIdx < 0) // Observers don't get ships?
			return 0;

		return playerIdx;
	}
}
