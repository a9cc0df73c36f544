/*
 * Shows a drop-down list of ships in which each entry and the closed button draw a ship's outline
 * in a left margin next to its name. The list's entries are kept in step with a ship sequence by
 * Update, which reuses entries by ship, so the selection tracked by ListBox survives a refresh.
 * SelectedShip reads and writes that selection through the entries. Outlines are fitted into a
 * square area by DrawShipLogo, which both the button and each entry call while rendering.
 */
using Garvetix.Gui;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Game.Gui {
  partial class ShipSelector : DropList<ShipSelector.ShipItem> {
    /// <summary>
    /// The getter yields null when no entry is selected. The setter marks each entry selected only
    /// if its ship equals the value, so null or an unlisted ship clears the selection.
    /// </summary>
    public Ship SelectedShip {
      get => SelectedWidget?.Ship;
      set {
        foreach (var item in ListBox.Children)
          item.IsSelected = item.Ship == value;
      }
    }


    public ShipSelector(IEnumerable<Ship> ships = null, Ship selectedShip = null) {
      Height = 50;
      // The 58-unit left padding in every state leaves room for the logo area of GetLogoRect: a 5
      // margin, 48 width and a 5 gap.
      StateNormalTextRenderer.Padding = new(58, 0, 0, 0);
      StateNormalTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
      StateHighlightedTextRenderer.Padding = new(58, 0, 0, 0);
      StateHighlightedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
      StatePressedTextRenderer.Padding = new(58, 0, 0, 0);
      StatePressedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
      StateDisabledTextRenderer.Padding = new(58, 0, 0, 0);
      StateDisabledTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;

      // Zero lets the list hold no selection, which the constructor needs when selectedShip is
      // null.
      ListBox.SelectionManager.MinSelected = 0;
      Components.Add(new WidgetDelegatedRenderer(OnRenderSelectedShipLogo, StateNormalNineSlice));
      Update(ships ?? Enumerable.Empty<Ship>());
      // Runs after Update so that the entries exist to be marked.
      SelectedShip = selectedShip;
    }

    /// <summary>
    /// Entries end up in the order of ships. For example, entries A, B, C and ships C, D give C
    /// moved to 0 and D inserted at 1; then A and B are removed, leaving C, D.
    /// </summary>
    public void Update(IEnumerable<Ship> ships) {
      if (ships is null) throw new ArgumentNullException(nameof(ships));
      using (var itemMap = TempDictionary<Ship, ShipItem>.Alloc()) {
        foreach (var item in ListBox.Children)
          itemMap.Add(item.Ship, item);

        var i = 0;
        foreach (var ship in ships) {
          // A ship listed twice finds its map entry already removed the second time, so it gets a
          // fresh item.
          if (itemMap.TryGetValue(ship, out var item)) {
            ListBox.Children.MoveChild(item, i);
            itemMap.Remove(ship);
          }
          else
            ListBox.Children.Insert(i, new ShipItem(ship));

          i++;
        }

        foreach (var item in itemMap.Values)
          ListBox.Children.Remove(item);
      }
    }

    /// <summary>
    /// The selected ship's outline is drawn at the button's left edge, in the space the text
    /// padding leaves.
    /// </summary>
    void OnRenderSelectedShipLogo(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale) {
      if (SelectedShip is Ship ship)
        DrawShipLogo(ship, GetLogoRect(uiScreenRect), colorScale);
    }

    /// <summary>
    /// A 48-wide square area at the left of an entry, 5 in from its edges.
    /// </summary>
    static Rect GetLogoRect(Rect rect) => new Rect(rect.Left + 5, rect.Top + 5, 48, Mathx.Max(rect.Height - 10, 0));

    static void DrawShipLogo(Ship ship, Rect uiScreenRect, Color colorScale) {
      // A ship without parts has no outline to draw.
      if (ship.Parts.BoundingRect == null) return;
      Rect bounds = ship.Parts.BoundingRect ?? default;

      // Fits the part bounds into the area while keeping their aspect ratio. For a 48 by 40 area
      // and 96 by 40 bounds, min(0.5, 1) gives 0.5.
      float scale = Mathx.Min(uiScreenRect.Width / bounds.Width, uiScreenRect.Height / bounds.Height);
      scale /= ship.UniformScale;

      ship.Renderer.DrawShipGhost(uiScreenRect.Center, Direction.Zero, colorScale, scale, bounds.Center);
    }


    public partial class ShipItem : ListItem {
      public Ship Ship { get; }


      public ShipItem(Ship ship) {
        if (ship is null) throw new ArgumentNullException(nameof(ship));
        Ship = ship;
        // With the 10 units of margin, this leaves a 38-tall logo area.
        Height = 48;
        StateNormalTextRenderer.Padding = new(58, 0, 0, 0);
        StateNormalTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Wrap;
        StateHighlightedTextRenderer.Padding = new(58, 0, 0, 0);
        StateHighlightedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Wrap;
        StatePressedTextRenderer.Padding = new(58, 0, 0, 0);
        StatePressedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Wrap;
        StateDisabledTextRenderer.Padding = new(58, 0, 0, 0);
        StateDisabledTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Wrap;
        SelectedTextRenderer.Padding = new(58, 0, 0, 0);
        SelectedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Wrap;

        Components.Add(new WidgetDelegatedRenderer(OnRenderShipLogo, this));
        Update();
      }

      public void Update() {
        Text = Ship.Metadata.PlainShipName;
      }

      /// <summary>
      /// Unlike the button's renderer, this always draws, whatever the selection.
      /// </summary>
      void OnRenderShipLogo(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale) {
        DrawShipLogo(Ship, GetLogoRect(uiScreenRect), colorScale);
      }
    }
  }
}
