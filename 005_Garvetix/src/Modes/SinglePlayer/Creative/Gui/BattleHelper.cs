/*
 * Builds a two-sided test battle in creative mode from ships picked in the ship library. Each side
 * keeps a list of (name, file path, live ship) entries. OnEditorGui draws those lists and the Go,
 * Reset, Reset-swap and Clear buttons. OnAddShip loads a ship, places it with GetShipTransform and
 * gives it the selected AI. Reset wipes every ship and bullet from the sim, then reloads each
 * listed ship from its stored path. A hamburger menu edits the AI choice, spacing and camera
 * options. When auto camera is on, OnAutomateCamera frames the fight before each frame's input
 * while the sim is running.
 */
using Garvetix.Bullets;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Commands;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.Components;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.SinglePlayer.Creative.Gui
{
  /// <summary>
  /// Window that owns both side lists. It drives the shared sim through _game.Sim: adding and
  /// removing ships, pausing, and moving the camera.
  /// </summary>
  internal class BattleHelper : QuickWindowBox
  {
    /// <summary>
    /// Never null; the constructor throws ArgumentNullException otherwise.
    /// </summary>
    private readonly GameRoot _game;

    /// <summary>
    /// Flipped by the settings checkbox and by the AutoBattleCamera input in OnAutomateCamera.
    /// </summary>
    private bool _autoCamera;

    /// <summary>
    /// Side with player index 0. Entries added by OnAddShip store the ship's metadata name as
    /// FileName. Path is what Reset reloads from. Ship may no longer exist in the sim, so readers
    /// check ExistsInSim.
    /// </summary>
    private List<(string FileName, string Path, Ship Ship)> _player1Ships = new List<(string, string, Ship)>();

    private List<(string FileName, string Path, Ship Ship)> _player2Ships = new List<(string, string, Ship)>();

    /// <summary>
    /// First AI rules flagged as the creative default. If none is flagged this is null, and
    /// InitShip then assigns a null AI.
    /// </summary>
    private ShipAIRules _ai = GameApp.Rules.ShipAIs.Values.FirstOrDefault(ai => ai.IsCreativeModeDefault);

    /// <summary>
    /// Passed as the last argument of Ship.TryLoad, both when adding and when reloading on Reset.
    /// </summary>
    private bool _initToMax = true;

    /// <summary>
    /// Horizontal offset between the sides. Player 0 is placed at x = 0 and player 1 at x =
    /// _playerDist, for example 400.
    /// </summary>
    private float _playerDist = 400f;

    /// <summary>
    /// Gap left between consecutive ships stacked on the same side; see GetShipTransform.
    /// </summary>
    private float _shipDist = 50f;

    public BattleHelper(GameRoot game) : base(null)
    {
      if (game == null)
        throw new ArgumentNullException(nameof (game));
      _game = game;
      TitleTextProvider = Strings.KeyString("CreativeMode/BattleHelper/Title");
      Children.BorderPadding = new Borders(5f);
      Children.WidgetPadding = new Vector2D(5f, 5f);
      QuickWidgetManager quickWidgetManager = QuickWidgetManager;
      // Delegate.Combine appends OnEditorGui to any callback already set instead of replacing it.
      quickWidgetManager.Callback = (QuickGuiCallback) Delegate.Combine((Delegate) quickWidgetManager.Callback, (Delegate) new QuickGuiCallback(OnEditorGui));
      MenuCategory widget = new MenuCategory(WidgetRules.Instance.HamburgerMenu);
      widget.DockMode = DockMode.Right;
      // The menu gets its own QuickWidgetManager, so OnSettingsMenuGui draws into the menu box
      // rather than the window body.
      widget.Components.Add((WidgetComponent) new QuickWidgetManager(new QuickGuiCallback(OnSettingsMenuGui), widget.MenuBox));
      TitleBox.DockedChildren.Add((Widget) widget);
      WidgetRules.AddDialogTweens(this);
      // Runs the auto-camera hotkey and the framing logic once per frame before input is handled.
      BeforeFrameInput += new EventHandler<EventArgs>(OnAutomateCamera);
    }

    private void OnEditorGui(QuickGui gui)
    {
      gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
      gui.Label(Strings.GetText("CreativeMode/BattleHelper/Player1"), QuickWidgetModifiers.FontStyle(Halfling.Graphics.Text.FontStyle.Bold));
      OnPlayerGui(gui, _player1Ships, 0);
      gui.EmptySpace(20f);
      gui.Label(Strings.GetText("CreativeMode/BattleHelper/Player2"), QuickWidgetModifiers.FontStyle(Halfling.Graphics.Text.FontStyle.Bold));
      OnPlayerGui(gui, _player2Ships, 1);
      gui.EmptySpace(20f);
      using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(50f)))
      {
        // Starting only makes sense from a paused sim with at least one ship on each side.
        bool canStart = _game.Sim.IsPaused && _player1Ships.Count > 0 && _player2Ships.Count > 0;
        if (gui.Button(Strings.GetText("CreativeMode/BattleHelper/Go"), QuickWidgetModifiers.Width(75f), canStart ? null : QuickWidgetModifiers.InputDisabled))
          _game.Sim.IsPaused = false;
        bool hasBothSides = _player1Ships.Count > 0 && _player2Ships.Count > 0;
        if (gui.Button(Strings.GetText("CreativeMode/BattleHelper/Reset"), QuickWidgetModifiers.Width(75f), hasBothSides ? null : QuickWidgetModifiers.InputDisabled))
          Reset();
        if (gui.Button(Strings.GetText("CreativeMode/BattleHelper/ResetSwap"), QuickWidgetModifiers.Width(75f), hasBothSides ? null : QuickWidgetModifiers.InputDisabled))
        {
          // Swaps the list references. The former side 1 ships are then reloaded as player index
          // 1, getting the other column and the opposite facing.
          Halfling.Util.Swap(ref _player1Ships, ref _player2Ships);
          Reset();
        }
        bool hasAnyShip = _player1Ships.Count > 0 || _player2Ships.Count > 0;
        if (!gui.Button(Strings.GetText("CreativeMode/BattleHelper/Clear"), QuickWidgetModifiers.Width(75f), hasAnyShip ? null : QuickWidgetModifiers.InputDisabled))
          return;
        Clear();
      }
    }

    /// <summary>
    /// Rebuilds the battle from file paths rather than reusing the live ships. The lists are copied
    /// first because they are cleared next, and ReAddShips appends to the fields. Ships whose file
    /// no longer loads drop out of the list. The camera is framed once whether or not auto camera
    /// is on.
    /// </summary>
    private void Reset()
    {
      var p1 = new List<(string FileName, string Path, Ship Ship)>(_player1Ships);
      var p2 = new List<(string FileName, string Path, Ship Ship)>(_player2Ships);
      ClearBattlefield();
      _player1Ships.Clear();
      _player2Ships.Clear();
      ReAddShips(p1, 0);
      ReAddShips(p2, 1);
      _game.Sim.IsPaused = true;
      BoundCurrentShips();
    }

    /// <summary>
    /// Removes every ship and bullet in the sim, including ones this window never added, and
    /// empties both lists.
    /// </summary>
    private void Clear()
    {
      ClearBattlefield();
      _player1Ships.Clear();
      _player2Ships.Clear();
      _game.Sim.IsPaused = true;
    }

    /// <summary>
    /// One row per entry, then an Add button. The X button removes the ship from the sim if it is
    /// still there and drops the entry. The loop then breaks because the list just changed, so the
    /// remaining rows are skipped until the next GUI pass.
    /// </summary>
    private void OnPlayerGui(QuickGui gui, List<(string FileName, string Path, Ship Ship)> ships, int playerIndex)
    {
      for (int index = 0; index < ships.Count; ++index)
      {
        (string FileName, string Path, Ship Ship) entry = ships[index];
        string fileName = entry.FileName;
        Ship ship = entry.Ship;
        using (gui.LayoutRegion((ILayoutAlgorithm) null, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28f)))
        {
          if (gui.Button("X", QuickWidgetModifiers.Dock(DockMode.Left), QuickWidgetModifiers.Width(28f)))
          {
            if (ship.ExistsInSim(_game.Sim))
              _game.Sim.Ships.Remove(ship, true);
            ships.RemoveAt(index);
            break;
          }
          // The name is XML-escaped because the label is drawn with XmlFormatting.
          string fmtText = Strings.FormatText("CreativeMode/BattleHelper/ShipFmt", StringTools.EscapeForXml(fileName), (object) ship.TotalPhysicalValue.ToXmlMoneyString(), (object) ship.Crew.Count);
          gui.Label(fmtText, QuickWidgetModifiers.TextAlignLeft, QuickWidgetModifiers.XmlFormatting, QuickWidgetModifiers.PercentileRect(0.0f, 0.0f, 100f, 100f));
        }
      }
      if (!gui.Button(Strings.GetText("CreativeMode/BattleHelper/AddShip")))
        return;
      // OnAddShip is async void and is not awaited, so the GUI pass finishes while the dialogs are
      // open.
      OnAddShip(ships, playerIndex);
    }

    /// <summary>
    /// Flow: pick a file (null means cancelled), load it, compute its spawn spot, and optionally
    /// clear ships overlapping that spot. Then confirm if the blueprint is invalid, add it to the
    /// sim and the side list, and pause. Any early return or exception reaches the finally block,
    /// which disposes the loaded ship if it never joined a sim.
    /// </summary>
    private async void OnAddShip(List<(string FileName, string Path, Ship Ship)> ships, int playerIndex)
    {
      string path = await ShipLibraryDialog.Show(ShipDialogMode.Load);
      if (path == null)
        return;
      Ship ship = Ship.TryLoad(path, true, playerIndex, false, false, _initToMax);
      if (ship != null)
      {
        try
        {
          // The spawn spot is computed before the ship is in the list; GetShipTransform skips the
          // ship itself anyway.
          Vector2D circleCenter = GetShipTransform(ship, playerIndex).Position;
          Circle circle = new Circle(circleCenter, ship.Parts.BoundingRadius);
          TempList<Ship> obstructions = TempList<Ship>.Alloc();
          try
          {
            _game.Sim.Ships.FindIntersectingWith(circle, true, (ICollection<Ship>) obstructions, false);
            if (obstructions.Count > 0)
            {
              // Declining leaves the obstructions in place and cancels the spawn.
              if (await TwoButtonDialog.Show(Strings.GetText("CreativeMode/BattleHelper/SpawnBlocked")) != TwoButtonDialog.DialogResponse.Yes)
                return;
              foreach (Ship obstruction in (List<Ship>) obstructions)
                _game.Sim.Ships.Remove(obstruction, true);
            }
          }
          finally
          {
            // Returns the pooled list whether or not the dialog path returned early.
            obstructions?.Dispose();
          }
          if (!ship.UpdateBlueprintValidity() && await TwoButtonDialog.Show(Strings.GetText("CreativeMode/IllegalShipWarning")) != TwoButtonDialog.DialogResponse.Yes)
            return;
          _game.Sim.Ships.Add(ship);
          InitShip(ship, playerIndex, ships.Count);
          ships.Add((ship.Metadata.ShipName, path, ship));
          _game.Sim.IsPaused = true;
          if (_autoCamera)
          {
            _game.Sim.Camera.ViewController.FocusOn((IFocusTarget) ship, false, false, false, false, false, true);
            // Frames the blueprint's diameter plus 2. A bounding radius of 10 gives a 22 by 22
            // view.
            float viewSize = (float) ((double) ship.BlueprintParts.BoundingRadius * 2.0 + 2.0);
            _game.Sim.Camera.ViewController.ZoomToFit(new Vector2D(viewSize, viewSize));
          }
        }
        finally
        {
          if (ship.Sim == null)
            ship.Dispose();
        }
      }
    }

    /// <summary>
    /// Sets rotation and position from GetShipTransform and creates a fresh AI instance from the
    /// current _ai rules. This must run after _ai is chosen, because ships keep the AI they were
    /// given.
    /// </summary>
    private void InitShip(Ship ship, int playerIndex, int shipIndex)
    {
      (Vector2D position, Direction angle) = GetShipTransform(ship, playerIndex);
      ship.WorldRotation = angle;
      ship.WorldCenter = position;
      ship.AI = _ai?.CreateAI();
    }

    /// <summary>
    /// Stacks a side's ships in a column. The column sits at x = _playerDist times playerIndex; any
    /// nonzero index is treated as the second side. With no other ships, y is 0. Otherwise y is the
    /// largest Bottom among the other ships' bounding rects, plus _shipDist, plus this ship's
    /// radius. For bottoms 30 and 80, a gap of 50 and a radius of 20, y = 150. The rotation cancels
    /// the ship's FlightDirection and adds 180 degrees for index 1, so the sides point opposite
    /// ways.
    /// </summary>
    private (Vector2D Position, Direction Angle) GetShipTransform(Ship ship, int playerIndex)
    {
      List<(string FileName, string Path, Ship Ship)> sideShips = playerIndex != 0 ? this._player2Ships : this._player1Ships;
      float? lowestBottom = new float?();
      foreach ((string FileName, string Path, Ship Ship) entry in sideShips)
      {
        Ship otherShip = entry.Ship;
        if (otherShip != ship)
        {
          float bottom = otherShip.WorldBoundingCircle.BoundingRect.Bottom;
          lowestBottom = lowestBottom.HasValue ? new float?(Mathx.Max(lowestBottom.Value, bottom)) : new float?(bottom);
        }
      }
      Vector2D position = new Vector2D((float) this._playerDist * (float) playerIndex, lowestBottom.HasValue ? (float) ((double) lowestBottom.Value + (double) this._shipDist + (double) ship.WorldBoundingCircle.Radius) : 0.0f);
      float angle = (float) Angle.OneEighty * (float) playerIndex;
      return (position, (Direction) (-(float) ship.FlightDirection) + angle);
    }

    /// <summary>
    /// Only AIs available in creative mode are offered as radio items. The choice affects ships
    /// spawned or reset afterwards, not ones already placed.
    /// </summary>
    private void OnSettingsMenuGui(QuickGui gui)
    {
      using (gui.MenuSubCategory(Strings.GetText("CreativeMode/BattleHelper/AI")))
      {
        foreach (ShipAIRules shipAiRules in GameApp.Rules.ShipAIs.Values)
        {
          if (shipAiRules.IsAvailableInCreativeMode && gui.MenuToggleItem(Halfling.Gui.ToggleButton.Style.Radio, shipAiRules.NameKey.Text, _ai == shipAiRules) && _ai != shipAiRules)
            _ai = shipAiRules;
        }
      }
      // The ref overloads write the toggled value straight into the fields.
      gui.MenuToggleItem(Halfling.Gui.ToggleButton.Style.Checkbox, Strings.GetText("CreativeMode/BattleHelper/InitToMax"), ref _initToMax);
      gui.MenuToggleItem(Halfling.Gui.ToggleButton.Style.Checkbox, Strings.GetText("CreativeMode/BattleHelper/AutoCamera"), ref _autoCamera);
      gui.Label(Strings.GetText("CreativeMode/BattleHelper/AutoCameraLbl"), QuickWidgetModifiers.XmlFormatting, QuickWidgetModifiers.TextAlignLeft);
      using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28f), QuickWidgetModifiers.AutoWidth))
      {
        gui.Label(Strings.GetText("CreativeMode/BattleHelper/PlayerDistance"), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.TextAlignLeft);
        // Spacing edits apply at the next placement, that is on add or Reset.
        gui.SingleEditField(ref _playerDist, QuickWidgetModifiers.Dock(DockMode.Right), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.MinAutoWidth(100f));
      }
      using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28f), QuickWidgetModifiers.AutoWidth))
      {
        gui.Label(Strings.GetText("CreativeMode/BattleHelper/ShipDistance"), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.TextAlignLeft);
        gui.SingleEditField(ref _shipDist, QuickWidgetModifiers.Dock(DockMode.Right), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.MinAutoWidth(100f));
      }
    }

    /// <summary>
    /// The hotkey toggles auto camera at any time. Framing only happens while the sim runs with
    /// both sides populated.
    /// </summary>
    private void OnAutomateCamera(object sender, EventArgs eventArgs)
    {
      if (Garvetix.Input.Inputs.CreativeMode.AutoBattleCamera.WasPressed)
        _autoCamera = !_autoCamera;
      if (!_autoCamera || _game.Sim.IsPaused || _player1Ships.Count == 0 || _player2Ships.Count == 0)
        return;
      BoundCurrentShips();
    }

    /// <summary>
    /// Collects ships into a set, which removes duplicates: every significant sim ship and every
    /// listed ship, plus the live target of each one's displayed attack command. It then unions
    /// their bounding rects. The camera centres on the union and zooms to its size. Rects spanning
    /// x 0 to 20 and x 380 to 420 give a width of 420.
    /// </summary>
    private void BoundCurrentShips()
    {
      using (TempHashSet<Ship> boundedShips = TempHashSet<Ship>.Alloc())
      {
        Action<Ship> addShip = (Action<Ship>) (ship =>
        {
          // Listed ships already removed from the sim, or not significant, add nothing, not even
          // their target.
          if (!ship.ExistsInSim(_game.Sim) || !ship.IsSignificant)
            return;
          boundedShips.Add(ship);
          if (!(ship.Commands.CurDisplayedCommand is AttackCommand attackCommand))
            return;
          Ship target = attackCommand.Target;
          if (target != null && target.ExistsInSim(_game.Sim))
            boundedShips.Add(target);
        });
        foreach (Ship ship in _game.Sim.Ships.SignificantShips)
          addShip(ship);
        foreach ((string FileName, string Path, Ship Ship) playerShip in _player1Ships)
        {
          Ship ship = playerShip.Ship;
          addShip(ship);
        }
        foreach ((string FileName, string Path, Ship Ship) playerShip in _player2Ships)
        {
          Ship ship = playerShip.Ship;
          addShip(ship);
        }
        if (boundedShips.Count == 0)
          return;
        Rect? bounds = new Rect?();
        foreach (Ship ship in (HashSet<Ship>) boundedShips)
        {
          Rect boundingRect = ship.WorldBoundingCircle.BoundingRect;
          bounds = !bounds.HasValue ? new Rect?(boundingRect) : new Rect?(Rect.BoundRects(bounds.Value, boundingRect));
        }
        if (!bounds.HasValue)
          return;
        _game.Sim.Camera.ViewController.FocusOn((IFocusTarget) new FixedPointFocusTarget(bounds.Value.Center), false, false, false, false, false, true);
        _game.Sim.Camera.ViewController.ZoomToFit(new Vector2D(bounds.Value.Width, bounds.Value.Height), false);
      }
    }

    /// <summary>
    /// Each collection is first copied into a pooled list, so removals do not alter the collection
    /// being enumerated.
    /// </summary>
    private void ClearBattlefield()
    {
      using (TempList<Ship> tempList = TempList<Ship>.Alloc())
      {
        tempList.AddRange((IEnumerable<Ship>) _game.Sim.Ships);
        foreach (Ship ship in tempList)
          _game.Sim.Ships.Remove(ship, true);
      }
      using (TempList<Bullet> tempList = TempList<Bullet>.Alloc())
      {
        tempList.AddRange((IEnumerable<Bullet>) _game.Sim.Bullets);
        foreach (Bullet bullet in tempList)
          _game.Sim.Bullets.Remove(bullet);
      }
    }

    /// <summary>
    /// Loads a new ship instance per stored path and appends it to the side field for playerIndex,
    /// which the caller must have emptied. Because each ship is appended after InitShip, later
    /// ships stack below the earlier reloaded ones. The old entry's name is kept.
    /// </summary>
    private void ReAddShips(List<(string FileName, string Path, Ship Ship)> ships, int playerIndex)
    {
      for (int index = 0; index < ships.Count; ++index)
      {
        (string FileName, string Path, Ship Ship) entry = ships[index];
        string fileName = entry.FileName;
        string path = entry.Path;
        Ship ship = Ship.TryLoad(path, true, playerIndex, false, false, _initToMax);
        if (ship != null)
        {
          _game.Sim.Ships.Add(ship);
          InitShip(ship, playerIndex, index);
          List<(string FileName, string Path, Ship Ship)> sideShips = playerIndex == 0 ? _player1Ships : _player2Ships;
          var addedEntry = (fileName, path, ship);
          sideShips.Add(addedEntry);
        }
      }
    }
  }
}
