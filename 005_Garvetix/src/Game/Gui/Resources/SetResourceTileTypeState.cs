/*
 * Sets or clears the preferred resource type of flex resource tiles on the single selected ship.
 * Input picks the active type, shows a matching cursor and, when the tool is used, gathers target
 * tiles through GetActionableFlexTiles. That method expands the clicked tile to its whole grid or
 * to same-type tiles and adds mirrored tiles. Changes are batched in a pooled ResourcesUpdateInfo,
 * which is recorded in the ship's history, sent as multiplayer input and marks the ship unsaved,
 * but only when some tile actually changed.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Resources;
using Halfling;
using Halfling.Pooling;

namespace Garvetix.Game.Gui.Resources
{
    internal class SetResourceTileTypeState : BaseResourcesState
    {
        /// <summary>
        /// A null value makes the tool clear tiles rather than set them, just as clear mode does.
        /// </summary>
        public ID<ResourceRules>? ResourceType { get; }

        public SetResourceTileTypeState(GameRoot game, ID<ResourceRules>? resourceType) : base(game)
        {
            ResourceType = resourceType;
        }

        public override void Input()
        {
            // Returns before the cursor or any tile is touched while the pointer is over either
            // toggle button.
            if (ConsumptionToggleButton.IsMouseOverAny || SupplyToggleButton.IsMouseOverAny)
                return;

            var playerInput = Sim.PlayerInput;
            var ship = playerInput.GetSingleSelectedShip(true);
            if (ship is null)
                return;

            var activeResourceType = GetActiveResourceType();
            Game.Cursor = activeResourceType.HasValue
                              ? Rules.SetResourceTypeCursor
                              : Rules.ClearResourceTypeCursor;

            if (Inputs.Game.UseTool)
            {
                // Both pooled objects are disposed when this block ends.
                using var updateInfo = ResourcesUpdateInfo.Alloc(ship);
                using var tiles = TempList<FlexResourceGrid.ResourceTile>.Alloc();
                GetActionableFlexTiles(tiles, ship, null);

                foreach (var tile in tiles)
                {
                    // Tiles that already show the active type are skipped, so repeating a click
                    // leaves HasModifications false and nothing is recorded, sent or played.
                    if (activeResourceType != tile.PreferredResourceType.Displayed)
                        updateInfo.SetTileType(tile, activeResourceType);
                }

                if (updateInfo.HasModifications)
                {
                    ship.ResourcesHistory.RegisterUpdate(updateInfo);
                    Game.NetManager.EnqueueInput(new MPUpdateResourcesInput(updateInfo));
                    ship.Metadata.HasUnsavedChanges = true;
                    App.Audio.Play(activeResourceType.HasValue ? Rules.SetResourceTypeSound : Rules.ClearResourceTypeSound,
                                   AudioGroups.Interface);
                }
            }
        }

        private void GetActionableFlexTiles(List<FlexResourceGrid.ResourceTile> tiles, Ship ship, Predicate<FlexResourceGrid.ResourceTile> condition = null)
        {
            void _AddTile(FlexResourceGrid.ResourceTile t)
            {
                // A null condition admits every tile.
                if (condition?.Invoke(t) == false)
                    return;

                // The Contains checks stop a tile reached both directly and as another tile's
                // mirror from being listed twice.
                if (!tiles.Contains(t))
                    tiles.Add(t);

                foreach (var (mirroredTile, mirrorAxis) in GetMirroredTiles(ship, t, flex: true))
                {
                    if (!tiles.Contains(mirroredTile) && (condition is null || condition(mirroredTile)))
                        tiles.Add(mirroredTile);
                }
            }

            // Flex tiles are found whether or not their grid is online, so their preferred type can
            // still be set.
            var tile = GetTileUnderCursor<FlexResourceGrid.ResourceTile>(ship, flex: true);
            if (tile is null)
                return;

            // Set-all takes every tile of the clicked tile's grid; set-all-same takes only those
            // whose displayed type equals the clicked tile's.
            if (Inputs.Resources.SetAllToolMode)
            {
                foreach (var t in tile.Grid)
                    _AddTile(t);
            }
            else if (Inputs.Resources.SetAllSameToolMode)
            {
                foreach (var t in tile.Grid)
                {
                    if (t.PreferredResourceType.Displayed == tile.PreferredResourceType.Displayed)
                        _AddTile(t);
                }
            }
            else
            {
                _AddTile(tile);
            }
        }

        private ID<ResourceRules>? GetActiveResourceType()
        {
            // Clear mode overrides ResourceType, returning null even when a type was given.
            if (Inputs.Resources.ClearToolMode)
                return null;

            return ResourceType;
        }
    }
}
