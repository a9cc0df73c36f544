/*
 * Runs the single-player bounty mode on top of the generic game mode manager. When the galaxy is
 * created it picks a start node, then walks the nodes in a nearest-neighbour chain to give each
 * one a threat level, bounty count and seed. These go into a per-node dictionary that is saved
 * with the game. Map drawing, fly-outs, free-jump checks and the "visited" state all read that
 * dictionary, so any node not added by InitGalaxyMap throws on lookup. The constructor also builds
 * the mode GUI: fuel and ship purchase, ship selling and the animated bounty-completed banner.
 */
using Garvetix.Data;
using Garvetix.GalaxyMap;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Generators.Galaxies;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Application;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Math;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Extensions = Garvetix.Game.Gui.Extensions;

namespace Garvetix.Modes.SinglePlayer.Bounty;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "BountyMode")]
internal class BountyGameModeManager : GameModeManager
{
	/// <summary>
	/// Per-node state saved with the game. IsInitNode and NumFriendlyShips are marked optional, so
	/// saved data may leave them out and they keep false and 0.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	public class MapNodeData
	{
		/// <summary>
		/// Index into DifficultyRules.ThreatLevels, set once in InitGalaxyMap.
		/// </summary>
		[Serialize]
		public int ThreatLevel;

		/// <summary>
		/// Number of tiers the node's threat level spawns. Zero or less makes the node show as
		/// visited and the fly-out report no enemies.
		/// </summary>
		[Serialize]
		public int NumBounties;

		/// <summary>
		/// Drawn from the application RNG for each node in InitGalaxyMap and never read in this
		/// class.
		/// </summary>
		[Serialize]
		public ulong RandomSeed;

		[Serialize(Optional = true)]
		public bool IsInitNode;

		/// <summary>
		/// Written only by OnSwitchingSimulation, for whichever node is current at the time. A
		/// positive value allows free jumps to the node and shows the friendlies marker.
		/// </summary>
		[Serialize(Optional = true)]
		public int NumFriendlyShips;
	}

	/// <summary>
	/// Set only by the public constructor. The deserializing constructor leaves it null, so
	/// InitGalaxyMap works only on a freshly constructed manager.
	/// </summary>
	private readonly GalaxyGenerator _galGenerator;

	private readonly LazyShipFile _starterShip;

	/// <summary>
	/// The field is readonly and created here, so loading has to fill this existing dictionary
	/// rather than replace it.
	/// </summary>
	[Serialize(Alias = "NodeData", ReadContentOnly = true)]
	private readonly Dictionary<MapNode, MapNodeData> _nodeData = new Dictionary<MapNode, MapNodeData>();

	private Label _bountyCompletedLabel;

	private Label _bountyCompletedRewardLabel;

	public BountyModeRules Rules => GameApp.Rules.BountyMode;

	public DifficultyLevelRules DifficultyRules { get; }

	public BountySimModeManager SimMode => (BountySimModeManager)Sim.Mode;

	/// <summary>
	/// Both the public and the deserializing constructor chain here, so the mode GUI is built once
	/// per instance before any argument or saved field is applied. Click handlers read
	/// DifficultyRules only when clicked, by which time it is set.
	/// </summary>
	private BountyGameModeManager(GameRoot game)
		: base(game)
	{
		CreateModeSpecificGui(Game.Gui);
	}

	public BountyGameModeManager(GameRoot game, GalaxyGenerator galGenerator, DifficultyLevelRules difficultyRules, LazyShipFile starterShip)
		: this(game)
	{
		if (galGenerator == null)
		{
			throw new ArgumentNullException("galGenerator");
		}
		if (difficultyRules == null)
		{
			throw new ArgumentNullException("difficultyRules");
		}
		if (starterShip == null)
		{
			throw new ArgumentNullException("starterShip");
		}
		_galGenerator = galGenerator;
		DifficultyRules = difficultyRules;
		_starterShip = starterShip;
	}

