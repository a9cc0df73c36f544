/*
 * Shows a top-right panel listing resources for the player's selected commandable ships, one row
 * each with an icon, the anticipated change, the quantity and the capacity. Before each draw while
 * the panel is active, OnUpdateResources adds resources for the current display mode to those
 * callers asked for. It then walks every resource rule in order, reusing or creating one row of
 * four labels spread across four column boxes, and hides any rows left over. Requests, value
 * overrides, the one-shot display mode and extra anticipated costs are cleared after every update,
 * so callers must set them again before each draw. Flash timers are kept between updates, and the
 * panel fades out while the mouse is over the miniview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling.Gui;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Timing;
using Garvetix.Gui;
using Garvetix.Resources;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling.Pooling;
using Garvetix.Modes;
using Garvetix.Game.Multiplayer;
using Halfling;

namespace Garvetix.Game.Gui
{
    class PlayerResourcesDisplay : LayoutBox
    {
        /// <summary>
        /// Alpha change per unit of clock delta time; at 4, a full fade between 0 and 1 takes a
        /// quarter of a time unit.
        /// </summary>
        const float ALPHA_SPEED = 4;

        /// <summary>
        /// The four columns are parallel: child i of each box, together with _cached[i], forms the
        /// row for one resource, so these indices must stay aligned.
        /// </summary>
        readonly LayoutBox<Label, Widget> _icons;
        readonly LayoutBox<Label, Widget> _quantities;
        readonly LayoutBox<Label, Widget> _deltas;
        readonly LayoutBox<Label, Widget> _capacities;

        public GameRoot Game { get; }
        public SimRoot Sim => Game.Sim;


        private readonly List<CachedValues> _cached = new List<CachedValues>();
        /// <summary>
        /// A null value means the numbers are summed from the selected ships; a tuple replaces them
        /// outright.
        /// </summary>
        private readonly Dictionary<ID<ResourceRules>, (int quantity, int capacity, bool capacityLimited, int delta)?> _resourcesToShow = new Dictionary<ID<ResourceRules>, (int quantity, int capacity, bool capacityLimited, int delta)?>();
        /// <summary>
        /// Summed costs that GetResourceCounts subtracts from the anticipated change of every
        /// resource; emptied after each update.
        /// </summary>
        private readonly ShipCost _additionalAnticipatedCosts = ShipCost.Alloc();
        /// <summary>
        /// Holds the flash start time, the flash count and the interval; a new flash for the same
        /// resource replaces the old entry.
        /// </summary>
        private readonly Dictionary<ID<ResourceRules>, (Time time, int flashCount, Time flashInterval)> _flashes = new Dictionary<ID<ResourceRules>, (Time time, int flashCount, Time flashInterval)>();
        /// <summary>
        /// Applies to the next update only and is then reset to null.
        /// </summary>
        private ResourceDisplayMode? _overrideResourceDisplayMode;


        public PlayerResourcesDisplay(
            GameRoot game,
            GameGui gui)
        {
            if (game == null) throw new ArgumentNullException(nameof(game));
            if (gui == null) throw new ArgumentNullException(nameof(gui));
            Game = game;

            NineSlice.Flags = NineSliceFlags.None;
            AnchorRect = AnchorPresets.TopRight;
            Location = (-10, 40);
            InputBlockMode = InputBlockMode.Transparent;
            AutoSize.AutoWidthMode = AutoSizeMode.Grow;
            AutoSize.AutoHeightMode = AutoSizeMode.Grow;
            AutoSize.Anchor = (1, 0);
            ToolTipDisplay = gui.ToolTipLabelLeft;

            // The columns tile left to right in the order they are added: deltas, icons,
            // quantities, capacities.
            Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;

            _deltas = new LayoutBox<Label, Widget>
            {
                NineSlice = { Flags = NineSliceFlags.None },
                InputBlockMode = InputBlockMode.Transparent,
                AutoSize = { AutoWidthMode = AutoSizeMode.Grow, AutoHeightMode = AutoSizeMode.Grow },
            };
            // Only the delta column tiles from its top right, so delta texts of different widths
            // line up against the icons.
            _deltas.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopRightVertical;
            _deltas.Children.WidgetPadding = new Vector2(4);
            AddChild(_deltas);

            _icons = new LayoutBox<Label, Widget>
            {
                NineSlice = { Flags = NineSliceFlags.None },
                InputBlockMode = InputBlockMode.Transparent,
                AutoSize = { AutoWidthMode = AutoSizeMode.Grow, AutoHeightMode = AutoSizeMode.Grow },
            };
            _icons.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftVertical;
            _icons.Children.WidgetPadding = new Vector2(4);
            AddChild(_icons);

            _quantities = new LayoutBox<Label, Widget>
            {
                NineSlice = { Flags = NineSliceFlags.None },
                InputBlockMode = InputBlockMode.Transparent,
                AutoSize = { AutoWidthMode = AutoSizeMode.Grow, AutoHeightMode = AutoSizeMode.Grow },
            };
            _quantities.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftVertical;
            _quantities.Children.WidgetPadding = new Vector2(4);
            AddChild(_quantities);

            _capacities = new LayoutBox<Label, Widget>
            {
                NineSlice = { Flags = NineSliceFlags.None },
                InputBlockMode = InputBlockMode.Transparent,
                AutoSize = { AutoWidthMode = AutoSizeMode.Grow, AutoHeightMode = AutoSizeMode.Grow },
            };
            _capacities.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftVertical;
            _capacities.Children.WidgetPadding = new Vector2(4);
            AddChild(_capacities);

            this.BeforeDrawWhileActive(OnUpdateResources);
        }

		#region Public API

		/// <summary>
		/// Mark the given resource to be displayed.
		/// </summary>
		public void ShowResource(ID<ResourceRules> resourceType)
        {
            // TryAdd keeps an override already set by the other overload instead of turning it
            // back into a plain request.
            _resourcesToShow.TryAdd(resourceType, null);
        }

        /// <summary>
        /// Mark the given resource to be displayed, overriding its displayed values with the given ones.
        /// </summary>
        public void ShowResource(ID<ResourceRules> resourceType, int overrideQuantity, int overrideCapacity, bool overrideCapacityLimited, int overrideDelta)
        {
            // The indexer overwrites any earlier request for this resource, whether plain or with
            // overrides.
            _resourcesToShow[resourceType] = (overrideQuantity, overrideCapacity, overrideCapacityLimited, overrideDelta);
        }

        public void ShowAllStackable()
        {
            foreach (var rr in GameApp.Rules.Resources)
            {
                if (rr.IsStackable) _resourcesToShow.TryAdd(rr.ID, null);
            }
        }

        public void ShowOwnedStackable()
        {
            foreach (var rr in GameApp.Rules.Resources)
            {
                // Adds a stackable resource if any selected ship holds a positive total of it or
                // expects a nonzero net change in it.
                if (rr.IsStackable
                    && Sim.PlayerInput.SelectedCommandableShips.Any(s =>
                        s.Resources.GetResourceTotal(rr.ID, true, true, false, false, false) > 0
                        || s.Resources.GetResourceNetAnticipated(rr.ID) != 0)) _resourcesToShow.TryAdd(rr.ID, null);
            }
        }

        public void ShowConstructionResources()
        {
            // The set removes duplicate ship rules so each construction list is walked once, and
            // `using` returns the pooled set when the method ends.
            using var used = TempHashSet<ShipRules>.Alloc();
            foreach (var ship in Sim.PlayerInput.SelectedCommandableShips) used.Add(ship.Rules);
            foreach (var rules in used)
            {
                foreach (var rule in rules.ConstructionResources)
                {
                    _resourcesToShow.TryAdd(rule, null);
                }
            }
        }

        public void ShowUsableConstructionResourcesFor(Ship ship, Dictionary<ID<ResourceRules>, int>? cachedUsableResources = null)
        {
            if (ship == null) throw new ArgumentNullException(nameof(ship));

            foreach (var rr in ship.Rules.ConstructionResources)
            {
                // A supplied dictionary takes the place of the per-ship lookup; otherwise the crew
                // flag is set when the ship's construction mode is CrewResources.
                int usable = cachedUsableResources != null
                    ? cachedUsableResources.GetCount(rr)
                    : ship.Resources.GetUsableConstructionResourceTotal(rr, ship.Sim.Mode.GetConstructionMode(ship) == ConstructionMode.CrewResources);
                int cap = ship.Resources.GetUsableConstructionResourceCapacity(rr);
                bool capLimited = ship.Metadata.HasResourceLimit(rr, MPValueType.Displayed);
                // The delta is fixed at 0, so these rows show no change text.
                ShowResource(rr, usable, cap, capLimited, 0);
            }
        }

        public void OverrideResourceDisplayMode(ResourceDisplayMode mode)
        {
            _overrideResourceDisplayMode = mode;
        }

        /// <summary>
        /// Adds costs that are subtracted from the displayed anticipated change of each resource.
        /// </summary>
        public void AddAdditionalAnticipatedCosts(ShipCost costs)
        {
            if (costs == null) throw new ArgumentNullException(nameof(costs));
            // Costs build up across calls until the next update clears them.
            _additionalAnticipatedCosts.AddCosts(costs, 1);
        }

        public void FlashResource(ID<ResourceRules> resourceType, int flashCount, Time flashInterval)
        {
            // Starts the flash from the current clock time and replaces any flash still running
            // for this resource.
            _flashes[resourceType] = (App.Clock.Time, flashCount, flashInterval);
        }

        public void FlashResources(IEnumerable<ID<ResourceRules>> resourceTypes, int flashCount, Time flashInterval)
        {
            if (resourceTypes == null) throw new ArgumentNullException(nameof(resourceTypes));
            foreach (var rt in resourceTypes)
            {
                FlashResource(rt, flashCount, flashInterval);
            }
        }

        #endregion

        private void OnUpdateResources(object? sender, EventArgs e)
        {
            // An override takes precedence over the setting. Any other mode adds nothing, leaving
            // only explicit requests and resources with a pending change.
            switch (_overrideResourceDisplayMode ?? Settings.ResourceDisplayMode)
            {
                case ResourceDisplayMode.All: ShowAllStackable(); break;
                case ResourceDisplayMode.Owned: ShowOwnedStackable(); break;
                case ResourceDisplayMode.Construction: ShowConstructionResources(); break;
            }
            _overrideResourceDisplayMode = null;

            // The index of the next row to fill. It advances only for displayed resources, so
            // visible rows stay packed in rule order.
            int i = 0;

            foreach (var rr in GameApp.Rules.Resources)
            {
                GetResourceCounts(rr.ID, out int quantity, out int capacity, out bool capacityLimited, out int anticipated);
                // A stackable resource with a nonzero anticipated change is shown even when no one
                // asked for it.
                if ((anticipated != 0 && rr.IsStackable) || _resourcesToShow.ContainsKey(rr.ID))
                {
                    if (i < _icons.Children.Count)
                    {
                        _icons.Children[i].SelfActive = _quantities.Children[i].SelfActive = _deltas.Children[i].SelfActive = _capacities.Children[i].SelfActive = true;
                        UpdateResource(quantity, capacity, capacityLimited, anticipated, _icons.Children[i],
                            _quantities.Children[i], _deltas.Children[i], _capacities.Children[i], _cached[i], rr);
                    }
                    else
                    {
                        // A new row is needed. The icon label is set up here and the other three
                        // labels are constructed from it.
                        var templateLabel = new Label
                        {
                            Height = 24,
                            TextRenderer = { Font = WidgetRules.Instance.ShadowFont, FontSize = 20, HAlignment = HAlignment.Left,
                                VAlignment = VAlignment.Center, XmlFormatting = true },
                            AutoSize = { AutoWidthMode = AutoSizeMode.Grow }
                        };
                        _icons.AddChild(templateLabel); // owns templateLabel
                        var quantityLabel = new Label(templateLabel); _quantities!.AddChild(quantityLabel); // owned by templateLabel
                        var deltaLabel = new Label(templateLabel); _deltas!.AddChild(deltaLabel); // owned by templateLabel
                        var capacityLabel = new Label(templateLabel); _capacities!.AddChild(capacityLabel); // owned by templateLabel
                        // Tooltips for the row's labels use the delta label's rect.
                        templateLabel.ToolTips.RectProvider = deltaLabel;
                        quantityLabel.ToolTips.RectProvider = deltaLabel;
                        capacityLabel.ToolTips.RectProvider = deltaLabel;
                        // A fresh cache holds sentinel values, so UpdateResource writes every text
                        // for the new row.
                        var ci = new CachedValues();
                        _cached.Add(ci);
                        UpdateResource(quantity, capacity, capacityLimited, anticipated, templateLabel,
                            quantityLabel, deltaLabel, capacityLabel, ci, rr);
                    }
                    ++i;
                }
            }
            // Unused rows are hidden rather than removed, so later updates can reuse them.
            for (; i < _icons.Children.Count; i++)
            {
                _icons.Children[i].SelfActive = _quantities.Children[i].SelfActive = _deltas.Children[i].SelfActive = _capacities.Children[i].SelfActive = false;
            }

            // Clearing here means each request and each extra cost covers a single update.
            _resourcesToShow.Clear();
            _additionalAnticipatedCosts.Clear();

            // Alpha moves toward 0 while the mouse is over the miniview and toward 1 otherwise,
            // clamped to that range; for example, a delta time of 0.1 changes it by 0.4.
            if (Game.Gui.Miniview.IsMouseOver)
            {
                RenderSettings.ColorScale = (1, 1, 1, Mathx.Max(RenderSettings.ColorScale.A - (float)App.Clock.DeltaTime * ALPHA_SPEED, 0));
            }
            else
            {
                RenderSettings.ColorScale = (1, 1, 1, Mathx.Min(RenderSettings.ColorScale.A + (float)App.Clock.DeltaTime * ALPHA_SPEED, 1));
            }
        }

        /// <summary>
        /// Rows can pass from one resource to another as the visible set changes, so each text is
        /// rewritten only when its input differs from the value cached for this row.
        /// </summary>
        private void UpdateResource(int quantity, int capacity, bool capacityLimited, int anticipated,
            Label iconLbl, Label quantityLbl, Label deltaLbl, Label capacityLbl,
            CachedValues cached, ResourceRules rr)
        {
            // The icon and tooltips depend only on the resource, so they change only when the row
            // now shows a different resource.
            if (rr.ID != cached.ResourceType)
            {
                iconLbl.Text = rr.TextIconXml ?? "";
                iconLbl.ToolTips.TextProvider = rr.PluralNameKey;
                quantityLbl.ToolTips.TextProvider = rr.PluralNameKey;
                deltaLbl.ToolTips.TextProvider = rr.PluralNameKey;
                cached.ResourceType = rr.ID;
            }

            if (quantity != cached.Quantity)
            {
                quantityLbl.Text = (quantity / rr.QuantityDisplayDivisor).ToString(rr.QuantityDisplayFormat);
                cached.Quantity = quantity;
            }
            if (capacity != cached.Capacity || capacityLimited != cached.CapacityLimited)
            {
                var capStr = (capacity / rr.QuantityDisplayDivisor).ToString(rr.QuantityDisplayFormat);
                // A trailing asterisk marks a capacity on which the ship metadata reports a
                // resource limit; the tags render the text small and gray.
                if (capacityLimited) capacityLbl.Text = " <s16><gray>/" + capStr + "*</gray></s16>";
                else capacityLbl.Text = " <s16><gray>/" + capStr + "</gray></s16>";
                cached.Capacity = capacity;
                cached.CapacityLimited = capacityLimited;
            }
            if (anticipated != cached.Delta)
            {
                string _GetDeltaStr() => (anticipated / rr.QuantityDisplayDivisor).ToString(rr.QuantityDisplayFormat);
                // Positive values get an explicit "+" and the good tag. Negative values carry
                // their own minus sign and use the bad tag. Zero clears the text.
                if (anticipated > 0) deltaLbl.Text = "<s16><good>+" + _GetDeltaStr() + "</good> </s16>";
                else if (anticipated < 0) deltaLbl.Text = "<s16><bad>" + _GetDeltaStr() + "</bad> </s16>";
                else deltaLbl.Text = "";
                cached.Delta = anticipated;
            }

            // While Mathx.Blink returns above 0.5 for the time since the flash began, the icon and
            // quantity are drawn in the insufficient-money colour.
            if (_flashes.TryGetValue(rr.ID, out var flash)
                && Mathx.Blink((float)(App.Clock.Time - flash.time), (float)flash.flashInterval, (float)flash.flashInterval, flash.flashCount) > 0.5f)
            {
                iconLbl.TextRenderer.Color = WidgetRules.Instance.InsufficientMoneyTextColor;
                quantityLbl.TextRenderer.Color = WidgetRules.Instance.InsufficientMoneyTextColor;
            }
            else
            {
                iconLbl.TextRenderer.Color = WidgetRules.Instance.Label.TextRenderer.Color;
                // Outside a flash, a negative quantity still uses the insufficient-money colour.
                quantityLbl.TextRenderer.Color = quantity >= 0 ? WidgetRules.Instance.Label.TextRenderer.Color
                    : WidgetRules.Instance.InsufficientMoneyTextColor;
            }
        }

        /// <summary>
        /// Starting at int.MinValue and a null CapacityLimited makes the first comparisons in
        /// UpdateResource differ, so the labels get their texts.
        /// </summary>
        private class CachedValues
        {
            public ID<ResourceRules> ResourceType;
            public int Quantity = int.MinValue;
            public int Capacity = int.MinValue;
            public bool? CapacityLimited;
            public int Delta = int.MinValue;
        }

        /// <summary>
        /// Override values are used as they are; otherwise totals come from every selected
        /// commandable ship, and capacityLimited becomes true if any ship reports a limit. Extra
        /// costs are subtracted in both cases. For example, ships expecting +5 and -2 with an extra
        /// cost of 4 give an anticipated change of -1.
        /// </summary>
        private void GetResourceCounts(ID<ResourceRules> resourceType, out int quantity, out int capacity, out bool capacityLimited, out int anticipated)
        {
            if (_resourcesToShow.TryGetValue(resourceType, out var overrideValues) && overrideValues.HasValue)
            {
                (quantity, capacity, capacityLimited, anticipated) = overrideValues.Value;
            }
            else
            {
                quantity = 0;
                capacity = 0;
                capacityLimited = false;
                anticipated = 0;
                foreach (var ship in Sim.PlayerInput.SelectedCommandableShips)
                {
                    quantity += ship.Resources.GetResourceTotal(resourceType, true, true, false, false, false);
                    capacity += ship.Resources.GetCapacityTotal(resourceType, true, true, true);
                    capacityLimited = capacityLimited || ship.Metadata.HasResourceLimit(resourceType);
                    anticipated += ship.Resources.GetResourceNetAnticipated(resourceType);
                }
            }
            // Remove additional costs from anticipated.
            anticipated -= _additionalAnticipatedCosts.Resources.GetCount(resourceType);
        }
    }
}
