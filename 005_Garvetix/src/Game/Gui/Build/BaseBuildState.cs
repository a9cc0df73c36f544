/*
 * Lets build-mode tools validate a ship or blueprint change and submit it, and gives them shared
 * drawing helpers. Drawing and input go through sealed entry points. While the erase cursor mode
 * is held, those entry points hand everything to a remove-part helper state; otherwise they call
 * the subclass's Impl methods. TryApplyUpdate checks a ShipUpdateInfo in order: construction
 * legality, cost, command points, crew beds and partial-refund confirmation. It then records the
 * change in build history, queues it as a multiplayer input and plays a throttled sound. The other
 * helpers draw cost text, removal crosses, buff areas and icons, and crew and resource path hints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.SelectionStates;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Blueprints.Buffs;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Buffs;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Pooling;
using Halfling.Timing;

namespace Garvetix.Game.Gui.Build;

/// <summary>
/// Subclasses supply behaviour by overriding DrawUnderlayImpl, DrawOverlayImpl, InputImpl and the
/// virtual properties, because the three entry points are sealed.
/// </summary>
internal abstract class BaseBuildState : BaseSelectionState
{
    /// <summary>
    /// Raised at the end of TryApplyUpdate whenever it returns true, including when the update
    /// carried no changes at all.
    /// </summary>
    public event EventHandler<EventArgs>? Executed;

    /// <summary>
    /// Helper that takes over drawing and input while erase cursor mode is held. It stays null when
    /// this instance is itself a RemovePartState, so a RemovePartState never creates another one
    /// inside itself.
    /// </summary>
    private readonly RemovePartState _removePartState;
    protected readonly IBuildModeProvider _buildModeProvider;
    /// <summary>
    /// Set when an error floating text is created and cleared by that text's onDone callback.
    /// Repeated failed attempts still play the error sound, but they add no further text while one
    /// is showing.
    /// </summary>
    private bool _showingFloatingError;

    public BuildGuiRules Rules => Game.Rules.GameGui.Build;
    public bool IsEditingBlueprints => _buildModeProvider.IsEditingBlueprints;
    public virtual string? HudInfo => null;
    public virtual List<PendingFtlDrive>? PendingFtlDrives => null;
    public virtual bool IsBrushCompatible => false;

    protected BaseBuildState(GameRoot game, IBuildModeProvider buildModeProvider) : base(game)
    {
        if (game is null) throw new ArgumentNullException(nameof(game));
        if (buildModeProvider is null) throw new ArgumentNullException(nameof(buildModeProvider));

        // The check on the runtime type keeps the construction of a RemovePartState from building
        // a nested RemovePartState.
        if (this is not RemovePartState) _removePartState = new RemovePartState(game, buildModeProvider);
        _buildModeProvider = buildModeProvider;
    }

    /// <summary>
    /// The base only rejects a null list; overrides add their own widgets to it.
    /// </summary>
    public virtual void GetContextButtons(List<Widget> btns)
    {
        if (btns is null) throw new ArgumentNullException(nameof(btns));
    }

    /// <summary>
    /// The erase-mode test runs on every call, so pressing or releasing the erase input switches
    /// the drawing at once.
    /// </summary>
    public sealed override void DrawUnderlay()
    {
        if (_removePartState is not null && Inputs.Design.EraseCursorMode)
            _removePartState.DrawUnderlay();
        else DrawUnderlayImpl();
    }

    public sealed override void DrawOverlay()
    {
        if (_removePartState is not null && Inputs.Design.EraseCursorMode)
            _removePartState.DrawOverlay();
        else DrawOverlayImpl();
    }

    /// <summary>
    /// Input follows the same routing, so while erasing the subclass's InputImpl is not called at
    /// all.
    /// </summary>
    public sealed override void Input()
    {
        if (_removePartState is not null && Inputs.Design.EraseCursorMode)
            _removePartState.Input();
        else InputImpl();
    }

    protected virtual void DrawUnderlayImpl()
    {
    }

    protected virtual void DrawOverlayImpl()
    {
    }

    protected virtual void InputImpl()
    {
    }

    /// <summary>
    /// Returns false when the update is rejected, and true when it was queued or when there was
    /// nothing to apply. With no modifications and no part metadata carrying data, it skips every
    /// check and only raises Executed.
    /// </summary>
    protected bool TryApplyUpdate(ShipUpdateInfo sui, Vector2 worldCenter, Dictionary<PartSaveData, PartMetadata>? partMetadata = null)
    {
        if (sui is null) throw new ArgumentNullException(nameof(sui));

        // An update made only of part metadata, such as toggle states, still goes through
        // validation and submission.
        if (sui.HasModifications || (partMetadata is not null && partMetadata.Values.Any((pm) => pm.HasMetadata)))
        {
            // Only physical changes need legal construction; blueprint-only edits pass even on an
            // illegal layout.
            if (sui.HasPhysicalModifications && !sui.Ship.IsConstructionLegal) return false;

            // The cost object is disposed when the method returns, on every exit path.
            using var cost = GetCost(sui);

            // Partial building needs both the held confirm input and a game mode that allows
            // insufficient resources. When it holds, the affordability check is skipped and
            // AllowPartialConstruction is added to the flags.
            var confirmPartial = Inputs.Design.ConfirmPartialBuild && Sim.Mode.AllowInsufficientResources(sui.Ship);
            // In blueprint editing, the money, command point and crew-bed checks are all skipped.
            if (!IsEditingBlueprints)
            {
                // CanLocalPlayerAfford fills this list with the resource IDs the player lacks.
                using var missingResources = TempList<ID<ResourceRules>>.Alloc();
                if (!confirmPartial && !cost.CanLocalPlayerAfford(sui.Ship, out var missingCredits, missingResources))
                {
                    PlayErrorSound();
                    if (!_showingFloatingError)
                    {
                        _showingFloatingError = true;
                        var text = ShipCost.GetInsufficientText(missingCredits, missingResources);
                        Game.Gui.CreateFloatingText(text, Sim.WorldMouseLoc, WidgetRules.Instance.BadTextColor, onDone: () => _showingFloatingError = false);
                        // When credits are short, only the money label flashes; otherwise the
                        // display flashes the missing resources.
                        if (missingCredits) Game.Gui.PlayerMoneyLabel.Flash(Rules.ErrorFlashCount, Rules.ErrorFlashInterval);
                        else Game.Gui.PlayerResourcesDisplay.FlashResources(missingResources, Rules.ErrorFlashCount, Rules.ErrorFlashInterval);
                    }

                    return false;
                }

                // The check uses the net change in physical command points, so an update that
                // removes as much as it adds passes.
                if (Game.Gui.ShipGui.BuildToolbox.HasInsufficientCommandPoints(sui.GetNetPhysicalCommandPointDelta()))
                {
                    PlayErrorSound();
                    if (!_showingFloatingError)
                    {
                        _showingFloatingError = true;
                        Game.Gui.CreateFloatingText(Localization.Strings.GetText("BuildBox/InsufficientCommandPoints"), Sim.WorldMouseLoc, WidgetRules.Instance.BadTextColor, onDone: () => _showingFloatingError = false);
                        Game.Gui.ShipGui.BuildToolbox.FlashCommandPoints();
                    }

                    return false;
                }

                // Crew are being removed if the hire count is negative or specific crew IDs are
                // marked to be fired; the mode must allow that removal.
                if (sui.CrewToHireOrFire < 0 || sui.CrewIDsToFire.Count > 0)
                {
                    if (!sui.Ship.Sim.Mode.AllowRemoveCrew(sui.Ship, true, out _))
                    {
                        PlayErrorSound();
                        if (!_showingFloatingError)
                        {
                            _showingFloatingError = true;
                            Game.Gui.CreateFloatingText(Localization.Strings.GetText("BuildBox/InsufficientBeds"), Sim.WorldMouseLoc, WidgetRules.Instance.BadTextColor, onDone: () => _showingFloatingError = false);
                        }

                        return false;
                    }
                }
            }

            // This check also applies in blueprint editing. Its text is sticky and in white,
            // unlike the transient red errors above.
            if (Settings.RequirePartialRefundConfirmation && !Inputs.Design.ConfirmPartialRefund && sui.IsPartialDeconstructionRefund())
            {
                PlayErrorSound();
                if (!_showingFloatingError)
                {
                    _showingFloatingError = true;
                    var text = Localization.Strings.GetText("BuildBox/PartialRefundOnly") + "\n" + Localization.Strings.GetText("BuildBox/PartialRefundOnlyConfirm");
                    Game.Gui.CreateFloatingText(text, Sim.WorldMouseLoc, Halfling.Graphics.Color.White, sticky: true, onDone: () => _showingFloatingError = false);
                }

                return false;
            }

            // A ship with destroyed parts is first rebuilt locally through a separate update. The
            // rebuild part is then excluded from a clone, so the history records only the user's
            // own change. If the rebuild fails, an exception is thrown.
            if (sui.Ship.NeedsRebuild)
            {
                using var rebuildUp = ShipUpdateInfo.Alloc(sui.Ship);
                if (!rebuildUp.TryConstruct(ConstructionFlags.RebuildDestroyed))
                    throw new Exception("Needed to rebuild before constructing but failed for some reason.");
                using var clonedUp = sui.Clone();
                clonedUp.Exclude(rebuildUp);
                sui.Ship.BuildHistory.RegisterUpdate(clonedUp);
            }
            else
            {
                sui.Ship.BuildHistory.RegisterUpdate(sui);
            }

            // Physical, non-blueprint edits also get UpdateDestroyed.
            var flags = MPInputs.UpdateShipFlags.Build | MPInputs.UpdateShipFlags.DestroyBlocking;
            if (!IsEditingBlueprints) flags |= MPInputs.UpdateShipFlags.UpdateDestroyed;
            if (confirmPartial) flags |= MPInputs.UpdateShipFlags.AllowPartialConstruction;
            // The change is applied through the network input queue rather than directly, so every
            // peer receives the same input.
            Game.NetManager.EnqueueInput(new MPInputs.MPUpdateShipInput(sui, flags, partMetadata));

            // Marks the ship as changed after queuing, before any sound or cost text.
            sui.Ship.Metadata.HasUnsavedChanges = true;
            // The floating cost text appears at worldCenter, which the caller supplies, not at the
            // mouse.
            CreateFloatingCostText(cost, worldCenter);
            // Sounds are throttled to at most one per 0.05 of clock time. A physical change
            // outside CrewResources construction plays the build sound. A change with blueprint
            // additions, or one without blueprint modifications, plays the add sound. Only a pure
            // blueprint removal plays the delete sound.
            if (App.Clock.Time > _lastSoundPlayTime + 0.05f)
            {
                if (sui.HasPhysicalModifications && Sim.Mode.GetConstructionMode(sui.Ship) != ConstructionMode.CrewResources)
                    App.Audio.Play(Rules.BuildSound, AudioGroups.Effects);
                else if (sui.HasBlueprintAdditions || !sui.HasBlueprintModifications)
                    App.Audio.Play(Rules.BlueprintAddSound, AudioGroups.Interface);
                else App.Audio.Play(Rules.BlueprintDeleteSound, AudioGroups.Interface);
                _lastSoundPlayTime = App.Clock.Time;
            }
        }

        Executed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Starts at the smallest time value so the throttle does not hold back the first sound.
    /// </summary>
    private Time _lastSoundPlayTime = Time.MinValue;

    /// <summary>
    /// Blueprint editing uses the total blueprint cost; otherwise it uses the displayed physical
    /// cost. The callers in this class dispose the result with using.
    /// </summary>
    protected ShipCost GetCost(ShipUpdateInfo sui, bool returnFinalCost = true)
    {
        if (sui is null) throw new ArgumentNullException(nameof(sui));

        return IsEditingBlueprints
            ? sui.GetTotalBlueprintCost()
            : sui.GetTotalPhysicalCost(MPValueType.Displayed, returnFinalCost: returnFinalCost);
    }

    /// <summary>
    /// Adds partial-refund notes below any extra text, separated by a blank line. For example, null
    /// becomes "\n" plus the note, and "X" becomes "X\n\n" plus the note. The confirmation hint is
    /// added only when the setting requires confirmation.
    /// </summary>
    protected void DrawCostTextUnderCursor(ShipUpdateInfo sui, string? extraText = null)
    {
        if (sui.IsPartialDeconstructionRefund())
        {
            if (extraText is not null) extraText += "\n";
            extraText += "\n" + Localization.Strings.GetText("BuildBox/PartialRefundOnly");
            if (Settings.RequirePartialRefundConfirmation) extraText += "\n" + Localization.Strings.GetText("BuildBox/PartialRefundOnlyConfirm");
        }
        using var cost = GetCost(sui);
        DrawCostTextUnderCursor(cost, sui.Ship, extraText);
    }

    /// <summary>
    /// Passes true for both boolean arguments only outside blueprint editing, and false for both
    /// while editing blueprints.
    /// </summary>
    protected void DrawCostTextUnderCursor(ShipCost cost, Ship ship, string? extraText = null)
        => DrawCostTextUnderCursor(cost, ship, !IsEditingBlueprints, !IsEditingBlueprints, extraText);

    private void DrawProhibitedCell(IntVector2 cell)
    {
        // Covers exactly one grid cell, from the cell coordinate to one unit beyond it on each
        // axis.
        var rect = new Rect(cell, Vector2.One);
        App.Graphics.SetToMaterial(Rules.ProhibitedZoneSprite);
        App.Graphics.Draw(new Quad(rect, Rules.ProhibitedZoneSprite));
    }

    /// <summary>
    /// Width and height are each raised to at least 0.4, so a very thin part still gets a visible
    /// cross; for example, a width of 0.2 becomes 0.4. The rect is rebuilt around its original
    /// center and deflated, then both diagonals are drawn. The line thickness scales with the
    /// square root of the camera scale.
    /// </summary>
    protected void DrawRemovePartXRect(Rect rect)
    {
        var center = rect.Center;
        var halfSize = new Vector2(
            Mathx.Max(rect.Width, 0.4f),
            Mathx.Max(rect.Height, 0.4f));
        rect = Rect.CenteredOn(center, halfSize);
        rect = rect.Inflate(-Rules.RemovePartXLineRectDeflate);
        Rules.RemovePartXLine.Draw(rect.TopLeftCorner, rect.BottomRightCorner, Color.White, Mathx.Sqrt(Sim.Camera.UniformScale), 0,
            alignCenter: true, drawBeginCap: true, drawEndCap: true);
        Rules.RemovePartXLine.Draw(rect.TopRightCorner, rect.BottomLeftCorner, Color.White, Mathx.Sqrt(Sim.Camera.UniformScale), 0,
            alignCenter: true, drawBeginCap: true, drawEndCap: true);
    }

    /// <summary>
    /// drewIcon ends true if either the sprite or the value text was drawn. The text value is
    /// buffValue times IconTextMultiply plus IconTextAdd; for example, 0.25 × 100 + 0 gives 25. An
    /// exact zero is hidden unless ShowIconTextForZeroValue is set.
    /// </summary>
    protected void DrawBuffIcon(Ship ship, BuffType buffType, IntRect receiverRect, float buffValue, out bool drewIcon)
    {
        var center = ((Rect)receiverRect).Center;
        drewIcon = false;
        if (buffType.Icon is not null)
        {
            // The icon is rotated by the camera rotation minus the ship's world rotation.
            var direction = Sim.Camera.Rotation - (Angle)ship.WorldRotation;
            RotRect iconRect = RotRect.CenteredOn(center, buffType.Icon.Size, direction);
            App.Graphics.SetToMaterial(buffType.Icon);
            App.Graphics.Draw(new Quad(iconRect, buffType.Icon));
            drewIcon = true;
        }
        if (buffType.IconTextFormatKey is not null)
        {
            var value = buffValue * buffType.IconTextMultiply + buffType.IconTextAdd;
            if (buffType.ShowIconTextForZeroValue || !value.Equals(0f))
            {
                string text = Localization.Strings.FormatText(buffType.IconTextFormatKey, value);
                // The text is placed in screen space: the ship-local center goes to world
                // coordinates, then through the viewport to screen coordinates.
                var pos = Sim.Viewport.TransformScreenPointFromWorld(ship.TransformPointToWorld(center));
                DrawText(pos, text, Halfling.Graphics.Text.HAlignment.Center, Halfling.Graphics.Text.VAlignment.Middle);
                drewIcon = true;
            }
        }
    }

    /// <summary>
    /// Draws both roles of a part. As a provider, it shows each buff area and icons on every
    /// receiver reached through buff chains. As a receiver, it highlights every provider of each
    /// receivable buff and puts at most one icon on the part itself.
    /// </summary>
    protected void DrawBuffInfoForPart(BlueprintPart part)
    {
        var ship = part.Ship;
        foreach (var p in part.Components.OfType<BlueprintPartBuffProvider>())
        {
            DrawBuffProviderArea(p);
            using var receivers = TempList<(BlueprintPart, BuffType, float)>.Alloc();
            GetBuffReceiversRecursive(ship, p, receivers, part);
            receivers.Sort((a, b) => b.Item2.IconPriority.CompareTo(a.Item2.IconPriority)); // Order by descending icon priority
            using var drewIconFor = TempHashSet<BlueprintPart>.Alloc(); // Do not draw more than one icon per part
            foreach (var (r, b, v) in receivers)
            {
                if (!drewIconFor.Contains(r))
                {
                    // Because receivers are sorted by descending priority, the first drawn icon
                    // for a part comes from its highest-priority buff, and later ones are skipped.
                    DrawBuffIcon(ship, b, r.PhysicalRect, v, out var drewIcon);
                    if (drewIcon) drewIconFor.Add(r);
                }
            }
        }

        if (part.Rules.ReceivableBuffs is not null)
        {
            var drewIcon = false;
            foreach (var buffType in part.Rules.ReceivableBuffs.OrderBy(b => -b.IconPriority)) // Order by icon priority
            {
                using var providers = TempList<BlueprintPartBuffProvider>.Alloc();
                // The returned value belongs to this part directly; the providers list also
                // gathers chained providers further up.
                var value = GetBuffValueAndProvidersRecursive(ship, part, buffType, providers, part);
                for (var i = 0; i < providers.Count; i++) // Highlight the providers of this buff
                {
                    var pr = providers[i].Part.PhysicalRect;
                    DrawRect(pr, buffType.RectBorderColor, buffType.RectFillColor);
                }

                // Only the first buff, in priority order, that has a value and at least one
                // provider draws the icon; each receivable buff still highlights its providers.
                if (value is not null && providers.Count > 0 && !drewIcon)
                    DrawBuffIcon(ship, buffType, part.PhysicalRect, value.Value, out drewIcon);
            }
        }
    }

    protected void DrawBuffProviderArea(BlueprintPartBuffProvider provider) => DrawBuffProviderArea(provider.Part, provider.Rules);
    /// <summary>
    /// Fills every cell of the area, then draws only the cell edges whose neighbour lies outside
    /// it, which traces the region's outline. For example, with cells (0,0) and (1,0), the shared
    /// edge is skipped and six edges are drawn. A colour with zero alpha skips that pass.
    /// </summary>
    protected void DrawBuffProviderArea(PartInfo part, BasePartBuffProviderRules rules)
    {
        if (!rules.ShowBuffRange) return;
        using var area = TempList<IntVector2>.Alloc();
        rules.GetExactArea(part, area);

        App.Graphics.SetToMaterial(null);

        if (rules.BuffType.RectFillColor.A > 0)
            foreach (var c in area)
                App.Graphics.Draw(new Quad(new Rect(c, Vector2.One), rules.BuffType.RectFillColor));

        if (rules.BuffType.RectBorderColor.A > 0)
            foreach (var c in area)
            {
                var r = new Rect(c, Vector2.One);
                if (!area.Contains(new(c.X - 1, c.Y))) App.Graphics.Draw(new Seg(r.LeftEdge, rules.BuffType.RectBorderColor));
                if (!area.Contains(new(c.X + 1, c.Y))) App.Graphics.Draw(new Seg(r.RightEdge, rules.BuffType.RectBorderColor));
                if (!area.Contains(new(c.X, c.Y - 1))) App.Graphics.Draw(new Seg(r.TopEdge, rules.BuffType.RectBorderColor));
                if (!area.Contains(new(c.X, c.Y + 1))) App.Graphics.Draw(new Seg(r.BottomEdge, rules.BuffType.RectBorderColor));
            }
    }

    /// <summary>
    /// Collects receiver, buff type and value tuples. A receiver is skipped when the same tuple is
    /// already collected. It recurses into any receiver component whose ChainsFromBuffType equals
    /// this buff type. originalPart is never added to the results, but chains through it are still
    /// followed.
    /// </summary>
    protected static void GetBuffReceiversRecursive(Ship ship, BlueprintPartBuffProvider buffProvider, List<(BlueprintPart, BuffType, float)> receivers, BlueprintPart originalPart)
    {
        var buffType = buffProvider.Rules.BuffType;
        var buffManager = ship.BlueprintParts.GetBuffManager(buffType);
        using var buffReceivers = TempList<(IBuffReceiver, float)>.Alloc();
        buffManager.GetBuffReceivers(buffProvider, buffReceivers);
        foreach (var (br, v) in buffReceivers)
        {
            if (br is BlueprintPart r && !receivers.Contains((r, buffType, v)))
            {
                if (r != originalPart)
                    receivers.Add((r, buffType, v));
                foreach (var p in r.Components.OfType<BlueprintPartBuffProvider>()) // Recursively add buff receivers for this receiver if it also provides buffs
                    if (p.Rules.ChainsFromBuffType == buffType)
                        GetBuffReceiversRecursive(ship, p, receivers, originalPart);
            }
        }
    }

    /// <summary>
    /// Only the value for the given part is returned; values from the chained recursive calls are
    /// discarded, and only their providers are kept. Providers are skipped by instance if already
    /// listed, and originalPart's own providers are left out.
    /// </summary>
    protected static float? GetBuffValueAndProvidersRecursive(Ship ship, BlueprintPart part, BuffType buffType, List<BlueprintPartBuffProvider> providers, BlueprintPart originalPart)
    {
        var buffManager = ship.BlueprintParts.GetBuffManager(buffType);
        using var buffProviders = TempList<IBuffProvider>.Alloc();
        var value = buffManager.GetBuffProviders(part, buffProviders);
        foreach (var bp in buffProviders)
        {
            if (bp is BlueprintPartBuffProvider p && !providers.Contains(p))
            {
                if (p.Part != originalPart)
                    providers.Add(p);
                if (p.Rules.ChainsFromBuffType is not null) // Recursively add buff providers for this provider if it also receives buffs
                    GetBuffValueAndProvidersRecursive(ship, p.Part, p.Rules.ChainsFromBuffType, providers, originalPart);
            }
        }

        return value;
    }

    /// <summary>
    /// Blueprint parts and doors without a ship yield an empty sequence. All four mirror helpers
    /// use the Build mirror class.
    /// </summary>
    protected static IEnumerable<BlueprintPart> GetMirroredParts(BlueprintPart part, bool allowDuplicates = false)
        => part.Ship?.BlueprintParts.GetMirroredParts(part, MirrorClass.Build, allowDuplicates) ?? Enumerable.Empty<BlueprintPart>();

    protected static IEnumerable<Part> GetMirroredParts(Part part, bool allowDuplicates = false)
        => part.Ship.Parts.GetMirroredParts(part, MirrorClass.Build, allowDuplicates);

    protected static IEnumerable<BlueprintDoor> GetMirroredDoors(BlueprintDoor door, bool allowDuplicates = false)
        => door.Ship?.BlueprintDoors.GetMirroredDoors(door, MirrorClass.Build, allowDuplicates) ?? Enumerable.Empty<BlueprintDoor>();

    protected static IEnumerable<Door> GetMirroredDoors(Door door, bool allowDuplicates = false)
        => door.Ship.Doors.GetMirroredDoors(door, MirrorClass.Build, allowDuplicates);

    /// <summary>
    /// Appends door, crew and resource access lines to cursorText and adds path lines to paths, but
    /// only at the top level. It returns false when crew or any required resource cannot be
    /// reached, or when a supplier's own supply fails in the recursive check. Door access never
    /// changes the result, and the method returns true early when the nearest-path setting is off.
    /// </summary>
    protected bool GetCrewPathInfo(Ship ship, PartInfo part, List<(List<IntVector2>?, CappedLine)> paths, StringBuilder cursorText,
            Func<PartInfo, ID<PartToggleGuiRules>, int> getToggleMode, ShipUpdateInfo? sui = null, int indent = 0, bool checkDoorAccess = true)
    {
        if (ship is null) throw new ArgumentNullException(nameof(ship));
        if (paths is null) throw new ArgumentNullException(nameof(paths));
        if (cursorText is null) throw new ArgumentNullException(nameof(cursorText));

        BlueprintPathfinder? pathfinder = null;

        var firstCursorText = true;

        // Indent 2, for example, gives one transparent indent followed by one visible indent, so
        // only the innermost level shows a marker.
        string makeIndentText()
        {
            using var _ = TempStringBuilder.Alloc(out var sb);
            for (var i = 0; i < indent; i++)
                // Indent lines nicely
                if (i < indent - 1)
                    sb.Append(Localization.Strings.GetText("BuildBox/IndentTransparent"));
                else sb.Append(Localization.Strings.GetText("BuildBox/Indent"));
            return sb.ToString();
        }

        // Only the first top-level line gets the small spacer; it adds a blank line first if
        // cursorText already holds text.
        void appendCursorText(string text)
        {
            if (firstCursorText && indent == 0)
            {
                // Add line space for readability, but only to the first line of text and only at the top level
                if (cursorText.Length == 0)
                    cursorText.Append("<s8> \n</s8>" + text);
                else cursorText.Append("<s8>\n \n</s8>" + text);
                firstCursorText = false;
            }
            else cursorText.Append("\n" + text);
        }

        var indentText = makeIndentText();

        // Nested calls pass false here, so door access is reported only for the part under the
        // cursor.
        if ((checkDoorAccess && !part.Rules.NoAutoDoors && part.Rules.HasDoorLocations))
        {
            // The pathfinder is created lazily and shared by every check below in this call;
            // nested calls create their own.
            pathfinder ??= new BlueprintPathfinder(ship, sui);
            if (!pathfinder.HasPathToOutside(part))
                appendCursorText(indentText + Localization.Strings.GetText("BuildBox/NoDoorAccess"));
            else appendCursorText(indentText + Localization.Strings.GetText("BuildBox/HasDoorAccess"));
        }

        if (!Settings.BuildShowNearestPaths) return true;

        var requiresCrew = false;
        using var requiresResources = TempHashSet<ID<ResourceRules>>.Alloc();
        // Crew parts, resource storages that supply resources, and flex grids all need crew
        // access; resource consumers add their resource type. Toggled component groups count when
        // their mode is True, or Dynamic with the blueprint toggle on; otherwise they are skipped.
        void findComponents(IEnumerable<PartComponentRules> components)
        {
            foreach (var c in components)
                if (c is PartCrewRules or BaseResourceStorageRules { SuppliesResources: true } or FlexResourceGridRules)
                    requiresCrew = true;
                else if (c is ResourceConsumerRules r)
                    requiresResources.Add(r.ResourceType);
                else if (c is PartToggledComponentsRules t)
                {
                    if (t.IncludeInBlueprints != PartToggledComponentsRules.IncludeInBlueprintsMode.True)
                    {
                        if (t.IncludeInBlueprints != PartToggledComponentsRules.IncludeInBlueprintsMode.Dynamic) continue;
                        if (!t.IsBlueprintToggleOn(part.Rules, (id) => getToggleMode(part, id))) continue;
                    }
                    findComponents(t.Components);
                }
        }

        findComponents(part.Rules.Components);

        var wellSupplied = true;
        if (requiresCrew)
        {
            pathfinder ??= new BlueprintPathfinder(ship, sui);
            var crewPath = new List<IntVector2>();
            // An infinite path cost means no crew source is reachable. The distance shown is Count
            // - 1, because the path includes the starting cell; an 8-cell path reports 7.
            if (float.IsPositiveInfinity(pathfinder.GetPathToNearestCrewSource(part, crewPath)))
            {
                appendCursorText(indentText + Localization.Strings.GetText("BuildBox/NoCrewAccess"));
                wellSupplied = false;
            }
            else if(indent == 0)
                if (crewPath.Count - 1 >= Rules.CrewPathLineStrongWarningDist)
                {
                    paths.Add((crewPath, Rules.CrewPathStrongWarningLine));
                    appendCursorText(indentText + Localization.Strings.FormatText("BuildBox/NearestCrewStrongWarningFmt", crewPath.Count - 1));
                }
                else if (crewPath.Count - 1 >= Rules.CrewPathLineWarningDist)
                {
                    paths.Add((crewPath, Rules.CrewPathWarningLine));
                    appendCursorText(indentText + Localization.Strings.FormatText("BuildBox/NearestCrewWarningFmt", crewPath.Count - 1));
                }
                else
                {
                    paths.Add((crewPath, Rules.CrewPathLine));
                    appendCursorText(indentText + Localization.Strings.FormatText("BuildBox/NearestCrewFmt", crewPath.Count - 1));
                }
        }

        foreach (var resource in requiresResources)
        {
            pathfinder ??= new BlueprintPathfinder(ship, sui);
            var resourceRules = resource.GetResourceRules();
            var resourceName = (resourceRules.PluralNameKey ?? resourceRules.NameKey).Text;
            var resourcePath = new List<IntVector2>();
            if (float.IsPositiveInfinity(pathfinder.GetPathToNearestResourceSupplier(part, resource, getToggleMode, resourcePath)))
            {
                appendCursorText(indentText + Localization.Strings.FormatText("BuildBox/NoResourceAccessFmt", resourceName));
                wellSupplied = false;
            }
            else
            {
                // The last path cell is the supplier. The pending update's part is checked first,
                // so parts placed in the same update are found before the ship's existing
                // blueprint parts.
                var nextPart = sui?.GetCurrentBlueprintPartAtCell(resourcePath[^1])
                    ?? ship.BlueprintParts[resourcePath[^1]];
                using var _ = TempStringBuilder.Alloc(out var nextCursorText);
                // The supplier is checked recursively one indent deeper, without door checks, to
                // see whether it is itself supplied.
                var nextSupplied = GetCrewPathInfo(ship, nextPart, paths, nextCursorText, getToggleMode, sui, indent + 1, false);
                var pathLength = resourcePath.Count - 1;
                // At the top level, an unsupplied supplier raises a normal-length path to the
                // warning line, but never to the strong warning line.
                if(indent == 0)
                    if (pathLength >= Rules.CrewPathLineStrongWarningDist) 
                        paths.Add((resourcePath, Rules.CrewPathStrongWarningLine));
                    else if (pathLength >= Rules.CrewPathLineWarningDist || !nextSupplied) 
                        paths.Add((resourcePath, Rules.CrewPathWarningLine));
                    else paths.Add((resourcePath, Rules.CrewPathLine));
                
                // At nested levels, a normal-distance resource line is omitted and only warnings
                // appear.
                if (pathLength >= Rules.CrewPathLineStrongWarningDist)
                    appendCursorText(indentText + Localization.Strings.FormatText("BuildBox/NearestResourceStrongWarningFmt", resourceName, pathLength));
                else if (pathLength >= Rules.CrewPathLineWarningDist || !nextSupplied)
                    appendCursorText(indentText + Localization.Strings.FormatText("BuildBox/NearestResourceWarningFmt", resourceName, pathLength));
                else if (indent == 0)
                    appendCursorText(indentText + Localization.Strings.FormatText("BuildBox/NearestResourceFmt", resourceName, pathLength));

                // The supplier's nested lines follow directly after this resource's own line.
                cursorText.Append(nextCursorText);
                if (!nextSupplied) wellSupplied = false;
            }
        }
        
        return wellSupplied;
    }

    /// <summary>
    /// The saved UI toggle state for this part and toggle ID wins; otherwise the toggle's default
    /// from the part rules is used.
    /// </summary>
    protected static int GetToggleMode(Ship ship, PartInfo part, ID<PartToggleGuiRules> id)
    {
        var kvp = (new PartSaveData(part), id);
        if (ship.Metadata.PartUIToggleStates.TryGetValue(kvp, out var state))
            return state;
        return part.Rules.UIToggleComponentsByID[id].Default;
    }
}