	/// <summary>
	/// GameRoot comes from the current serialization operation. A nested operation then makes this
	/// manager the custom object while its fields are read. Difficulty is matched by ID and
	/// defaults to Rules.OldSavedGameDifficulty when the path is absent. First throws if no level
	/// has that ID.
	/// </summary>
	[GenericConstructor]
	protected BountyGameModeManager(GenericSerialReader reader)
		: this(SerialState.CurrentOperation.GetCustomObject<GameRoot>())
	{
		using (SerialState o = SerialState.BeginOperation())
		{
			o.SetCustomObject(this);
			reader.ReflectiveRead(this);
		}
		string difficultyID = reader.ReadOptionalFromPath<string>("Difficulty", Rules.OldSavedGameDifficulty);
		DifficultyRules = Rules.DifficultyLevels.First((DifficultyLevelRules dlr) => dlr.ID == difficultyID);
	}

	/// <summary>
	/// Create the galaxy and locate the initial node, including setting up the per-node configuration.
	/// </summary>
	public override MapRoot InitGalaxyMap(out MapNode initNode)
	{
		// The start node is the one with the lowest score. The score is the summed distance to its
		// InitNodeMinDistToOtherNodesCount nearest neighbours plus its distance from the origin
		// times InitNodeMinDistToCenterFactor. For example, nearest distances 10, 12 and 15 with
		// magnitude 50 and factor 0.2 give 37 + 10 = 47. On a tie the earlier node wins.
		MapRoot mapRoot = new MapRoot(Game);
		_galGenerator.Generate(mapRoot, Halfling.App.Rand);
		MapNode mapNode = null;
		float num = float.MaxValue;
		foreach (MapNode node in mapRoot.Nodes)
		{
			float num2 = CalculateTotalDistance(node, mapRoot, Rules.InitNodeMinDistToOtherNodesCount);
			num2 += node.Location.Magnitude * Rules.InitNodeMinDistToCenterFactor;
			if (num2 < num)
			{
				mapNode = node;
				num = num2;
			}
		}
		initNode = mapNode;
		// Greedy chain: each step takes the remaining node closest to the previous pick. Squared
		// distance is enough to compare. The first step starts from initNode, which is at distance
		// 0 from itself.
		List<MapNode> list = new List<MapNode>(mapRoot.Nodes);
		MapNode mapNode2 = initNode;
		int num3 = 0;
		while (list.Count > 0)
		{
			MapNode mapNode3 = null;
			float num4 = float.MaxValue;
			foreach (MapNode item in list)
			{
				float num5 = item.Location.DistanceSquaredTo(mapNode2.Location);
				if (num5 < num4)
				{
					mapNode3 = item;
					num4 = num5;
				}
			}
			list.Remove(mapNode3);
			MapNodeData mapNodeData = new MapNodeData();
			// The flag is true only for the chosen start node, and it changes which tiers
			// GetTiersToSpawn returns.
			mapNodeData.IsInitNode = mapNode3 == initNode;
			// Chain position is grouped into blocks of ThreatLevelClustering and wraps around the
			// level count. With clustering 3 and 4 levels, positions 0–2 get level 0, 3–5 get
			// level 1, and 12–14 wrap back to level 0.
			mapNodeData.ThreatLevel = num3 / DifficultyRules.ThreatLevelClustering % DifficultyRules.ThreatLevels.Length;
			mapNodeData.NumBounties = DifficultyRules.ThreatLevels[mapNodeData.ThreatLevel].GetTiersToSpawn(mapNodeData.IsInitNode).Length;
			mapNodeData.RandomSeed = Halfling.App.Rand.UInt64();
			// Each node is removed from the list before it is added, so each chain step adds a
			// different key.
			_nodeData.Add(mapNode3, mapNodeData);
			mapNode2 = mapNode3;
			num3++;
		}
		return mapRoot;
	}

