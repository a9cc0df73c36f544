/*
 * A serialized input that spawns a new ship from ship rules for a player index at a location, with
 * optional starting roles and an optional paint scheme. Execute checks that the sender may act for
 * that index and that the game mode allows a new ship there. It then builds and configures the
 * ship, adds it to the sim and records it as the sender's cull lock. On the sending peer it also
 * sets the local cull lock, selects the ship and opens the build toolbox.
 */
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Garvetix.Ships.Roles;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "NewShip")]
    class MPNewShipInput : MPInput
    {
        [Serialize]
        public ID<ShipRules> RulesID { get; private set; }
        [Serialize]
        public string ShipName { get; private set; }
        [Serialize]
        public int PlayerIndex { get; private set; }
        [Serialize]
        public Vector2 Location { get; private set; }
        [Serialize(OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer =  typeof(NullableSerializer))]
        public PaintScheme? InitialPaintScheme { get; private set; }
        /// <summary>
        /// Get-only and created empty, so it is never null; the constructor appends any roles it is
        /// given.
        /// </summary>
        [Serialize(ReadContentOnly = true)]
        public List<Role> InitialRoles { get; } = new List<Role>();

        private MPNewShipInput() { }

        public MPNewShipInput(ID<ShipRules> rulesID, string shipName, int playerIndex, Vector2 location, IEnumerable<Role> initialRoles, PaintScheme? initPaintScheme)
        {
            this.RulesID = rulesID;
            this.ShipName = shipName;
            this.PlayerIndex = playerIndex;
            this.Location = location;
            InitialPaintScheme = initPaintScheme;
            // A null role list leaves InitialRoles empty, and Execute then keeps the roles the new
            // ship starts with.
            if (initialRoles != null)
            {
                this.InitialRoles.AddRange(initialRoles);
            }
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // A player may only spawn a ship for their own index (index -1, all players, for any).
            // Otherwise the command is ignored on every peer.
            if (PlayerIndex != playerIndex && playerIndex != -1)
            {
                return; // ignore
            }
            // The mode decides using the sender's index and the requested location.
            if (!game.Sim.Mode.AllowStartNewShip(playerIndex, Location, out string reason))
            {
                return; // ignore
            }
            ShipRules rules = GameApp.Rules.GetShipRules(this.RulesID);
            Ship ship = new Ship(rules, ShipName, PlayerIndex);
            ship.Location = Location;
            if (InitialRoles.Count > 0)
            {
                // Roles that are given replace the ship's existing roles entirely.
                ship.Roles.ClearRoles();
                foreach (var role in InitialRoles)
                {
                    // Each clone gets int.MinValue plus the current role count: the first gets
                    // -2147483648, the second -2147483647, and so on.
                    ship.Roles.AddRole(role.Clone(int.MinValue + ship.Roles.Count));
                }
            }
            if (InitialPaintScheme != null)
            {
                ship.Metadata.SetPaintScheme(InitialPaintScheme.Value, true, true, true);
            }
            game.Sim.Ships.Add(ship);
            // Keyed by the sender's MessengerID and set on every peer, so all peers agree on each
            // player's cull lock.
            game.Sim.Mode.CullLocks[playerID] = ship;
            // Only the peer whose player sent the command changes its own view and GUI.
            if (playerID == game.NetManager.LocalPlayerID)
            {
                game.Mode.LocalCullLock = ship;
                OpenBuildToolbox(game, ship);
            }
        }

        /// <summary>
        /// async void, so the caller does not wait; the ship is selected and the toolbox opened
        /// only once the task from UntilInput completes.
        /// </summary>
        static async void OpenBuildToolbox(GameRoot game, Ship ship)
        {
            await game.UntilInput();
            game.Sim.PlayerInput.SelectSingleShip(ship);
            game.Gui.ShipGui.BuildToolbox.SelfActive = true;
        }
    }
}
