/*
 * Defines the default game mode that the game root asks for setup steps and ship rules. It builds
 * a galaxy map with one hex cell and one node at the origin. It picks the node nearest the origin
 * as the start, and creates a simulation whose background comes from that node's cell style with a
 * random seed. The other virtual members are hooks and policies that derived modes can override:
 * ship significance, construction, culling, mouse-over text and allegiance after a ship is
 * reduced. Game must be assigned once before Sim or InitSimRootForNode is used, because both read
 * through it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Garvetix.Backgrounds;
using Garvetix.GalaxyMap;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Game
{
    /// <summary>
    /// Serialization is explicit. Derived modes are told apart by a field named Class, and this
    /// base class is registered under the name None.
    /// </summary>
    [ReflectiveSerializable(Explicit = true)]
    [SerialDerivedType(TypeName = "None")]
    [SerialBaseType(Explicit = true, TypeFieldName = "Class", ValueFieldName = "")]
    class GameModeManager : IDisposable, IGenericSerializable
    {
        private GameRoot p_game;
        public GameRoot Game
        {
            get { return p_game; }
            // Write-once: a null value throws, and any second assignment throws, even with the
            // same instance.
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                if (p_game != null) throw new InvalidOperationException("The GameRoot has already been set.");
                p_game = value;
            }
        }

        public SimRoot Sim
        {
            // Game returns the backing field directly, so reading this before Game is assigned
            // throws a NullReferenceException.
            get { return Game.Sim; }
        }

        public virtual bool AllowLastPartDeletion
        {
            get { return false; }
        }

        public virtual void Dispose()
        {
        }

        public virtual MapRoot InitGalaxyMap()
        {
            var map = new MapRoot();
            // The single cell sits at hex origin, uses the first cell style in the map rules and
            // gets a random 64-bit seed.
            map.HexGrid.AddCell(new MapHexCell(map, HHex.Zero, map.Rules.CellStyles[0].ID, (ulong)App.Rand.Int64()));
            map.Nodes.AddNode(new MapNode(map, Vector2D.Zero, null));
            return map;
        }

        public virtual MapNode GetInitMapNode(MapRoot map)
        {
            if (map == null) throw new ArgumentNullException("map");
            // With the map from InitGalaxyMap this returns its only node.
            return map.Nodes.GetNodeClosestTo(Vector2D.Zero);
        }

        public virtual SimRoot InitSimRootForNode(MapNode mapNode)
        {
            if (mapNode == null) throw new ArgumentNullException("mapNode");
            // Reads Game.Map, so Game must be set and its map assigned before this is called. The
            // node's cell style supplies the background ID, and the seed is random each call.
            var cellStyle = Game.Map.Rules.GetCellStyleByID(mapNode.Cell.StyleID);
            return new SimRoot(new BackgroundKey(cellStyle.SimBackgroundID, (ulong)App.Rand.Int64()));
        }

        public virtual void FinishInitNewGame()
        {
        }

        public virtual void OnGameStarting()
        {
        }

        public virtual void UpdateSim()
        {
        }

        public virtual bool IsShipSignificant(Ship ship)
        {
            // Both are needed: a ship with command parts but no crew, or crew but no command
            // parts, is not significant.
            return ship.Commands.HasCommandParts && ship.Crew.Count > 0;
        }

        public virtual bool IsConstructionLegalFor(Ship ship)
        {
            return true;
        }

        public virtual bool AllowCullShip(Ship ship)
        {
            return true;
        }

        public virtual string GetShipMouseOverText(Ship ship, bool isForIndicator)
        {
            // There are three colour branches: green for ships the local player can select, red
            // for enemies and white for the rest. The indicator form is just the bold name, while
            // the full form adds an s20 tag.
            if (ship.IsSelectableByLocalPlayer)
            {
                if (isForIndicator)
                {
                    return string.Format(
                        "<b><green>{0}</green></b>",
                        StringTools.EscapeForXml(ship.Metadata.ShipName));
                }
                else
                {
                    // The concatenation with sb in the return converts the builder to a string
                    // before the using block gives the pooled builder back.
                    using (var tempSb = TempStringBuilder.Alloc())
                    {
                        var sb = (StringBuilder)tempSb;
                        // Checks control groups 0 to 9. For each group the ship is in, it shows
                        // the primary binding, or the secondary when there is no primary. Groups
                        // with neither binding add nothing.
                        for (int i = 0; i < 10; i++)
                        {
                            if (ship.Metadata.ControlGroups.Contains(i))
                            {
                                var customInput =
                                    Inputs.ControlGroups.SelectShipGroup[i].Primary ??
                                    Inputs.ControlGroups.SelectShipGroup[i].Secondary;

                                if (customInput != null)
                                {
                                    // The first binding starts a new line and later ones are
                                    // joined with commas. For example, groups bound to K1 and K3
                                    // append "\nK1, K3".
                                    if (sb.Length == 0)
                                    {
                                        sb.Append(string.Format("\n{0}", customInput));
                                    }
                                    else
                                    {
                                        sb.Append(string.Format(", {0}", customInput));
                                    }
                                }
                            }
                        }

                        return
                            string.Format(
                                "<b><s20><green>{0}</green></s20></b>",
                                StringTools.EscapeForXml(ship.Metadata.ShipName)) + sb;
                    }
                }
            }
            else if (ship.IsEnemiesWithLocalPlayer)
            {
                if (isForIndicator)
                {
                    return string.Format(
                        "<b><red>{0}</red></b>",
                        StringTools.EscapeForXml(ship.Metadata.ShipName));
                }
                else
                {
                    return string.Format(
                        "<b><s20><red>{0}</red></s20></b>",
                        StringTools.EscapeForXml(ship.Metadata.ShipName));
                }
            }
            else
            {
                if (isForIndicator)
                {
                    return string.Format(
                        "<b><white>{0}</white></b>",
                        StringTools.EscapeForXml(ship.Metadata.ShipName));
                }
                else
                {
                    return string.Format(
                        "<b><s20><white>{0}</white></s20></b>",
                        StringTools.EscapeForXml(ship.Metadata.ShipName));
                }
            }
        }

        public virtual void OnShipReduced(Ship ship)
        {
            // Overwrites the ship's player index with whatever the allegiance rule below returns.
            ship.Metadata.PlayerIndex = GetAllegianceForReducedShip(ship);
        }

        public virtual int GetAllegianceForReducedShip(Ship ship)
        {
            // Significant ships keep their index. A ship the local player can select gets -3 only
            // when it has no crew. Any other ship gets -3 when it has no crew, or when it can't
            // execute commands and has no weapons.
            if (ship.IsSignificant)
            {
                return ship.Metadata.PlayerIndex;
            }
            if (ship.IsSelectableByLocalPlayer)
            {
                if (ship.Crew.Count == 0)
                {
                    return -3;
                }
                return ship.Metadata.PlayerIndex;
            }
            if (ship.Crew.Count == 0 || (!ship.Commands.CanExecuteCommands && ship.Weapons.Count == 0))
            {
                return -3;
            }
            return ship.Metadata.PlayerIndex;
        }

        public virtual void AddMetricsProperties(Dictionary<string, object> properties)
        {
            // Reads the attribute from the runtime type, so a derived mode reports its own
            // registered name rather than None.
            properties["mode"] = ((SerialDerivedTypeAttribute)Attribute.GetCustomAttribute(GetType(), typeof(SerialDerivedTypeAttribute))).TypeName;
        }

        void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker)
        {
            // The progress tracker is ignored. The call goes to the protected virtual overload so
            // derived modes can extend what is written.
            WriteTo(writer);
        }
        protected virtual void WriteTo(GenericSerialWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");

            // Writes the members marked for reflective serialization on this instance.
            writer.ReflectiveWrite(this);
        }
    }
}