	public override SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode)
	{
		return new BountySimModeManager(sim);
	}

	/// <summary>
	/// The starter ship is bought out of the starting money. With StartingMoney 5000 and a
	/// blueprint cost of 3200 the player begins with 1800. The ship sits at the origin in control
	/// group 0 at full state.
	/// </summary>
	public override void FinishInitNewGame()
	{
		Ship ship = Ship.CloneFromBlueprints(_starterShip.LoadShipBlueprints(), Game.LocalPlayerIndex, addStartingResources: true, addStartingStockpile: false);
		ship.WorldCenter = Vector2D.Zero;
		Sim.Ships.Add(ship);
		ship.InitializeToMax();
		ship.Metadata.ControlGroups.Add(0);
		Game.LocalPlayerState.SetMoney(DifficultyRules.StartingMoney - ship.TotalBlueprintCost);
		Game.LocalPlayerState.SetFuel(DifficultyRules.StartingFuel);
	}

	public override void OnGameStarting(bool loaded)
	{
		// When deselection is not allowed, every significant local ship is selected at start so
		// the selection begins non-empty.
		if (!Settings.AllowShipDeselection)
		{
			foreach (Ship item in from s in Sim.Ships.LocalPlayerShips
				where s.IsSignificant
				select s)
			{
				Sim.PlayerInput.SelectedShips.Add(item);
			}
		}
	}

	public override void OnSwitchingSimulation()
	{
		// Records how many significant local ships are at the node that is current when this runs.
		// The stored count later gates free jumps and the friendlies marker.
		MapNodeData mapNodeData = GetMapNodeData(Game.CurrentMapNode);
		mapNodeData.NumFriendlyShips = Sim.Ships.LocalPlayerSignificantShips.Count();
	}

	/// <summary>
	/// Only increments the statistic. The banner is shown separately through
	/// AnimateBountyCompletion.
	/// </summary>
	public void OnBountyCompleted(Bounty bounty)
	{
		if (bounty == null)
		{
			throw new ArgumentNullException("bounty");
		}
		Game.Stats.NumBountiesCompleted++;
	}

	/// <summary>
	/// async void, so the caller cannot await it and does not see its exceptions. A call made while
	/// either label is still active returns at once, and its reward amount is never shown.
	/// </summary>
	public async void AnimateBountyCompletion(int rewardMoney)
	{
		if (_bountyCompletedLabel.SelfActive || _bountyCompletedRewardLabel.SelfActive)
		{
			return;
		}
		Halfling.App.Audio.Play(Rules.BountyCompletedSound, AudioGroups.Interface);
		// The money and fuel labels stop refreshing until the banner's intro tween finishes, then
		// resume before the reward counts up.
		Game.Gui.PlayerMoneyLabel.UpdatingEnabled = false;
		Game.Gui.PlayerFuelLabel.UpdatingEnabled = false;
		_bountyCompletedLabel.SelfActive = true;
		await Task.WhenAll(_bountyCompletedLabel.Animator.TweenColorFrom(Color.TransparentWhite, 0.5f), _bountyCompletedLabel.Animator.TweenScaleFrom(new Vector2D(2f, 2f), 0.5f, null, useSquareRoot: false, DimensionMask.X | DimensionMask.Y));
		Game.Gui.PlayerMoneyLabel.UpdatingEnabled = true;
		Game.Gui.PlayerFuelLabel.UpdatingEnabled = true;
		_bountyCompletedRewardLabel.SelfActive = true;
		Task t1 = _bountyCompletedRewardLabel.Animator.TweenColorFrom(Color.TransparentWhite, 0.5f);
		Task t2 = _bountyCompletedRewardLabel.Animator.TweenOffsetFrom(new Vector2D(0f, -25f), 0.5f, null, useSquareRoot: false, DimensionMask.X | DimensionMask.Y);
		Time startTime = Halfling.App.Clock.Time;
		Time end = startTime + 0.5f;
		// Counts the reward up over 0.5 seconds, once per draw. With reward 1000 and 0.3 seconds
		// gone, f is 0.6 and the text reads +600.
		while (Halfling.App.Clock.Time < end)
		{
			float f = Mathx.InverseLerp(startTime, end, Halfling.App.Clock.Time);
			int num = (int)((float)rewardMoney * f);
			_bountyCompletedRewardLabel.Text = "+" + num.ToMoneyString();
			await Sim.UntilDraw();
		}
		// The loop can end before f reaches 1, so the exact amount is written afterwards.
		_bountyCompletedRewardLabel.Text = "+" + rewardMoney.ToMoneyString();
		await Task.WhenAll(t1, t2);
		// Fades the banner and then the reward label, one after the other, each over 1 second, and
		// hides each when its fade ends.
		await Task.WhenAll(_bountyCompletedLabel.Animator.TweenColorTo(Color.TransparentWhite, 1f));
		_bountyCompletedLabel.SelfActive = false;
		await Task.WhenAll(_bountyCompletedRewardLabel.Animator.TweenColorTo(Color.TransparentWhite, 1f));
		_bountyCompletedRewardLabel.SelfActive = false;
	}

	public override bool AllowFreeMapNodeSwitch(MapNode node)
	{
		// In developer mode, holding the shift key checked here allows a jump to any node.
		if (GameApp.IsDeveloperMode && Halfling.App.Keyboard.ViShift)
		{
			return true;
		}
		MapNodeData mapNodeData = GetMapNodeData(node);
		return mapNodeData.NumFriendlyShips > 0;
	}

	/// <summary>
	/// Draws the threat sprite while bounties remain, and the friendlies sprite on nodes other than
	/// the current one. Sprite offsets are rotated by the map rotation and scaled with the map, so
	/// markers stay beside the node.
	/// </summary>
	public override void DrawMapNodeExtras(MapNode node, float scale, Direction rot, NodeInputState inputState)
	{
		MapNodeData mapNodeData = GetMapNodeData(node);
		if (mapNodeData.NumBounties > 0)
		{
			ThreatLevelRules nodeThreatLevelRules = GetNodeThreatLevelRules(node);
			Vector2D center = node.Location + nodeThreatLevelRules.ThreatLevelSpriteOffset.RotateAroundOrigin(rot.ToRadians()) * scale;
			Vector2D vector2D = nodeThreatLevelRules.ThreatLevelSprite.Size * scale;
			Rect rect = Rect.CenteredOn(center, vector2D);
			Halfling.App.Graphics.SetToMaterial(nodeThreatLevelRules.ThreatLevelSprite);
			Halfling.App.Graphics.Draw(new Quad(rect, rot.ToRadians(), nodeThreatLevelRules.ThreatLevelSprite));
		}
		if (mapNodeData.NumFriendlyShips > 0 && node != Game.CurrentMapNode)
		{
			Vector2D center2 = node.Location + Rules.Gui.FriendliesPresentSpriteOffset.RotateAroundOrigin(rot.ToRadians()) * scale;
			Vector2D vector2D2 = Rules.Gui.FriendliesPresentSprite.Size * scale;
			Rect rect2 = Rect.CenteredOn(center2, vector2D2);
			Halfling.App.Graphics.SetToMaterial(Rules.Gui.FriendliesPresentSprite);
			Halfling.App.Graphics.Draw(new Quad(rect2, rot.ToRadians(), Rules.Gui.FriendliesPresentSprite));
		}
	}

	public override void AddCustomNodeFlyOutInfo(MapNode node, WidgetDockedChildren<Widget> parent)
	{
		// Threat rules are looked up even when the node has no bounties, so ThreatLevel must be a
		// valid index for every node.
		ThreatLevelRules nodeThreatLevelRules = GetNodeThreatLevelRules(node);
		MapNodeData mapNodeData = GetMapNodeData(node);
		// Friendlies line, shown only for other nodes that have stored ships.
		if (mapNodeData.NumFriendlyShips > 0 && node != Game.CurrentMapNode)
		{
			Label label = new Label();
			label.DockMode = DockMode.Bottom;
			label.AutoSize.AutoHeightMode = AutoSizeMode.GrowOrShrink;
			label.TextProvider = Strings.KeyStringFmt("BountyMode/MapNodeFlyOut/FriendliesFmt", mapNodeData.NumFriendlyShips);
			label.TextRenderer.XmlFormatting = true;
			label.TextRenderer.FontSize = 20f;
			label.TextRenderer.Padding = new Borders(20f, 0f, 0f, 10f);
			label.TextRenderer.HAlignment = HAlignment.Left;
			parent.Add(label);
		}
		// A row with the enemies label, the threat sprite and the threat name, laid out left to
		// right. The early return skips the "no enemies" label.
		if (mapNodeData.NumBounties > 0)
		{
			LayoutBox layoutBox = new LayoutBox();
			layoutBox.NineSlice.Flags = NineSliceFlags.None;
			layoutBox.DockMode = DockMode.Bottom;
			layoutBox.AutoSize.AutoHeightMode = AutoSizeMode.GrowOrShrink;
			layoutBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
			layoutBox.Children.BorderPadding = new Borders(0f, 0f, 0f, 10f);
			parent.Add(layoutBox);
			Label label2 = new Label();
			label2.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
			label2.AutoSize.AutoWidthMode = AutoSizeMode.GrowOrShrink;
			label2.TextProvider = Strings.KeyStringFmt("BountyMode/MapNodeFlyOut/Enemies");
			label2.TextRenderer.XmlFormatting = true;
			label2.TextRenderer.FontSize = 20f;
			label2.TextRenderer.Padding = new Borders(20f, 0f, 0f, 0f);
			label2.TextRenderer.HAlignment = HAlignment.Left;
			layoutBox.AddChild(label2);
			ISprite flyOutThreatLevelSprite = nodeThreatLevelRules.FlyOutThreatLevelSprite;
			Image image = new Image(flyOutThreatLevelSprite);
			image.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
			image.AutoSize.AutoWidthMode = AutoSizeMode.GrowOrShrink;
			image.Sprite.ScaleMode = SpriteScaleMode.Stretch;
			layoutBox.AddChild(image);
			Label label3 = new Label();
			label3.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
			label3.AutoSize.AutoWidthMode = AutoSizeMode.GrowOrShrink;
			label3.TextProvider = nodeThreatLevelRules.NameKey;
			label3.TextRenderer.FontSize = 20f;
			label3.TextRenderer.HAlignment = HAlignment.Left;
			label3.TextRenderer.FontStyle = FontStyle.Bold;
			label3.TextRenderer.XmlFormatting = true;
			layoutBox.AddChild(label3);
			return;
		}
		Label label4 = new Label();
		label4.DockMode = DockMode.Bottom;
		label4.AutoSize.AutoHeightMode = AutoSizeMode.GrowOrShrink;
		label4.TextProvider = Strings.KeyString("BountyMode/MapNodeFlyOut/EnemiesNone");
		label4.TextRenderer.FontSize = 20f;
		label4.TextRenderer.Padding = new Borders(20f, 0f, 0f, 10f);
		label4.TextRenderer.HAlignment = HAlignment.Left;
		label4.TextRenderer.XmlFormatting = true;
		parent.Add(label4);
	}

	public override bool ShowNodeVisited(MapNode node)
	{
		// Uses <= so that any non-positive count counts as visited.
		return GetMapNodeData(node).NumBounties <= 0;
	}

	public MapNodeData GetMapNodeData(MapNode node)
	{
		// Uses the dictionary indexer, which throws KeyNotFoundException for a node that has no
		// entry.
		return _nodeData[node];
	}

	public ThreatLevelRules GetNodeThreatLevelRules(MapNode node)
	{
		MapNodeData mapNodeData = GetMapNodeData(node);
		return DifficultyRules.ThreatLevels[mapNodeData.ThreatLevel];
	}

	protected override void WriteTo(GenericSerialWriter writer)
	{
		base.WriteTo(writer);
		// Only the difficulty ID is written. The deserializing constructor looks the rules back up
		// by that ID.
		writer.WriteToPath("Difficulty", DifficultyRules.ID);
	}

	public override void OnDebugMenus(QuickGui gui)
	{
		// Checking the toggle sets LocalPlayerIndex to -1. While it is unchecked, every call sets
		// it back to 0.
		if (gui.MenuToggleItem(ToggleButton.Style.Default, "All Players", Game.LocalPlayerIndex == -1))
		{
			Game.LocalPlayerIndex = -1;
		}
		else
		{
			Game.LocalPlayerIndex = 0;
		}
	}

	/// <summary>
	/// Keeps a sorted list of the numClosestNodes smallest distances together with their running
	/// sum. With n=2 and distances 5, 3, 8, 1 the list goes [5] then [3,5]. The 8 is rejected at
	/// index 2. The 1 gives [1,3,5], and dropping 5 leaves the sum at 4. With fewer other nodes
	/// than n it sums them all. With n=0 it returns 0.
	/// </summary>
	private static float CalculateTotalDistance(MapNode node, MapRoot map, int numClosestNodes)
	{
		List<float> list = new List<float>(numClosestNodes);
		float num = 0f;
		foreach (MapNode node2 in map.Nodes)
		{
			if (node2 != node)
			{
				float num2 = node.Location.DistanceTo(node2.Location);
				int num3 = list.BinarySearch(num2);
				if (num3 < 0)
				{
					// BinarySearch returns the complement of the insertion index when the value is
					// absent, and the index of an existing match when it is present.
					num3 = ~num3;
				}
				if (num3 < numClosestNodes)
				{
					list.Insert(num3, num2);
					num += num2;
					if (list.Count > numClosestNodes)
					{
						// Subtracts the entry pushed past the limit so the sum matches the list.
						num -= list[numClosestNodes];
						list.RemoveAt(numClosestNodes);
					}
				}
			}
		}
		return num;
	}

	private void CreateModeSpecificGui(GameGui guiRoot)
	{
		// The buy-fuel button is docked inside the fuel label, which gets a combined desired size
		// and extra padding so it can hold both its text and the button.
		Button button = new Button(WidgetRules.Instance.HollowButton);
		button.TextProvider = Strings.KeyString("BountyMode/BuyFuel");
		button.AnchorRect = AnchorPresets.TopRight;
		button.Location = guiRoot.PlayerFuelLabel.Location + new Vector2D(-4f, 4f);
		button.Height = 28f;
		button.AutoSize.AutoWidthMode = AutoSizeMode.GrowOrShrink;
		button.AutoSize.Anchor = new Vector2D(1f, 0f);
		button.AutoSize.WidthPadding = 10f;
		button.Clicked += OnBuyFuelClicked;
		guiRoot.PlayerFuelLabel.Components.Add(new WidgetSingleChild<Button>(guiRoot.PlayerFuelLabel.NineSlice, button));
		guiRoot.PlayerFuelLabel.AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Highest, DesiredSizeMultiOperation.Sum, guiRoot.PlayerFuelLabel.AutoSize.DesiredSizeProvider, button.AutoSize);
		guiRoot.PlayerFuelLabel.AutoSize.WidthPadding += 4f;
		guiRoot.PlayerFuelLabel.AutoSize.HeightPadding += 4f;
		guiRoot.PlayerFuelLabel.TextRenderer.HAlignment = HAlignment.Left;
		_bountyCompletedLabel = new Label();
		_bountyCompletedLabel.AnchorRect = new Rect(0.5f, 0.15f, 0f, 0f);
		_bountyCompletedLabel.TextProvider = Strings.KeyString("BountyMode/BountyCompleted");
		_bountyCompletedLabel.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_bountyCompletedLabel.TextRenderer.FontSize = 48f;
		_bountyCompletedLabel.TextRenderer.Color = WidgetRules.Instance.MoneyTextColor;
		_bountyCompletedLabel.TextRenderer.FontStyle = FontStyle.Bold;
		_bountyCompletedLabel.TextRenderer.HAlignment = HAlignment.Middle;
		_bountyCompletedLabel.TextRenderer.VAlignment = VAlignment.Middle;
		_bountyCompletedLabel.TextRenderer.OversizeMode = OversizeMode.None;
		_bountyCompletedLabel.TextRenderer.Clip = false;
		_bountyCompletedLabel.SelfActive = false;
		guiRoot.RootWidget.AddChild(_bountyCompletedLabel);
		_bountyCompletedRewardLabel = new Label();
		_bountyCompletedRewardLabel.AnchorRect = new Rect(0.5f, 0.15f, 0f, 0f);
		_bountyCompletedRewardLabel.Y = 40f;
		// This amount is only the starting text. AnimateBountyCompletion overwrites it once the
		// label is shown.
		_bountyCompletedRewardLabel.Text = "+" + 10000.ToMoneyString();
		_bountyCompletedRewardLabel.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_bountyCompletedRewardLabel.TextRenderer.FontSize = 30f;
		_bountyCompletedRewardLabel.TextRenderer.Color = WidgetRules.Instance.MoneyRefundTextColor;
		_bountyCompletedRewardLabel.TextRenderer.FontStyle = FontStyle.Bold;
		_bountyCompletedRewardLabel.TextRenderer.HAlignment = HAlignment.Middle;
		_bountyCompletedRewardLabel.TextRenderer.VAlignment = VAlignment.Middle;
		_bountyCompletedRewardLabel.TextRenderer.OversizeMode = OversizeMode.None;
		_bountyCompletedRewardLabel.TextRenderer.Clip = false;
		_bountyCompletedRewardLabel.SelfActive = false;
		guiRoot.RootWidget.AddChild(_bountyCompletedRewardLabel);
		ImageButton imageButton = new ImageButton(Rules.Gui.BuyShipSprite, WidgetRules.Instance.HudImageButton);
		imageButton.Size = new Vector2D(50f, 50f);
		imageButton.ToolTips.TextProvider = Strings.KeyString("BountyMode/BuyShipTip");
		imageButton.Clicked += OnBuyShipClicked;
		// The buy-ship button fades in only while the galaxy map is hidden, and it is registered
		// as an indicator blocker.
		imageButton.Components.Add(WidgetFader.ShowWhenMapHidden(Game, custom: true, vertical: true, new Vector2D(0f, 200f)));
		Game.Gui.IndicatorBlockers.Add(imageButton);
		Game.Gui.GlobalGui.GlobalButtons.AddChild(imageButton);
		MenuItem sellBtn = guiRoot.ShipGui.ShipsCard.Menu.AddItem(Strings.KeyString("BountyMode/SellShip"));
		sellBtn.ToolTips.TextProvider = Strings.KeyString("BountyMode/SellShipTip");
		sellBtn.Clicked += OnSellShipClicked;
		// Before each input pass of the active ship GUI, the sell item is shown only if a
		// commandable ship is selected.
		guiRoot.ShipGui.BeforeInputWhileActive(delegate
		{
			sellBtn.SelfActive = Sim.PlayerInput.SelectedCommandableShips.Any();
		});
	}

	private void OnBuyFuelClicked(object sender, EventArgs e)
	{
		Halfling.App.Director.PushState(new BuyFuelDialog(Game, DifficultyRules));
	}

	/// <summary>
	/// The dialog gets the current money and returns null on cancel. A ship that fails to load is
	/// dropped silently. A ship of a disallowed class or with an invalid design is disposed after a
	/// message, so nothing is charged. The cost is deducted before the ship is placed.
	/// </summary>
	private async void OnBuyShipClicked(object sender, EventArgs e)
	{
		string text = await ShipLibraryDialog.Show(ShipDialogMode.Buy, null, Game.LocalPlayerState.Money);
		if (text == null)
		{
			return;
		}
		Ship ship = Ship.TryLoad(text, placeEngines: true);
		if (ship == null)
		{
			return;
		}
		if (!Rules.AllowsBuyShipRulesIDs.Contains(ship.Rules.ID))
		{
			OneButtonDialog.Show(Strings.GetText("BountyMode/BuyShipIllegalClass"));
			ship.Dispose();
			return;
		}
		if (!ship.UpdateBlueprintValidity())
		{
			OneButtonDialog.Show(Strings.GetText("BountyMode/BuyShipIllegalDesign"));
			ship.Dispose();
			return;
		}
		Game.LocalPlayerState.AddMoney(-ship.TotalBlueprintCost);
		ship.WorldCenter = GetBoughtShipSpawnLoc(ship.Parts.BoundingRadius);
		Sim.Ships.Add(ship, isSignificant: true);
		ship.Renderer.AnimateFtlJumpIn();
		Sim.PlayerInput.SelectSingleShip(ship);
		Sim.Camera.ViewController.FocusOn(ship);
	}

	/// <summary>
	/// Starts from the average position of the local significant ships, or from the origin when
	/// there are none. SeparateCircles then pushes the new ship's circle clear of the others.
	/// </summary>
	private Vector2D GetBoughtShipSpawnLoc(float shipRadius)
	{
		Vector2D vector2D = Vector2D.Zero;
		int num = 0;
		foreach (Ship localPlayerSignificantShip in Sim.Ships.LocalPlayerSignificantShips)
		{
			vector2D += localPlayerSignificantShip.WorldCenter;
			num++;
		}
		Vector2D vector2D2 = ((num > 0) ? (vector2D / (float)num) : Vector2D.Zero);
		Circle movedCircle = new Circle(vector2D2, shipRadius);
		// Index 0 is the new ship, and index i above 0 maps to Sim.Ships[i - 1]. Enemy circles
		// grow by EnemyCloseNoBuildRadius. Significant own ships are scaled by the FTL destination
		// separation factor.
		Algorithms.SeparateCircles(Sim.Rand, 1, Sim.Ships.Count, delegate(int i)
		{
			if (i == 0)
			{
				return movedCircle;
			}
			Ship ship = Sim.Ships[i - 1];
			float num2 = ship.Parts.BoundingRadius;
			if (ship.IsEnemiesWithLocalPlayer)
			{
				num2 += DifficultyRules.EnemyCloseNoBuildRadius;
			}
			else if (ship.IsLocalPlayerShip && ship.IsSignificant)
			{
				num2 *= GameApp.Rules.Commands.FtlJump.DestinationSeparationRadiusFactor;
			}
			return new Circle(ship.WorldCenter, num2);
		}, delegate(int i, Vector2D center)
		{
			// Ignores the index and always stores the reported centre in the new ship's circle.
			movedCircle.Center = center;
		}, delegate(int i1, int i2)
		{
			// Returns the unit direction from the first circle's centre to the second's, using the
			// moving circle for index 0.
			Vector2D vector2D3 = ((i1 > 0) ? Sim.Ships[i1 - 1].WorldCenter : movedCircle.Center);
			Vector2D vector2D4 = ((i2 > 0) ? Sim.Ships[i2 - 1].WorldCenter : movedCircle.Center);
			return (vector2D4 - vector2D3).Normalize();
		});
		return movedCircle.Center;
	}

	private async void OnSellShipClicked(object sender, EventArgs e)
	{
		using TempList<Ship> ships = TempList<Ship>.Alloc(Sim.PlayerInput.SelectedCommandableShips);
		if (ships.Count == 0)
		{
			return;
		}
		// Nothing is sold if any selected ship fails IsConstructionLegal.
		if (ships.Any((Ship s) => !s.IsConstructionLegal))
		{
			OneButtonDialog.Show(Strings.GetText("BountyMode/NoSellCombat"));
			return;
		}
		// The refund is fixed before the dialog opens and shown as a negative cost. Ships are
		// removed and the money added only on a Yes answer.
		int refund = ships.Sum((Ship s) => s.GetTotalSellValue());
		string title = ((ships.Count == 1) ? Strings.FormatText("BountyMode/SellConfirmFmt", ships[0].Metadata.XmlSafeShipName) : Strings.GetText("BountyMode/SellConfirmMultiple"));
		string text = Strings.GetText("BountyMode/Sell") + "\n" + (-refund).ToXmlCostString();
		if (await TwoButtonDialog.Show(title, text) == TwoButtonDialog.DialogResponse.Yes)
		{
			foreach (Ship item in ships)
			{
				Sim.Ships.Remove(item);
			}
			Game.LocalPlayerState.AddMoney(refund);
		}
	}
}
