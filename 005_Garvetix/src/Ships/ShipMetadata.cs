/*
 * Holds a ship's settings that are not parts: name, author, owner, paint, control groups, links
 * between parts, resource limits, weapon targets, and mirror and centreline choices. It moves them
 * to and from save data. The [Serialize] properties go through the reader's and writer's
 * reflection pass, while ReadFrom and WriteTo handle the part-keyed collections by hand. On load
 * they map saved part IDs through the ship's rules; on save they leave out entries whose parts are
 * gone. A part counts as present when Ship.Parts, Ship.BlueprintParts or Ship.DestroyedParts has
 * an exact Normal part for it, and CullPartMetadata applies that same test in place.
 * CopyPartMetadataFrom and CopyAestheticsFrom merge another ship's settings into this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships.Blueprints;
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Gui;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Game;
using Garvetix.Ships.Paint;
using Garvetix.Game.Multiplayer;
using Halfling.Graphics;
using Halfling.Geometry;
using Garvetix.Gui;
using Halfling.Threading;
using Halfling.Audio;
using Halfling.Input;
using Halfling.Collections;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Resources;
using Halfling.Events;

namespace Garvetix.Ships
{
    /// <summary>
    /// Ship, Sim and Game used below are not declared in this class and come through the
    /// PermanentShipComponent base, which the constructor hands the owning ship.
    /// </summary>
    class ShipMetadata : PermanentShipComponent
    {
        /// <summary>
        /// The constructor writes this field directly, so the first name skips both the validity
        /// check and the Ship.Name update done by the setter.
        /// </summary>
        string p_shipName;

        [Serialize]
        public string ShipName
        {
            get { return p_shipName; }
            // Validation runs before anything changes, so an invalid name leaves the old one in
            // place; a null name throws ArgumentNullException from IsValidShipName.
            set
            {
                // We need to check this because ShipName is used as the save file name, so things like .. and / could cause the file to not be
                //  saved/loaded correctly.
                if (!IsValidShipName(value))
                    throw new InvalidOperationException("Ship name '" + value + "' is not a valid ship name.");
                // Assigning the current name again does nothing, so Ship.Name is rewritten only on
                // a real change.
                if (value != p_shipName)
                {
                    p_shipName = value;
                    // Example: naming the ship Scout makes Ship.Name read "Ship: Scout".
                    Ship.Name = "Ship: " + value;
                }
            }
        }

        /// <summary>
        /// Escaped on every read, so it always follows the current ShipName.
        /// </summary>
        public string XmlSafeShipName { get { return StringTools.EscapeForXml(ShipName); } }

        /// <summary>
        /// Returns exactly what XmlSafeShipName returns.
        /// </summary>
        public string XmlShipName => XmlSafeShipName;

        /// <summary>
        /// The ship's name as plain text (no markup); setting it renames the ship.
        /// </summary>
        public string PlainShipName { get => ShipName; set => ShipName = value; }

        /// <summary>
        /// New ships start with Settings.DefaultAuthorName as their author.
        /// </summary>
        string p_author = Settings.DefaultAuthorName;

        [Serialize(Optional = true)]
        public string Author
        {
            get { return p_author; }
            // Null is refused with ArgumentNullException; an empty string is accepted.
            set { p_author = value ?? throw new ArgumentNullException("value"); }
        }

        string p_description = "";

        [Serialize(Optional = true)]
        public string Description
        {
            get { return p_description; }
            // Keeps at most the first 1000 characters: a 1500-character text is cut to its first
            // 1000, while a 20-character one is kept whole.
            set { p_description = value.Substring(0, Mathx.Min(1000, value.Length)); }
        }

        /// <summary>
        /// Starts at 0, which decides what the constructor's PlayerIndex assignment does.
        /// </summary>
        int p_playerIndex;

        [Serialize(Optional = true)]
        public MPValue<ShipFlightDirection> FlightDirection { get; set; } = new MPValue<ShipFlightDirection>(ShipFlightDirection.Up);
        
        [Serialize]
        public int PlayerIndex
        {
            get { return p_playerIndex; }
            set
            {
                // Only a real change does any work, so assigning the same index again raises no
                // event and invalidates nothing.
                if (p_playerIndex != value)
                {
                    // The old value is kept so that listeners receive both the old and the new
                    // index.
                    int oldIndex = p_playerIndex;
                    p_playerIndex = value;
                    // Runs after the new index is stored and before the event is raised; when Sim
                    // is null, only the event fires.
                    Sim?.Ships.InvalidateTeamSightCircles(Ship.Metadata.Team);
                    PlayerIndexChanged?.Invoke(this, new ValueChangedEventArgs<int>(oldIndex, value));
                }
            }
        }

        /// <summary>
        /// Raised when the ship changes hands (allegiance), with the old and new player index.
        /// </summary>
        public event EventHandler<ValueChangedEventArgs<int>> PlayerIndexChanged;

        /// <summary>
        /// The player the ship belonged to before a mode handed it to another (career mode gives it
        /// back to a returning human player); null when it never changed hands that way.
        /// </summary>
        [Serialize(Optional = true)]
        public int? OriginalPlayerIndex { get; set; }

        // This is non-nullable (since it used to be) to maintain backwards compatibility in mods.
        public int Team => Game?.GetPlayerState(PlayerIndex).Team ?? PlayerIndex;

        #region Paint

        /// <summary>
        /// The serialized paint colours come in through the reflection pass and are then clamped
        /// into the roof rules' ranges at the end of ReadFrom.
        /// </summary>
        [Serialize(Optional = true)]
        public Color RoofBaseColor { get; set; }

        /// <summary>
        /// Not written by reflection. ReadFrom and WriteTo store it by its file name without
        /// extension, and on load it is looked up again through the roof rules.
        /// </summary>
        public Texture RoofBaseTexture { get; set; }

        [Serialize(Optional = true)]
        public Color RoofDecalColor1 { get; set; }

        [Serialize(Optional = true)]
        public Color RoofDecalColor2 { get; set; }

        /// <summary>
        /// RoofDecalColor1 and RoofDecalColor2 by their decal layer.
        /// </summary>
        public RoofDecalColorsByLayer RoofDecalColors => new RoofDecalColorsByLayer(this);

        /// <summary>
        /// A class, so its indexer can be set through <see cref="RoofDecalColors"/>.
        /// </summary>
        public sealed class RoofDecalColorsByLayer
        {
            /// <summary>
            /// The wrapper holds no colours of its own and reads and writes this metadata's
            /// properties. Every wrapper made by RoofDecalColors therefore sees the same values.
            /// </summary>
            readonly ShipMetadata _metadata;

            public RoofDecalColorsByLayer(ShipMetadata metadata) => _metadata = metadata;

            public Color this[DecalLayer layer]
            {
                // Only Decals1 and Decals2 are mapped; any other layer throws
                // ArgumentOutOfRangeException, both when getting and when setting.
                get => layer switch
                {
                    DecalLayer.Decals1 => _metadata.RoofDecalColor1,
                    DecalLayer.Decals2 => _metadata.RoofDecalColor2,
                    _ => throw new ArgumentOutOfRangeException(nameof(layer)),
                };
                set
                {
                    switch (layer)
                    {
                        case DecalLayer.Decals1: _metadata.RoofDecalColor1 = value; break;
                        case DecalLayer.Decals2: _metadata.RoofDecalColor2 = value; break;
                        default: throw new ArgumentOutOfRangeException(nameof(layer));
                    }
                }
            }
        }

        #endregion

        #region Control groups

        /// <summary>
        /// ControlGroups and the part-keyed collections that follow are get-only and carry no
        /// [Serialize]. ReadFrom adds loaded entries into them, and WriteTo writes them under their
        /// own names.
        /// </summary>
        public HashSet<int> ControlGroups { get; } = new HashSet<int>();

        /// <summary>
        /// Maps a control group number to the parts in it; one part may sit in several groups.
        /// </summary>
        public Dictionary<int, HashSet<PartSaveData>> PartControlGroups { get; } = new Dictionary<int, HashSet<PartSaveData>>();

        /// <summary>
        /// Keyed by part and GUI rule together, so one part can hold a separate toggle state for
        /// each of its toggle rules.
        /// </summary>
        public Dictionary<(PartSaveData partSaveData, ID<PartToggleGuiRules> guiRules), int> PartUIToggleStates { get; } =
            new Dictionary<(PartSaveData partSaveData, ID<PartToggleGuiRules> guiRules), int>();

        public Dictionary<(PartSaveData partSaveData, ID<PartColorGuiRules> guiRules), Color> PartUIColorValues { get; } =
            new Dictionary<(PartSaveData partSaveData, ID<PartColorGuiRules> guiRules), Color>();

        /// <summary>
        /// Maps a part to a role ID. Entries whose role Ship.Roles cannot find are dropped on load,
        /// on save and on cull.
        /// </summary>
        public Dictionary<PartSaveData, int> CrewSourceRoles { get; } = new Dictionary<PartSaveData, int>();

        /// <summary>
        /// The control groups each player has put the ship in; each player keeps their own.
        /// </summary>
        public Dictionary<MetadataPlayerKey, HashSet<int>> ControlGroupsByPlayer { get; } = new Dictionary<MetadataPlayerKey, HashSet<int>>();

        /// <summary>
        /// Puts the ship in control group <paramref name="group"/> of each of
        /// <paramref name="players"/> who may command it. A single-player game has no player list
        /// (null), and nothing is done.
        /// </summary>
        public void AddControlGroupForCommandablePlayers(int group, IEnumerable<MPPlayerInit>? players, Garvetix.Modes.GameModeManager mode)
        {
            // The player list is checked before the mode, so with no player list a null mode is
            // not reported.
            if (players == null) return;
            if (mode == null) throw new ArgumentNullException(nameof(mode));
            foreach (MPPlayerInit player in players)
            {
                // Players are matched by the key the mode gives for their ID, so two IDs that give
                // the same key share one set.
                MetadataPlayerKey key = mode.GetMetadataPlayerKey(player.PlayerID);
                // A player who may not command the ship gets no entry at all, not even an empty
                // set.
                if (!Ship.Commands.IsCommandableBy(key.Index))
                    continue;
                // The set is created on first use; adding a group that is already there leaves a
                // single copy, since HashSet ignores duplicates.
                if (!ControlGroupsByPlayer.TryGetValue(key, out HashSet<int> groups))
                    ControlGroupsByPlayer.Add(key, groups = new HashSet<int>());
                groups.Add(group);
            }
        }

        #endregion

        #region Auto-attach

        /// <summary>
        /// These map a source part to its target parts. In saves, ReadFrom and WriteTo carry them
        /// as a dictionary of lists and rebuild them one pair at a time.
        /// </summary>
        public ReversibleMultiDictionary<PartSaveData, PartSaveData> CrewSourceTargets { get; } = new ReversibleMultiDictionary<PartSaveData, PartSaveData>();

        public ReversibleMultiDictionary<PartSaveData, PartSaveData> AmmoSupplierTargets { get; } = new ReversibleMultiDictionary<PartSaveData, PartSaveData>();

        #endregion

        #region Resources

        /// <summary>
        /// The supplier links between parts: each supplying part to the parts it supplies.
        /// </summary>
        public ReversibleMultiDictionary<PartSaveData, PartSaveData> ResourceSupplierTargets { get; } = new ReversibleMultiDictionary<PartSaveData, PartSaveData>();

        /// <summary>
        /// Whether each storage component supplies its resources.
        /// </summary>
        public Dictionary<(PartSaveData partSaveData, ID<PartComponentRules> component), bool> ResourceSupplyToggles { get; } =
            new Dictionary<(PartSaveData partSaveData, ID<PartComponentRules> component), bool>();

        /// <summary>
        /// Whether each consumer component takes resources.
        /// </summary>
        public Dictionary<(PartSaveData partSaveData, ID<PartComponentRules> component), bool> ResourceConsumptionToggles { get; } =
            new Dictionary<(PartSaveData partSaveData, ID<PartComponentRules> component), bool>();

        /// <summary>
        /// The resource types the crew must not collect; null when none is banned.
        /// </summary>
        [Serialize(Optional = true)]
        public HashSet<ID<ResourceRules>> BannedResourceTypes { get; set; }

        /// <summary>
        /// The most of each resource type the ship keeps, as shown and as agreed.
        /// </summary>
        readonly Dictionary<ID<ResourceRules>, MPValue<int>> _resourceLimits = new Dictionary<ID<ResourceRules>, MPValue<int>>();

        /// <summary>
        /// A null BannedResourceTypes means nothing is banned, so this returns false.
        /// </summary>
        public bool IsResourceTypeBanned(ID<ResourceRules> resourceType) => BannedResourceTypes?.Contains(resourceType) == true;

        /// <summary>
        /// The resource types the crew collects by itself when salvaging: all but the banned ones
        /// (a salvage order collects only the types in its set).
        /// </summary>
        public HashSet<ID<ResourceRules>> GetAutoCollectResourceTypes()
        {
            // A new set is built on every call, so changing it does not change
            // BannedResourceTypes.
            var types = new HashSet<ID<ResourceRules>>();
            // Walks every resource type in the game rules; with BannedResourceTypes null, every
            // type is returned.
            foreach (ResourceRules rules in GameApp.Rules.Resources)
            {
                if (!IsResourceTypeBanned(rules.ID))
                    types.Add(rules.ID);
            }
            return types;
        }

        /// <summary>
        /// The limit of <paramref name="resourceType"/>; int.MaxValue when it has none.
        /// </summary>
        public int GetResourceLimit(ID<ResourceRules> resourceType, MPValueType valueType = MPValueType.Confirmed) =>
            _resourceLimits.TryGetValue(resourceType, out MPValue<int> limit) ? limit.GetValue(valueType) : int.MaxValue;

        /// <summary>
        /// An explicit limit of int.MaxValue cannot be told apart from no limit. SetResourceLimit
        /// relies on this when it removes such entries.
        /// </summary>
        public bool HasResourceLimit(ID<ResourceRules> resourceType, MPValueType valueType = MPValueType.Confirmed) =>
            GetResourceLimit(resourceType, valueType) != int.MaxValue;

        /// <summary>
        /// Sets the limit of <paramref name="resourceType"/> (int.MaxValue clears it): only the shown
        /// value until the input is <paramref name="confirmed"/>, both once it is.
        /// </summary>
        public void SetResourceLimit(ID<ResourceRules> resourceType, int limit, bool confirmed)
        {
            // When the type has no entry, TryGetValue leaves value at its default; the next line
            // replaces it with a fresh MPValue built from int.MaxValue.
            _resourceLimits.TryGetValue(resourceType, out MPValue<int> value);
            if (!_resourceLimits.ContainsKey(resourceType))
                value = new MPValue<int>(int.MaxValue);
            // The shown value always follows the input; Confirmed changes only when the input is
            // confirmed.
            value.Displayed = limit;
            if (confirmed)
                value.Confirmed = limit;
            // Example: an unconfirmed 50 stores Displayed 50. A confirmed 50 then sets both values
            // to 50. A confirmed int.MaxValue sets both to int.MaxValue, so the entry is removed
            // and GetResourceLimit answers int.MaxValue through its missing-key path.
            if (value.Displayed == int.MaxValue && value.Confirmed == int.MaxValue)
                _resourceLimits.Remove(resourceType);
            else
                _resourceLimits[resourceType] = value;
        }

        #endregion

        #region Weapon targeting
        
        /// <summary>
        /// The key pairs a weapon part with one of its component rules, so each weapon component
        /// may aim at its own part of the ship.
        /// </summary>
        public ReversibleDictionary<(PartSaveData weapon, ID<PartComponentRules> component), PartSaveData> WeaponSelfTargets { get; } = new ReversibleDictionary<(PartSaveData weapon, ID<PartComponentRules> component), PartSaveData>();

        /// <summary>
        /// Targets a position relative to the ship rather than a part, so saving and culling check
        /// only the weapon.
        /// </summary>
        public Dictionary<(PartSaveData weapon, ID<PartComponentRules> component), Vector2> WeaponShipRelativeTargets { get; } = new Dictionary<(PartSaveData weapon, ID<PartComponentRules> component), Vector2>();

        /// <summary>
        /// Entries with a null binding are still entries, and they are saved and loaded with their
        /// null value.
        /// </summary>
        public Dictionary<(PartSaveData weapon, ID<PartComponentRules> component), int?> WeaponDirectControlBindings { get; } = new Dictionary<(PartSaveData weapon, ID<PartComponentRules> component), int?>();

        #endregion
        
        /// <summary>
        /// CopyPartMetadataFrom reads the Confirmed values of DefaultAttackRadius and
        /// DefaultAttackRotation from the other ship directly, so a ship passed to it needs both
        /// set.
        /// </summary>
        [Serialize(Optional = true)]
        public MPValue<float?> DefaultAttackRadius { get; set; }

        [Serialize(Optional = true)]
        public MPValue<Direction?> DefaultAttackRotation { get; set; }
        
        [Serialize(Optional = true)]
        public MPValue<Direction?> DefaultAttackFollowAngle { get; set; }

        /// <summary>
        /// Whether the ship's crew helps build other ships.
        /// </summary>
        [Serialize(Optional = true)]
        public MPValue<bool> HelpsWithConstruction { get; set; }

        /// <summary>
        /// Building and painting keep separate mirror flags and axes; both axes default to
        /// Vertical.
        /// </summary>
        [Serialize(Optional = true)]
        public bool BuildMirrorEnabled { get; set; }

        [Serialize(Optional = true)]
        public MirrorAxis BuildMirrorAxis { get; set; } = MirrorAxis.Vertical;

        [Serialize(Optional = true)]
        public bool PaintMirrorEnabled { get; set; }

        [Serialize(Optional = true)]
        public MirrorAxis PaintMirrorAxis { get; set; } = MirrorAxis.Vertical;

        /// <summary>
        /// The diagonal centrelines, as the range of X + Y (NE-SW) or X - Y (NW-SE) they span.
        /// </summary>
        [Serialize(Optional = true)]
        public Range<int>? BuildCenterlineNESW { get; set; }

        /// <summary>
        /// Null means no centreline was chosen. The matching Get method then derives one from the
        /// parts' bounds.
        /// </summary>
        [Serialize(Optional = true)]
        public Range<int>? BuildCenterlineNWSE { get; set; }

        [Serialize(Optional = true)]
        public Range<int>? PaintCenterlineNESW { get; set; }

        [Serialize(Optional = true)]
        public Range<int>? PaintCenterlineNWSE { get; set; }

        /// <summary>
        /// Straight centrelines are ranges of one coordinate. When one is null, GetBuildCenterlineX
        /// and its siblings fall back to bounds.
        /// </summary>
        [Serialize(Optional = true)]
        public Range<int>? BuildCenterlineX { get; set; }

        [Serialize(Optional = true)]
        public Range<int>? BuildCenterlineY { get; set; }

        [Serialize(Optional = true)]
        public Range<int>? PaintCenterlineX { get; set; }

        [Serialize(Optional = true)]
        public Range<int>? PaintCenterlineY { get; set; }

        /// <summary>
        /// Defaults to 3 for a new ship; CopyPartMetadataFrom carries it over from the other ship.
        /// </summary>
        [Serialize(Optional = true)]
        public int FormationOrder { get; set; } = 3;

        /// <summary>
        /// Not serialized, and nothing in this class sets it.
        /// </summary>
        public bool HasUnsavedChanges { get; set; }


        public ShipMetadata(Ship ship, string shipName, int playerIndex) : base(ship)
        {
            if (shipName == null)
                throw new ArgumentNullException(nameof(shipName));

            // Written to the field rather than the property, so the name is neither validated nor
            // copied into Ship.Name here.
            p_shipName = shipName;
            // Goes through the setter. Because the field starts at 0, a playerIndex of 0 does
            // nothing. Any other index invalidates team sight circles when Sim is available and
            // raises PlayerIndexChanged, which has no subscribers yet.
            this.PlayerIndex = playerIndex;

            // Paint starts from the roof rules' defaults; a later ReadFrom may replace these
            // values.
            RoofBaseColor = ship.Rules.Roofs.DefaultBaseColor;
            // With no default texture named, RoofBaseTexture stays null, which GetPaintScheme and
            // WriteTo turn into an empty file name.
            if (ship.Rules.Roofs.DefaultRoofTexture != null)
            {
                RoofBaseTexture = ship.Rules.Roofs.RoofTextures[ship.Rules.Roofs.DefaultRoofTexture];
            }
            RoofDecalColor1 = ship.Rules.Roofs.DefaultDecals1Color;
            RoofDecalColor2 = ship.Rules.Roofs.DefaultDecals2Color;
        }


        public void ReadFrom(GenericSerialReader reader)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));

            // Assumes that ShipName and PlayerIndex are already set because otherwise they might be overwritten by the data inside
            //  the reader.  The ship reader ignores these properties since it expects another ship loader to handle setting them.
            reader.ReflectiveRead(this);

            // Read after the reflection pass, because the texture is stored by name and resolved
            // through the roof rules rather than through reflection.
            RoofBaseTexture = Ship.Rules.Roofs.ReadRoofTexture(reader, nameof(RoofBaseTexture));

            // These can all be optional and removed and the rest of the loading will work fine.
            
            List<int> controlGroups = reader.ReadOptionalFromPath<List<int>>(nameof(ControlGroups));
            // Group numbers are added to the existing set, so groups already present are kept and
            // repeats collapse into one.
            if (controlGroups != null)
            {
                foreach (var group in controlGroups)
                    ControlGroups.Add(group);
            }


            var partGroups = reader.ReadOptionalFromPath<Dictionary<int, HashSet<PartSaveData>>>(nameof(PartControlGroups));
            if (partGroups != null)
            {
                foreach (var (group, parts) in partGroups)
                {
                    foreach (PartSaveData part in parts)
                    {
                        PartSaveData copy = part;
                        // PartsByID can return rules whose ID differs from the saved one; in that
                        // case the saved ID is replaced with the rules' own ID.
                        if (Ship.Rules.PartsByID[copy.ID].ID != copy.ID)
                        {
                            copy.ID = Ship.Rules.PartsByID[copy.ID].ID;
                            // If the saved set already holds this part under the remapped ID, this
                            // entry is skipped so the one saved under the rules' ID wins. Example:
                            // saved parts with IDs A and B where PartsByID[A].ID is B; the A entry
                            // is dropped and B's is kept.
                            if (parts.Contains(copy))
                                continue;
                        }
                        // The group's set is created on first use and otherwise merged into the
                        // set already there.
                        if (!PartControlGroups.TryGetValue(group, out HashSet<PartSaveData> set))
                            PartControlGroups.Add(group, set = new HashSet<PartSaveData>());
                        set.Add(copy);
                    }
                }
            }


            // Read from the same literal path that WriteTo writes to.
            var partToggleStates = reader.ReadOptionalFromPath<Dictionary<(PartSaveData partSaveData, ID<PartToggleGuiRules> guiRules), int>>("PartUIToggleStates");
            if (partToggleStates != null)
            {
                foreach (var ((psd, guiID), value) in partToggleStates)
                {
                    PartSaveData copy = psd;
                    if (Ship.Rules.PartsByID[copy.ID].ID != copy.ID)
                    {
                        copy.ID = Ship.Rules.PartsByID[copy.ID].ID;
                        // Without this check, two saved keys mapping to one ID would reach
                        // Dictionary.Add, which throws on a repeated key.
                        if (partToggleStates.ContainsKey(new(copy, guiID)))
                            continue;
                    }
                    PartUIToggleStates.Add((copy, guiID), value);
                }
            }


            var crewSourceRoles = reader.ReadOptionalFromPath<Dictionary<PartSaveData, int>>("CrewSourceRoles");
            if (crewSourceRoles != null)
            {
                foreach (var (part, role) in crewSourceRoles)
                {
                    PartSaveData copy = part;
                    // An entry whose role ID is unknown to Ship.Roles is dropped before any ID
                    // remapping happens.
                    if (Ship.Roles.GetRoleByID(role) != null)
                    {
                        if (Ship.Rules.PartsByID[copy.ID].ID != copy.ID)
                        {
                            copy.ID = Ship.Rules.PartsByID[copy.ID].ID;
                            if (crewSourceRoles.ContainsKey(copy))
                                continue;
                        }
                        CrewSourceRoles.Add(copy, role);
                    }
                }
            }


            // Saved as a list of targets for each source; each target is loaded into the multi-map
            // as a separate pair.
            var crewSourceTargets = reader.ReadOptionalFromPath<Dictionary<PartSaveData, List<PartSaveData>>>("CrewSourceTargets");
            if (crewSourceTargets != null)
            {
                foreach (var (source, targets) in crewSourceTargets)
                {
                    PartSaveData sourceCopy = source;
                    if (Ship.Rules.PartsByID[sourceCopy.ID].ID != sourceCopy.ID)
                    {
                        sourceCopy.ID = Ship.Rules.PartsByID[sourceCopy.ID].ID;
                        // A source whose remapped ID is also saved as a key of its own is skipped
                        // together with all its targets. That key's own targets are added instead.
                        if (crewSourceTargets.ContainsKey(sourceCopy))
                            continue;
                    }
                    foreach (PartSaveData target in targets)
                    {
                        PartSaveData targetCopy = target;
                        if (Ship.Rules.PartsByID[targetCopy.ID].ID != targetCopy.ID)
                        {
                            targetCopy.ID = Ship.Rules.PartsByID[targetCopy.ID].ID;
                            // The same skip rule applies to each target within one source's list.
                            if (targets.Contains(targetCopy))
                                continue;
                        }
                        CrewSourceTargets.Add(sourceCopy, targetCopy);
                    }
                }
            }


            // Handled exactly like CrewSourceTargets: sources and targets are remapped, and
            // duplicates are skipped.
            var ammoSupplierTargets = reader.ReadOptionalFromPath<Dictionary<PartSaveData, List<PartSaveData>>>("AmmoSupplierTargets");
            if (ammoSupplierTargets != null)
            {
                foreach (var (source, targets) in ammoSupplierTargets)
                {
                    PartSaveData sourceCopy = source;
                    if (Ship.Rules.PartsByID[sourceCopy.ID].ID != sourceCopy.ID)
                    {
                        sourceCopy.ID = Ship.Rules.PartsByID[sourceCopy.ID].ID;
                        if (ammoSupplierTargets.ContainsKey(sourceCopy))
                            continue;
                    }
                    foreach (PartSaveData target in targets)
                     {
                        PartSaveData targetCopy = target;
                        if (Ship.Rules.PartsByID[targetCopy.ID].ID != targetCopy.ID)
                        {
                            targetCopy.ID = Ship.Rules.PartsByID[targetCopy.ID].ID;
                            if (targets.Contains(targetCopy))
                                continue;
                        }
                        AmmoSupplierTargets.Add(sourceCopy, targetCopy);
                    }
                }
            }


            var selfTargets = reader.ReadOptionalFromPath<ReversibleDictionary<(PartSaveData weapon, ID<PartComponentRules> component), PartSaveData>>("WeaponSelfTargets");
            if (selfTargets != null)
            {
                foreach (var ((weapon, component), target) in selfTargets)
                {
                    PartSaveData weaponCopy = weapon;
                    // Only the key gets the duplicate check. The target's ID is remapped below
                    // without one, since targets are values.
                    if (Ship.Rules.PartsByID[weaponCopy.ID].ID != weaponCopy.ID)
                    {
                        weaponCopy.ID = Ship.Rules.PartsByID[weaponCopy.ID].ID;
                        if (selfTargets.ContainsKey((weaponCopy, component)))
                            continue;
                    }
                    PartSaveData targetCopy = target;
                    targetCopy.ID = Ship.Rules.PartsByID[targetCopy.ID].ID;
                    WeaponSelfTargets.Add((weaponCopy, component), targetCopy);
                }
            }


            // The target here is a position, so only the weapon part's ID needs remapping.
            var relTargets = reader.ReadOptionalFromPath<Dictionary<(PartSaveData weapon, ID<PartComponentRules> component), Vector2>>("WeaponShipRelativeTargets");
            if (relTargets != null)
            {
                foreach (var ((weapon, component), target) in relTargets)
                {
                    PartSaveData weaponCopy = weapon;
                    if (Ship.Rules.PartsByID[weaponCopy.ID].ID != weaponCopy.ID)
                    {
                        weaponCopy.ID = Ship.Rules.PartsByID[weaponCopy.ID].ID;
                        if (relTargets.ContainsKey((weaponCopy, component)))
                            continue;
                    }
                    WeaponShipRelativeTargets.Add((weaponCopy, component), target);
                }
            }


            // Null bindings arrive as entries and are added with their null value.
            var bindings = reader.ReadOptionalFromPath<Dictionary<(PartSaveData weapon, ID<PartComponentRules> component), int?>>("WeaponDirectControlBindings");
            if (bindings != null)
            {
                foreach (var ((weapon, component), bind) in bindings)
                {
                    PartSaveData weaponCopy = weapon;
                    if (Ship.Rules.PartsByID[weaponCopy.ID].ID != weaponCopy.ID)
                    {
                        weaponCopy.ID = Ship.Rules.PartsByID[weaponCopy.ID].ID;
                        if (bindings.ContainsKey((weaponCopy, component)))
                            continue;
                    }
                    WeaponDirectControlBindings.Add((weaponCopy, component), bind);
                }
            }

            var roofRules = Ship.Rules.Roofs;
            // Loaded colours are clamped into the roof rules' ranges, so saved values outside them
            // come back inside. For the last argument, the decal layers pass the fixed range 1f
            // where the base colour uses BaseTextureARange.
            RoofBaseColor = Extensions.Clamp(RoofBaseColor, roofRules.BaseColorSRange, roofRules.BaseColorVRange, roofRules.BaseTextureARange);
            RoofDecalColor1 = Extensions.Clamp(RoofDecalColor1, roofRules.Decals1SRange, roofRules.Decals1VRange, (Range<float>)1f);
            RoofDecalColor2 = Extensions.Clamp(RoofDecalColor2, roofRules.Decals2SRange, roofRules.Decals2VRange, (Range<float>)1f);
        }


        public void WriteTo(GenericSerialWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));

            // Writes the [Serialize] properties. Everything after this is written by hand under
            // the paths ReadFrom reads.
            writer.ReflectiveWrite(this);

            // A missing texture is written as an empty name, which is what GetPaintScheme produces
            // too.
            string baseTextureFilename = RoofBaseTexture?.CreateParams.FilePath.FilenameWithoutExtension ?? "";
            writer.WriteToPath(nameof(RoofBaseTexture), baseTextureFilename);


            // Copied into a list to match the List<int> type that ReadFrom reads back.
            List<int> controlGroupsList = new List<int>(ControlGroups);
            writer.WriteToPath(nameof(ControlGroups), controlGroupsList);

            Dictionary<int, HashSet<PartSaveData>> partGroupsCopy = new();
            foreach ((int group, HashSet<PartSaveData> parts) in PartControlGroups)
            {
                foreach (PartSaveData part in parts)
                {
                    // A part is written when live, blueprint or destroyed parts hold an exact
                    // Normal part matching it; the same test recurs below and in CullPartMetadata.
                    // This builds filtered copies and leaves the live collections untouched.
                    if (Ship.Parts.GetExactPart(part, PartRectType.Normal) != null ||
                        Ship.BlueprintParts.GetExactPart(part, PartRectType.Normal) != null ||
                        Ship.DestroyedParts.GetExactPart(part, PartRectType.Normal) != null)
                    {
                        if (!partGroupsCopy.TryGetValue(group, out HashSet<PartSaveData> set))
                            partGroupsCopy.Add(group, set = new HashSet<PartSaveData>());
                        set.Add(part);
                    }
                }
            }
            writer.WriteToPath(nameof(PartControlGroups), partGroupsCopy);


            Dictionary<(PartSaveData partSaveData, ID<PartToggleGuiRules> guiRules), int> partToggleStatesCopy = new();
            foreach (var ((psd, guiRules), value) in PartUIToggleStates)
            {
                if (Ship.Parts.GetExactPart(psd, PartRectType.Normal) != null ||
                    Ship.BlueprintParts.GetExactPart(psd, PartRectType.Normal) != null ||
                    Ship.DestroyedParts.GetExactPart(psd, PartRectType.Normal) != null)
                {
                    partToggleStatesCopy.Add((psd, guiRules), value);
                }
            }
            writer.WriteToPath("PartUIToggleStates", partToggleStatesCopy);

            
            Dictionary<PartSaveData, int> crewSourceRolesCopy = new();
            foreach (var (part, role) in CrewSourceRoles)
            {
                // Besides the part test, the role must still exist, matching the check ReadFrom
                // makes.
                if (Ship.Roles.GetRoleByID(role) != null)
                {
                    if (Ship.Parts.GetExactPart(part, PartRectType.Normal) != null ||
                        Ship.BlueprintParts.GetExactPart(part, PartRectType.Normal) != null ||
                        Ship.DestroyedParts.GetExactPart(part, PartRectType.Normal) != null)
                    {
                        crewSourceRolesCopy.Add(part, role);
                    }
                }
            }
            writer.WriteToPath(nameof(CrewSourceRoles), crewSourceRolesCopy);


            Dictionary<PartSaveData, List<PartSaveData>> crewSourceTargetsCopy = new();
            // Walks the multi-map as source-target pairs and regroups them into lists per source;
            // a pair is written only when both ends pass the part test.
            foreach (var (source, target) in CrewSourceTargets)
            {
                if (Ship.Parts.GetExactPart(source, PartRectType.Normal) != null ||
                    Ship.BlueprintParts.GetExactPart(source, PartRectType.Normal) != null ||
                    Ship.DestroyedParts.GetExactPart(source, PartRectType.Normal) != null)
                {
                    if (Ship.Parts.GetExactPart(target, PartRectType.Normal) != null ||
                        Ship.BlueprintParts.GetExactPart(target, PartRectType.Normal) != null ||
                        Ship.DestroyedParts.GetExactPart(target, PartRectType.Normal) != null)
                    {
                        if (!crewSourceTargetsCopy.TryGetValue(source, out List<PartSaveData> hs))
                            crewSourceTargetsCopy.Add(source, hs = new List<PartSaveData>());
                        hs.Add(target);
                    }
                }
            }
            writer.WriteToPath(nameof(CrewSourceTargets), crewSourceTargetsCopy);


            Dictionary<PartSaveData, List<PartSaveData>> ammoSupplierTargetsCopy = new();
            foreach (var (source, target) in AmmoSupplierTargets)
            {
                if (Ship.Parts.GetExactPart(source, PartRectType.Normal) != null ||
                    Ship.BlueprintParts.GetExactPart(source, PartRectType.Normal) != null ||
                    Ship.DestroyedParts.GetExactPart(source, PartRectType.Normal) != null)
                {
                    if (Ship.Parts.GetExactPart(target, PartRectType.Normal) != null ||
                        Ship.BlueprintParts.GetExactPart(target, PartRectType.Normal) != null ||
                        Ship.DestroyedParts.GetExactPart(target, PartRectType.Normal) != null)
                    {
                        if (!ammoSupplierTargetsCopy.TryGetValue(source, out List<PartSaveData> hs))
                            ammoSupplierTargetsCopy.Add(source, hs = new List<PartSaveData>());
                        hs.Add(target);
                    }
                }
            }
            writer.WriteToPath(nameof(AmmoSupplierTargets), ammoSupplierTargetsCopy);


            // Built as a ReversibleDictionary so the saved shape matches the type ReadFrom
            // requests.
            ReversibleDictionary<(PartSaveData weapon, ID<PartComponentRules> component), PartSaveData> selfTargetsCopy = new();
            foreach (var ((weapon, component), target) in WeaponSelfTargets)
            {
                if (Ship.Parts.GetExactPart(weapon, PartRectType.Normal) != null ||
                    Ship.BlueprintParts.GetExactPart(weapon, PartRectType.Normal) != null ||
                    Ship.DestroyedParts.GetExactPart(weapon, PartRectType.Normal) != null)
                {
                    if (Ship.Parts.GetExactPart(target, PartRectType.Normal) != null ||
                        Ship.BlueprintParts.GetExactPart(target, PartRectType.Normal) != null ||
                        Ship.DestroyedParts.GetExactPart(target, PartRectType.Normal) != null)
                    {
                        selfTargetsCopy.Add((weapon, component), target);
                    }
                }
            }
            writer.WriteToPath(nameof(WeaponSelfTargets), selfTargetsCopy);


            Dictionary<(PartSaveData weapon, ID<PartComponentRules> component), Vector2> relTargetsCopy = new();
            // Only the weapon is tested, since the target is a position and not a part.
            foreach (var ((weapon, component), target) in WeaponShipRelativeTargets)
            {
                if (Ship.Parts.GetExactPart(weapon, PartRectType.Normal) != null ||
                    Ship.BlueprintParts.GetExactPart(weapon, PartRectType.Normal) != null ||
                    Ship.DestroyedParts.GetExactPart(weapon, PartRectType.Normal) != null)
                {
                    relTargetsCopy.Add((weapon, component), target);
                }
            }
            writer.WriteToPath(nameof(WeaponShipRelativeTargets), relTargetsCopy);


            Dictionary<(PartSaveData weapon, ID<PartComponentRules> component), int?> bindingsCopy = new();
            foreach (var ((weapon, component), bind) in WeaponDirectControlBindings)
            {
                if (Ship.Parts.GetExactPart(weapon, PartRectType.Normal) != null ||
                    Ship.BlueprintParts.GetExactPart(weapon, PartRectType.Normal) != null ||
                    Ship.DestroyedParts.GetExactPart(weapon, PartRectType.Normal) != null)
                {
                    bindingsCopy.Add((weapon, component), bind);
                }
            }
            writer.WriteToPath(nameof(WeaponDirectControlBindings), bindingsCopy);
        }

        /// <summary>
        /// Copies the roof texture, the colours and the straight paint centrelines; the diagonal
        /// centrelines and the mirror settings are left as they were.
        /// </summary>
        public void CopyAestheticsFrom(ShipMetadata other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other));

            RoofBaseTexture = other.RoofBaseTexture;
            RoofBaseColor = other.RoofBaseColor;
            RoofDecalColor1 = other.RoofDecalColor1;
            RoofDecalColor2 = other.RoofDecalColor2;
            PaintCenterlineX = other.PaintCenterlineX;
            PaintCenterlineY = other.PaintCenterlineY;
        }

        /// <summary>
        /// Merges into the existing collections rather than replacing them; control group sets are
        /// unioned group by group.
        /// </summary>
        public void CopyPartMetadataFrom(ShipMetadata other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other));

            // Only the straight build centrelines are carried over.
            BuildCenterlineX = other.BuildCenterlineX;
            BuildCenterlineY = other.BuildCenterlineY;

            foreach ((int group, HashSet<PartSaveData> parts) in other.PartControlGroups)
            {
                foreach (PartSaveData part in parts)
                {
                    HashSet<PartSaveData> hs;
                    if (!PartControlGroups.TryGetValue(group, out hs))
                        PartControlGroups.Add(group, hs = new());
                    hs.Add(part);
                }
            }

            // Dictionary.Add throws on a key already present. This merge and the dictionary merges
            // that follow therefore expect this ship not to hold the same keys yet.
            foreach (var ((psd, ptog), val) in other.PartUIToggleStates)
            {
                PartUIToggleStates.Add((psd, ptog), val);
            }

            foreach (var (psd, role) in other.CrewSourceRoles)
            {
                CrewSourceRoles.Add(psd, role);
            }

            foreach (var (source, target) in other.CrewSourceTargets)
            {
                CrewSourceTargets.Add(source, target);
            }

            foreach (var (source, target) in other.AmmoSupplierTargets)
            {
                AmmoSupplierTargets.Add(source, target);
            }

            foreach (var key in other.WeaponSelfTargets)
            {
                WeaponSelfTargets.Add(key.Key, key.Value);
            }

            foreach (var key in other.WeaponShipRelativeTargets)
            {
                WeaponShipRelativeTargets.Add(key.Key, key.Value);
            }

            foreach (var key in other.WeaponDirectControlBindings)
            {
                WeaponDirectControlBindings.Add(key.Key, key.Value);
            }

            this.FormationOrder = other.FormationOrder;
            this.FlightDirection = other.FlightDirection;

            // Each new value is built from the other ship's Confirmed value alone, not from its
            // displayed one.
            DefaultAttackRadius = new(other.DefaultAttackRadius.Confirmed);
            DefaultAttackRotation = new(other.DefaultAttackRotation.Confirmed);
        }

        /// <summary>
        /// Removes in place every entry that WriteTo would leave out, using the same part and role
        /// tests.
        /// </summary>
        public void CullPartMetadata()
        {
            PartControlGroups.RemoveAll(kvp =>
            {
                // Missing parts are pruned from each group first; a group left empty is then
                // removed entirely.
                kvp.Value.RemoveWhere(psd => Ship.Parts.GetExactPart(psd, PartRectType.Normal) == null &&
                    Ship.BlueprintParts.GetExactPart(psd, PartRectType.Normal) == null &&
                    Ship.DestroyedParts.GetExactPart(psd, PartRectType.Normal) == null);
                return kvp.Value.Count == 0;
            });

            PartUIToggleStates.RemoveAll(kvp =>
            {
                var (psd, guiRules) = kvp.Key;
                return Ship.Parts.GetExactPart(psd, PartRectType.Normal) == null &&
                    Ship.BlueprintParts.GetExactPart(psd, PartRectType.Normal) == null &&
                    Ship.DestroyedParts.GetExactPart(psd, PartRectType.Normal) == null;
            });

            CrewSourceRoles.RemoveAll(kvp =>
            {
                int role = kvp.Value;
                // An unknown role drops the entry without looking at its part.
                if (Ship.Roles.GetRoleByID(role) == null)
                    return true;
                
                PartSaveData source = kvp.Key;
                return (Ship.Parts.GetExactPart(source, PartRectType.Normal) == null &&
                    Ship.BlueprintParts.GetExactPart(source, PartRectType.Normal) == null &&
                    Ship.DestroyedParts.GetExactPart(source, PartRectType.Normal) == null);
            });

            // A link is removed when either its source or its target is missing.
            CrewSourceTargets.RemoveAll(kvp =>
            {
                var (source, target) = kvp;
                return (Ship.Parts.GetExactPart(source, PartRectType.Normal) == null &&
                    Ship.BlueprintParts.GetExactPart(source, PartRectType.Normal) == null &&
                    Ship.DestroyedParts.GetExactPart(source, PartRectType.Normal) == null) ||
                    (Ship.Parts.GetExactPart(target, PartRectType.Normal) == null &&
                    Ship.BlueprintParts.GetExactPart(target, PartRectType.Normal) == null &&
                    Ship.DestroyedParts.GetExactPart(target, PartRectType.Normal) == null);
            });

            AmmoSupplierTargets.RemoveAll(kvp =>
            {
                var (source, target) = kvp;
                return (Ship.Parts.GetExactPart(source, PartRectType.Normal) == null &&
                    Ship.BlueprintParts.GetExactPart(source, PartRectType.Normal) == null &&
                    Ship.DestroyedParts.GetExactPart(source, PartRectType.Normal) == null) ||
                    (Ship.Parts.GetExactPart(target, PartRectType.Normal) == null &&
                    Ship.BlueprintParts.GetExactPart(target, PartRectType.Normal) == null &&
                    Ship.DestroyedParts.GetExactPart(target, PartRectType.Normal) == null);
            });

            WeaponSelfTargets.RemoveAll(kvp =>
            {
                var (source, target) = kvp;
                if (Ship.Parts.GetExactPart(source.weapon, PartRectType.Normal) == null && 
                    Ship.BlueprintParts.GetExactPart(source.weapon, PartRectType.Normal) == null &&
                    Ship.DestroyedParts.GetExactPart(source.weapon, PartRectType.Normal) == null)
                    return true;
                if (Ship.Parts.GetExactPart(target, PartRectType.Normal) == null &&
                    Ship.BlueprintParts.GetExactPart(target, PartRectType.Normal) == null &&
                    Ship.DestroyedParts.GetExactPart(target, PartRectType.Normal) == null)
                    return true;
                return false;
            });

            // Only the weapon matters, because the target is a position.
            WeaponShipRelativeTargets.RemoveAll(kvp =>
            {
                var (source, target) = kvp;
                if (Ship.Parts.GetExactPart(source.weapon, PartRectType.Normal) == null &&
                    Ship.BlueprintParts.GetExactPart(source.weapon, PartRectType.Normal) == null &&
                    Ship.DestroyedParts.GetExactPart(source.weapon, PartRectType.Normal) == null)
                    return true;
                return false;
            });

            WeaponDirectControlBindings.RemoveAll(kvp =>
            {
                var (source, target) = kvp;
                return Ship.Parts.GetExactPart(source.weapon, PartRectType.Normal) == null &&
                    Ship.BlueprintParts.GetExactPart(source.weapon, PartRectType.Normal) == null &&
                    Ship.DestroyedParts.GetExactPart(source.weapon, PartRectType.Normal) == null;
            });
        }

        #region Functions

        /// <summary>
        /// The texture is carried by its file name without extension, or an empty name when there
        /// is none; SetPaintScheme resolves it back through GetRoofTexture.
        /// </summary>
        public PaintScheme GetPaintScheme()
        {
            return new PaintScheme(RoofBaseColor,
                RoofBaseTexture?.CreateParams.FilePath.FilenameWithoutExtension ?? "",
                RoofDecalColor1, RoofDecalColor2);
        }


        /// <summary>
        /// Each flag selects one field to copy, so a caller can apply part of a scheme; with every
        /// flag false, nothing changes.
        /// </summary>
        public void SetPaintScheme(PaintScheme ps, bool setRoofBaseColor = true, bool setRoofBaseTexture = true, bool setRoofDecalColor1 = true, bool setRoofDecalColor2 = true)
        {
            if (setRoofBaseColor)
                RoofBaseColor = ps.RoofBaseColor;
            if (setRoofBaseTexture)
                RoofBaseTexture = Ship.Rules.Roofs.GetRoofTexture(ps.RoofBaseTexture);
            if (setRoofDecalColor1)
                RoofDecalColor1 = ps.RoofDecalColor1;
            if (setRoofDecalColor2)
                RoofDecalColor2 = ps.RoofDecalColor2;
        }


        /// <summary>
        /// Gets all exact Normal Parts in the given control group and adds the ones matching the predicate to the given set.
        /// </summary>
        public void GetPartsInControlGroup(int group, ICollection<Part> found, System.Predicate<Part> condition = null)
        {
            if (found == null)
                throw new ArgumentNullException(nameof(found));

            // A group number that has no entry adds nothing to found.
            if (PartControlGroups.TryGetValue(group, out HashSet<PartSaveData> parts))
            {
                foreach (var part in parts)
                {
                    // Only Ship.Parts is searched. Parts kept in the group because they are
                    // blueprint-only or destroyed are not returned.
                    Part subpart = Ship.Parts.GetExactPart(part, PartRectType.Normal);
                    if (subpart != null)
                    {
                        // A null condition accepts every part that was found.
                        if (condition == null || condition(subpart))
                            found.Add(subpart);
                    }
                }
            }
        }


        /// <summary>
        /// Makes groups the part's complete set of groups. Example: a part in groups 1 and 2, given
        /// {2, 3}, leaves group 1, stays in 2 and joins 3, which is created if needed. Null removes
        /// it from every group.
        /// </summary>
        public void SetPartControlGroups(PartSaveData part, HashSet<int> groups)
        {
            foreach (var (group, hs) in PartControlGroups)
            {
                // Groups emptied here stay as keys; CullPartMetadata is what removes empty groups.
                if (groups == null || !groups.Contains(group))
                    hs.Remove(part);
            }
            if (groups != null)
            {
                foreach (int group in groups)
                {
                    if (!PartControlGroups.TryGetValue(group, out HashSet<PartSaveData> hs))
                        PartControlGroups.Add(group, hs = new HashSet<PartSaveData>());
                    hs.Add(part);
                }
            }
        }


        /// <summary>
        /// An explicit centreline wins. Otherwise the blueprint's bounding rect gives the range,
        /// and with no blueprint parts the rules' maximum borders do.
        /// </summary>
        public Range<int> GetBuildCenterlineX()
        {
            if (BuildCenterlineX == null)
            {
                var br = Ship.BlueprintParts.BoundingRect;
                if (br == null)
                    return Ship.Rules.MaxBorders.XRange;
                return br.Value.XRange;
            }
            return BuildCenterlineX.Value;
        }


        public Range<int> GetBuildCenterlineY()
        {
            if (BuildCenterlineY == null)
            {
                var br = Ship.BlueprintParts.BoundingRect;
                if (br == null)
                    return Ship.Rules.MaxBorders.YRange;
                return br.Value.YRange;
            }
            return BuildCenterlineY.Value;
        }


        /// <summary>
        /// Same fallback order as the build getters, but from the placed parts' bounds instead of
        /// the blueprint's.
        /// </summary>
        public Range<int> GetPaintCenterlineX()
        {
            if (PaintCenterlineX == null)
            {
                var br = Ship.Parts.BoundingRect;
                if (br == null)
                    return Ship.Rules.MaxBorders.XRange;
                return br.Value.XRange;
            }
            return PaintCenterlineX.Value;
        }


        public Range<int> GetPaintCenterlineY()
        {
            if (PaintCenterlineY == null)
            {
                var br = Ship.Parts.BoundingRect;
                if (br == null)
                    return Ship.Rules.MaxBorders.YRange;
                return br.Value.YRange;
            }
            return PaintCenterlineY.Value;
        }


        /// <summary>
        /// The diagonal getters follow the same override-then-bounds order, with the span computed
        /// by GetDiagonalRange.
        /// </summary>
        public Range<int> GetBuildCenterlineNESW() => BuildCenterlineNESW ?? GetDiagonalRange(Ship.BlueprintParts.BoundingRect, true);

        public Range<int> GetBuildCenterlineNWSE() => BuildCenterlineNWSE ?? GetDiagonalRange(Ship.BlueprintParts.BoundingRect, false);

        public Range<int> GetPaintCenterlineNESW() => PaintCenterlineNESW ?? GetDiagonalRange(Ship.Parts.BoundingRect, true);

        public Range<int> GetPaintCenterlineNWSE() => PaintCenterlineNWSE ?? GetDiagonalRange(Ship.Parts.BoundingRect, false);

        /// <summary>
        /// The span of X + Y (<paramref name="nesw"/>) or X - Y over the corners of the bounds, or of
        /// the rules' maximum borders when there are none; like the straight centrelines.
        /// </summary>
        Range<int> GetDiagonalRange(IntRect? bounds, bool nesw)
        {
            // Example: Left 0, Top 0, Right 10 and Bottom 4 give an NESW span of 0 to 14 and an
            // NWSE span of -4 to 10.
            IntRect r = bounds ?? Ship.Rules.MaxBorders;
            return nesw
                ? new Range<int>(r.Left + r.Top, r.Right + r.Bottom)
                : new Range<int>(r.Left - r.Bottom, r.Right - r.Top);
        }


        /// <summary>
        /// Returns true if the given string is suitable to be used as a ship's name.  This function is used both for validation of manual file name changes and also
        ///  when loading a ship from a file selection widget, so the loaded ship's name will always pass this test.
        /// </summary>
        public static bool IsValidShipName(string shipName)
        {
            if (shipName == null)
                throw new ArgumentNullException(nameof(shipName));
            // Each character is checked by CharFilters.FileName with the whole string and its
            // index; an empty name has no characters to fail, so it passes.
            return Enumerable.Range(0, shipName.Length).All(i => CharFilters.FileName(shipName, i, shipName[i]));
        }
        #endregion
    }
}
