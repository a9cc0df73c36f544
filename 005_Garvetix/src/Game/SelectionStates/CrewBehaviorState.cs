/*
 * Runs a crew "squads" selection mode for the single selected ship. The player drag-selects parts
 * that carry a crew squad or can supply ammo, then clicks another part to add it as their target
 * or remove it. The mode keeps its own set of selected parts and trims it to the current ship
 * before every draw and input pass. When crew mirroring is on, GetMirroredParts widens both the
 * selection and commands across the ship's build centerlines. DrawOverlay previews the drag under
 * way and the committed selection, each with its targeting lines. InputSquadTargets turns a
 * command click into one RoleUpdateInfo that goes to role history, the multiplayer queue and the
 * ship's unsaved flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Simulation.Overlays;
using Garvetix.Data;
using Halfling;
using Halfling.Graphics;
using Garvetix.Ships;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Crew;
using static Halfling.App;
using Halfling.Geometry;
using Halfling.Input;
using Garvetix.Ships.Roles;
using Halfling.Pooling;
using Halfling.Collections;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Game.Multiplayer.MPInputs;

namespace Garvetix.Game.SelectionStates
{
    class CrewBehaviorState : BaseCrewState
    {
        // Maintain our own selection, because regular crew selection to set role is destructive.
        public IReadOnlyCollection<Part> SelectedParts => _selectedParts;

        /// <summary>
        /// Yields each selected part followed by its mirrored counterparts that are not themselves
        /// selected, so a mirror that is already in the selection is reported once, as a selected
        /// part.
        /// </summary>
        public IEnumerable<Part> ActionableParts
        {
            get
            {
                foreach (var part in _selectedParts)
                {
                    yield return part;
                    foreach (var mirroredPart in GetMirroredParts(part.Ship, part, excludeSelected: true))
                    {
                        yield return mirroredPart;
                    }
                }
            }
        }

        /// <summary>
        /// Same walk as ActionableParts but yields crew sources; a selected part without a crew
        /// source is skipped together with its mirrors, which are then never checked.
        /// </summary>
        public IEnumerable<CrewSource> ActionableSquads
        {
            get
            {
                foreach (var part in _selectedParts)
                {
                    var crewSource = CrewSource.GetOnPart(part);
                    if (crewSource == null) continue;
                    yield return crewSource;
                    foreach (var mirroredPart in GetMirroredParts(part.Ship, part, excludeSelected: true))
                    {
                        var mirroredSource = CrewSource.GetOnPart(mirroredPart);
                        if (mirroredSource != null)
                        {
                            yield return mirroredSource;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parts chosen in this mode; entries on any ship other than the single selected one are
        /// dropped by CullSelectedParts.
        /// </summary>
        readonly HashSet<Part> _selectedParts = new();

        public CrewBehaviorState(GameRoot game) : base(game)
        {
        }

        public override void OnDeselected()
        {
            // Leaving the mode forgets the selection, so coming back starts empty.
            _selectedParts.Clear();
        }

        /// <summary>Replicates selection from another, possibly destructive, selection mode.</summary>
        public void CopySelectionFrom(SelectCrewState crew)
        {
            if (crew == null) throw new ArgumentNullException(nameof(crew));
            foreach (var crewman in crew.SelectedCrew)
            {
                var source = crewman.CrewSource;
                if (source == null) continue;

                // A part is taken only if every crew member assigned to its source is in the other
                // selection: with a squad of three and only two of them selected, the part is left
                // out.
                if (source.AssignedCrew.All(c2 => crew.SelectedCrew.Contains(c2)))
                {
                    _selectedParts.Add(source.Part);
                }
            }
            // Culls afterwards because the other selection may hold crew on ships other than the
            // current one.
            CullSelectedParts();
        }

        public override void DrawOverlay()
        {
            // Culling first stops parts left over from a previously selected ship from being
            // drawn.
            CullSelectedParts();

            var ship = Sim.PlayerInput.GetSingleSelectedShip();
            if (ship == null) return;
            var color = Settings.GetCurrentPlayerColor();

            // rootParts gathers the parts under the current drag plus their mirrors, while
            // allParts keeps only the parts actually under the drag; the difference picks the
            // mirrored box style below.
            using var rootParts = TempHashSet<Part>.Alloc();
            using var allParts = TempHashSet<Part>.Alloc();
            {
                GetPartsToSelect(ship, rootParts);
                allParts.AddRange(rootParts);
                if (Settings.CrewMirrorEnabled)
                {
                    // Find mirrored parts to tentatively select as well.
                    using var highlightedParts = TempList<Part>.Alloc(rootParts);
                    // The loop walks a copy because adding to rootParts while enumerating it would
                    // throw InvalidOperationException.
                    foreach (var part in highlightedParts)
                    {
                        foreach (var mirroredPart in GetMirroredParts(ship, part))
                        {
                            rootParts.Add(mirroredPart);
                        }
                    }
                }
            }

            // Drawing happens in ship-local coordinates under the ship's world transform, popped
            // when the using block ends; this first pass covers only tentative parts, so anything
            // already selected is skipped and left to the second pass.
            using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
            {
                // Draw squad lines.
                foreach (var part in rootParts)
                {
                    if (_selectedParts.Contains(part)) continue;
                    var crewSource = CrewSource.GetOnPart(part);
                    if (crewSource == null) continue;
                    foreach (var crewMember in crewSource.AssignedCrew)
                    {
                        var circle = new Circle(crewMember.VisualLocation, Rules.CrewSelectionRadius);
                        DrawLine(circle, part.Rect, Rules.TentativeSquadLine);
                        DrawCrewCircle(crewMember, Rules.SquadCrewTentativeCircle, Color.White);
                    }
                }

                // Draw cell boxes.
                foreach (var part in rootParts)
                {
                    if (_selectedParts.Contains(part)) continue;
                    var rect = part.Rect.ToRect();
                    // A part in rootParts but not in allParts was reached only through mirroring,
                    // so it gets the mirrored tentative frame.
                    var nineSlice = !allParts.Contains(part)
                        ? Rules.TentativeMirroredSquadNineSlice
                        : Rules.TentativeSquadNineSlice;
                    DrawRect(rect, nineSlice, color);
                }

                // Draw target parts with lines.
                using var targets = TempHashSet<Part>.Alloc();
                using var targetSources = TempHashSet<Part>.Alloc();
                using var targetLines = TempHashSet<(Part, Part)>.Alloc();
                {
                    // Only parts with a crew source or an ammo-supply role can hold targets, so
                    // the rest are filtered out before collecting.
                    var potentialTargetors = rootParts.Where(IsPartSelectable);
                    GetTargetParts(potentialTargetors, targets, targetSources, targetLines);
                }
                foreach (var target in targets)
                {
                    if (!_selectedParts.Contains(target))
                    {
                        var rect = target.Rect.ToRect();
                        DrawRect(rect, Rules.TentativeSquadTargetNineSlice, Color.White);
                    }
                }
                foreach (var targetLine in targetLines)
                {
                    var (source, target) = targetLine;
                    // A line whose two ends are both selected is skipped here because the selected
                    // pass draws every line of the selected parts.
                    if (_selectedParts.Contains(source) && _selectedParts.Contains(target)) continue;
                    // Lines run from the target's centre to the source's centre in the hostile
                    // style.
                    var fromPoint = target.PhysicalRect.ToRect().Center;
                    var toPoint = source.PhysicalRect.ToRect().Center;
                    DrawLine(
                        fromPoint, toPoint, Rules.TentativeSquadTargetLine, Rules.SquadTargetLineUSpeed,
                        hostile: true);
                }
                foreach (var source in targetSources)
                {
                    if (_selectedParts.Contains(source)) continue;
                    var fromPoint = source.PhysicalRect.ToRect().Center;
                    // A zero-length line at the source's centre marks it as an actor.
                    var toPoint = fromPoint;
                    DrawLine(
                        fromPoint, toPoint, Rules.TentativeSquadTargetLine, Rules.SquadTargetLineUSpeed,
                        actor: true);
                }
            }

            // Selected parts plus their unselected mirrors, the same content as ActionableParts
            // but built against the ship resolved above.
            using var mirroredSelectedParts = TempList<Part>.Alloc();
            foreach (var part in _selectedParts)
            {
                mirroredSelectedParts.Add(part);
                foreach (var mirroredPart in GetMirroredParts(ship, part, excludeSelected: true))
                {
                    mirroredSelectedParts.Add(mirroredPart);
                }
            }

            using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
            {
                // Draw squad lines.
                foreach (var part in mirroredSelectedParts)
                {
                    var crewSource = CrewSource.GetOnPart(part);
                    if (crewSource == null) continue;
                    foreach (var crewMember in crewSource.AssignedCrew)
                    {
                        var circle = new Circle(crewMember.VisualLocation, Rules.CrewSelectionRadius);
                        DrawLine(circle, part.Rect, Rules.SelectedSquadLine);
                        DrawCrewCircle(crewMember, Rules.SquadCrewSelectedCircle, Color.White);
                    }
                }

                // Draw cell boxes.
                foreach (var part in mirroredSelectedParts)
                {
                    var rect = part.Rect.ToRect();
                    // Entries that are only mirrors get the mirrored selected frame.
                    var nineSlice = !_selectedParts.Contains(part)
                        ? Rules.SelectedMirroredSquadNineSlice
                        : Rules.SelectedSquadNineSlice;
                    DrawRect(rect, nineSlice, color);
                }

                // Draw target parts with lines.
                using var targets = TempHashSet<Part>.Alloc();
                using var targetSources = TempHashSet<Part>.Alloc();
                using var targetLines = TempHashSet<(Part, Part)>.Alloc();
                {
                    var potentialTargetors = mirroredSelectedParts;
                    GetTargetParts(potentialTargetors, targets, targetSources, targetLines);
                }
                foreach (var target in targets)
                {
                    var rect = target.Rect.ToRect();
                    DrawRect(rect, Rules.SelectedSquadTargetNineSlice, Color.White);
                }
                foreach (var (source, target) in targetLines)
                {
                    var fromPoint = target.PhysicalRect.ToRect().Center;
                    var toPoint = source.PhysicalRect.ToRect().Center;
                    DrawLine(
                        fromPoint, toPoint, Rules.SelectedSquadTargetLine, Rules.SquadTargetLineUSpeed,
                        hostile: true);
                }
                // Targets of the selected squads also receive a zero-length actor mark, drawn with
                // hostile set to false.
                foreach (var source in targets)
                {
                    var fromPoint = source.PhysicalRect.ToRect().Center;
                    var toPoint = fromPoint;
                    DrawLine(
                        fromPoint, toPoint, Rules.SelectedSquadTargetLine, Rules.SquadTargetLineUSpeed,
                        hostile: false, actor: true);
                }
                foreach (var source in targetSources)
                {
                    var fromPoint = source.PhysicalRect.ToRect().Center;
                    var toPoint = fromPoint;
                    DrawLine(
                        fromPoint, toPoint, Rules.SelectedSquadTargetLine, Rules.SquadTargetLineUSpeed,
                        actor: true);
                }
            }

            // With a selection, a targetable part under the cursor is previewed together with its
            // unselected mirrors, and the assign hint is shown.
            if (_selectedParts.Count > 0)
            {
                var target = GetTargetPartUnderCursor(ship);
                if (target != null)
                {
                    using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
                    {
                        using var parts = TempList<Part>.Alloc();
                        parts.Add(target);
                        foreach (var p in GetMirroredParts(
                            ship, target, excludeSelected: true))
                        {
                            parts.Add(p);
                        }

                        foreach (var highlightedPart in parts)
                        {
                            var rect = highlightedPart.Rect.ToRect();
                            DrawRect(rect, Rules.SquadTentativeTargetNineSlice, Color.White);
                        }
                    }

                    DrawTextUnderCursor(Strings.GetText("CrewBox/AssignTarget"));
                }
            }

            // rootParts already includes mirrors at this point, so with mirroring on and a mirror
            // found the count exceeds one and no role name is shown; the name is escaped for XML
            // before drawing.
            if (rootParts.Count == 1)
            {
                var crew = CrewSource.GetOnPart(rootParts.GetAnyItem());
                if (crew != null)
                {
                    DrawTextUnderCursor(StringTools.EscapeForXml(crew.Role.Name));
                }
            }

            base.DrawOverlay();
        }

        public override void Input()
        {
            // Culling comes before anything else so hotkeys and targeting act only on parts of the
            // current ship.
            CullSelectedParts();

            var ship = Sim.PlayerInput.GetSingleSelectedShip();
            // Without a single selected ship, base input is skipped as well.
            if (ship == null) return;

            base.Input();

            // The squads cursor is the default; InputSquadTargets may replace it with the target
            // cursor while a targetable part is hovered, so these calls must stay in this order.
            Game.Cursor = Rules.SquadsCursor;

            HandleHotkeys(ship);
            InputSquadTargets(ship);
        }

        public override void NoInput()
        {
            // Runs the hotkeys only, without base input or targeting.
            CullSelectedParts();

            var ship = Sim.PlayerInput.GetSingleSelectedShip();
            if (ship == null) return;

            HandleHotkeys(ship);
        }

        public void CullSelectedParts()
        {
            // Make sure the single selected ship wasn't deselect.
            var ship = Sim.PlayerInput.GetSingleSelectedShip();
            if (ship != null)
            {
                // Keeps only parts on the current ship; with no single ship selected everything is
                // dropped.
                _selectedParts.RemoveWhere(p => p.Ship != ship);
            }
            else
            {
                _selectedParts.Clear();
            }
        }

        private void HandleHotkeys(Ship ship)
        {
            if (Inputs.Crew.SelectAll)
            {
                // count holds how many parts AddRange newly added, so pressing select-all again
                // when everything is already selected plays no sound.
                int count = _selectedParts.AddRange(ship.Parts.Where(IsPartSelectable));
                if (count > 0)
                {
                    App.Audio.Play(Rules.SquadSelectSound, AudioGroups.Interface);
                }
            }
        }

        private void InputSquadTargets(Ship ship)
        {
            // Targeting needs at least one selected part and a part under the cursor that some
            // selected part or one of its mirrors can target.
            if (_selectedParts.Count <= 0) return;

            var part = GetTargetPartUnderCursor(ship);
            if (part == null) return;

            Game.Cursor = Rules.TargetSquadCursor;
            if (Inputs.Game.Command.WasPressed)
            {
                // With append, the click removes the pairs if every one already exists; without
                // append, it removes them only if they all exist and, for each source, cover all
                // of its current targets; otherwise it assigns them.
                bool append = Inputs.Game.AppendSelection;
                bool copy = append
                    ? IsAllWithExistingTargets()
                    : IsAllWithNewTargets();
                // Worked case: selected A targets only T; clicking T without append finds (A, T)
                // present and nothing left in A's target set, so the target is removed; if A also
                // targeted U, U would be left over and the click assigns instead.
                if (copy)
                {
                    using var update = RoleUpdateInfo.Alloc(ship);
                    foreach (var (source, target) in GetSelectedSourceTargets())
                    {
                        update.RemoveTarget(source, target);
                    }
                    // The update is recorded in role history, queued as multiplayer input and
                    // marks the ship as having unsaved changes; the else branch follows the same
                    // three steps.
                    ship.RoleHistory.RegisterUpdate(update);
                    Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
                    ship.Metadata.HasUnsavedChanges = true;
                }
                else
                {
                    using var update = RoleUpdateInfo.Alloc(ship);
                    using var sourceAdded = TempHashSet<Part>.Alloc();
                    foreach (var (source, target) in GetSelectedSourceTargets())
                    {
                        // The third argument is false only for the first pair of each source, and
                        // only when not appending; later pairs of the same source and all appended
                        // pairs pass true.
                        update.AddTarget(source, target, append || !sourceAdded.Add(source));
                    }
                    ship.RoleHistory.RegisterUpdate(update);
                    Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
                    ship.Metadata.HasUnsavedChanges = true;
                }
                App.Audio.Play(Rules.AssignToSquadSound, AudioGroups.Interface);
            }
            // GetSelectedSourceTargets is lazy, so each of these helpers and the commit loop walk
            // it afresh.
            bool IsAllWithExistingTargets() => GetSelectedSourceTargets().All(
                t => IsPartTargetingPart(t.Source, t.Target));
            bool IsAllWithNewTargets()
            {
                // Maps each source to the targets it currently has, taken from crew and ammo
                // supply; each pair removes its target, and any leftover means the click does not
                // match the full target set.
                using var sourceTargets = TempDictionary<Part, HashSet<Part>>.Alloc();
                foreach (var (source, target) in GetSelectedSourceTargets())
                {
                    if (!sourceTargets.TryGetValue(source, out var targets))
                    {
                        sourceTargets.Add(source, targets = new HashSet<Part>());
                        foreach (var part2 in GetSupplierTargetsByFlags(source))
                        {
                            targets.Add(part2);
                        }
                    }
                    // A single missing pair means the click is not a pure repeat of existing
                    // targets.
                    if (!IsPartTargetingPart(source, target)) return false;
                    targets.Remove(target);
                }
                return sourceTargets.Values.All(sourceTargets => sourceTargets.Count == 0);
            }

            // Pairs the clicked part with every selected part able to target it. Then, for each
            // mirror axis, it pairs the clicked part's mirror on that axis with the same-axis
            // mirror of each selected part. Example: with vertical mirroring, selected S and
            // clicked T give (S, T) and (S', T'), where S' and T' are their reflections across the
            // X centerline.
            IEnumerable<(Part Source, Part Target)> GetSelectedSourceTargets()
            {
                foreach (var selectedPart in _selectedParts)
                {
                    if (IsPartTargetableBy(selectedPart, part)) yield return (selectedPart, part);
                }
                // noDuplicates is false, so a part lying on the centerline can be its own mirror:
                // a centred S also pairs with T'. Selected parts are not excluded, so a mirror
                // that is itself selected is paired too.
                foreach (var mirroredPart in GetMirroredParts(ship, part, IsPartTargetable, false, false, MirrorAxis.Vertical))
                {
                    foreach (var selectedPart in _selectedParts)
                    {
                        foreach (var mirroredSelectedPart in GetMirroredParts(
                            ship, selectedPart, null, false, false, MirrorAxis.Vertical))
                        {
                            if (!IsPartTargetableBy(mirroredSelectedPart, mirroredPart))
                            {
                                continue;
                            }
                            yield return (mirroredSelectedPart, mirroredPart);
                        }
                    }
                }

                foreach (var mirroredPart in GetMirroredParts(ship, part, IsPartTargetable, false, false, MirrorAxis.Horizontal))
                {
                    foreach (var selectedPart in _selectedParts)
                    {
                        foreach (var mirroredSelectedPart in GetMirroredParts(
                            ship, selectedPart, null, false, false, MirrorAxis.Horizontal))
                        {
                            if (!IsPartTargetableBy(mirroredSelectedPart, mirroredPart))
                            {
                                continue;
                            }
                            yield return (mirroredSelectedPart, mirroredPart);
                        }
                    }
                }

                // The Both axis yields only the diagonal reflection, which GetMirroredParts
                // produces only when both axes are enabled.
                foreach (var mirroredPart in GetMirroredParts(ship, part, IsPartTargetable, false, false, MirrorAxis.Both))
                {
                    foreach (var selectedPart in _selectedParts)
                    {
                        foreach (var mirroredSelectedPart in GetMirroredParts(
                            ship, selectedPart, null, false, false, MirrorAxis.Both))
                        {
                            if (!IsPartTargetableBy(mirroredSelectedPart, mirroredPart))
                            {
                                continue;
                            }
                            yield return (mirroredSelectedPart, mirroredPart);
                        }
                    }
                }

            }
        }

        protected override void OnSelectionFinished()
        {
            // Runs when a drag ends; _frSelectionRect from the base class decides which parts the
            // drag covered.
            var ship = Sim.PlayerInput.GetSingleSelectedShip();
            if (ship == null) return;

            bool anyAdded = false;
            using var parts = TempHashSet<Part>.Alloc();
            GetPartsToSelect(ship, parts);

            // If using the hotkey to select all connected parts and the only part selected was
            // an already selected part, extend the selection from that part.
            if (Inputs.Game.SelectSameTypedParts.WasReleased &&
                parts.Count == 1 && _selectedParts.Contains(parts.GetAnyItem()))
            {
                // A part with crew extends to every part whose source has the same role; a part
                // without crew extends to what GetPartsMatchingSelection returns for it.
                var source = CrewSource.GetOnPart(parts.GetAnyItem());
                if (source != null)
                {
                    // The part has an assigned crew.
                    // Add all parts with the same role.
                    parts.AddRange(CrewSource.GetAllOnShip(ship)
                        .Where(s => s.Role == source.Role).Select(s => s.Part));
                }
                else
                {
                    // The part doesn't have assigned crew.
                    // Add all parts matching the selected part.
                    parts.AddRange(
                        ship.Parts.GetPartsMatchingSelection(parts.GetAnyItem()));
                }
            }

            // Append toggles a lone already-selected part off and otherwise merges the drag in;
            // without append, the selection is replaced.
            if (Inputs.Game.AppendSelection)
            {
                // If selecting singular part, just remove it.
                if (parts.Count == 1 && _selectedParts.Contains(parts.First()))
                {
                    _selectedParts.Remove(parts.First());
                }
                else
                {
                    if (_selectedParts.AddRange(parts) > 0) anyAdded = true;
                }
            }
            else
            {
                _selectedParts.Clear();
                if (_selectedParts.AddRange(parts) > 0) anyAdded = true;
            }

            // The sound plays only when new parts joined, so removing a part is silent; replacing
            // the selection with the same non-empty set still plays, because the set was cleared
            // first.
            if (anyAdded)
            {
                App.Audio.Play(Rules.SquadSelectSound, AudioGroups.Interface);
            }
        }

        private void GetPartsToSelect(Ship ship, HashSet<Part> parts)
        {
            // With no drag rectangle, nothing is added.
            if (_frSelectionRect == null) return;

            var selectionRect = _frSelectionRect.Value.Regularize();
            using (var list = TempList<Part>.Alloc())
            {
                // The first pass takes selectable parts that intersect the rectangle.
                ship.Parts.FindIntersectsWithLocalShape(selectionRect, list);
                foreach (var part in list)
                {
                    if (IsPartSelectable(part))
                    {
                        parts.Add(part);
                    }
                }

                if (parts.Count == 0)
                {
                    // Checks a larger region for crew positions only if no selectable parts
                    // are found in the original frSelectionRect drag area.
                    list.Clear();
                    // The query is widened by twice the crew selection radius so that parts whose
                    // crew stand near the rectangle's edge are found; the exact test is still each
                    // crew circle against the unwidened rectangle.
                    ship.Parts.FindIntersectsWithLocalShape(
                        selectionRect.Inflate(Rules.CrewSelectionRadius * 2, Rules.CrewSelectionRadius * 2),
                        list);
                    foreach (var part in list)
                    {
                        foreach (var crew in part.CrewPresent)
                        {
                            var c = new Circle(crew.VisualLocation, Rules.CrewSelectionRadius);
                            if (selectionRect.IntersectsWith(ref c))
                            {
                                var source = crew.CrewSource;
                                if (source != null)
                                {
                                    // The crew's own squad part is added, not the part the crew
                                    // stands on, so touching a crew member selects the part its
                                    // source belongs to.
                                    parts.Add(source.Part);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reflects part across the ship's build centerlines according to Settings.CrewMirrorAxis
        /// and yields the mirrored parts that exist and pass the filters; it yields nothing when
        /// crew mirroring is off. Vertical reflects X and Horizontal reflects Y. Both (X, then Y)
        /// is reached only when both axes are enabled. onlyMirror limits output to one of these
        /// three results.
        /// </summary>
        protected IEnumerable<Part> GetMirroredParts(
            Ship ship, Part part, Predicate<Part> condition = null,
            bool excludeSelected = false, bool noDuplicates = true, MirrorAxis? onlyMirror = null)
        {
            if (!Settings.CrewMirrorEnabled) yield break;

            // Converted to PartInfo, whose MirrorX and MirrorY results are resolved back to ship
            // parts through GetPart.
            var partInfo = (PartInfo)(CommonBasePart)part;
            using var mirroredParts = TempHashSet<Part>.Alloc();
            // Seeding the set with the part itself stops a part that maps onto itself from being
            // yielded; with noDuplicates false the set starts empty, so such a part comes back.
            if (noDuplicates)
            {
                mirroredParts.Add(part);
            }
            if ((Settings.CrewMirrorAxis & MirrorAxis.Vertical) != 0)
            {
                var pI = partInfo.MirrorX(ship.Metadata.GetBuildCenterlineX());
                // The part's IgnoreRotationForMirroredSelection rule is passed to the lookup.
                var mPart = pI.GetPart(ship, part.Rules.IgnoreRotationForMirroredSelection);
                if (mPart != null && !mirroredParts.Contains(mPart) &&
                    (condition == null || condition(mPart)) &&
                    !(excludeSelected && _selectedParts.Contains(mPart)) &&
                    (onlyMirror == null || onlyMirror == MirrorAxis.Vertical))
                {
                    yield return mPart;
                    if (noDuplicates)
                    {
                        mirroredParts.Add(mPart);
                    }
                }
                if ((Settings.CrewMirrorAxis & MirrorAxis.Horizontal) != 0)
                {
                    // The diagonal reflection starts from the vertical result pI, not from the
                    // original part.
                    var p2I = pI.MirrorY(ship.Metadata.GetBuildCenterlineY());
                    var m2Part = p2I.GetPart(ship, part.Rules.IgnoreRotationForMirroredSelection);
                    if (m2Part != null && !mirroredParts.Contains(m2Part) &&
                        (condition == null || condition(m2Part)) &&
                        !(excludeSelected && _selectedParts.Contains(m2Part)) &&
                        (onlyMirror == null || onlyMirror == MirrorAxis.Both))
                    {
                        yield return m2Part;
                        if (noDuplicates)
                        {
                            mirroredParts.Add(m2Part);
                        }
                    }
                }
            }
            if ((Settings.CrewMirrorAxis & MirrorAxis.Horizontal) != 0)
            {
                var pI = partInfo.MirrorY(ship.Metadata.GetBuildCenterlineY());
                var mPart = pI.GetPart(ship, part.Rules.IgnoreRotationForMirroredSelection);
                if (mPart != null && !mirroredParts.Contains(mPart) &&
                    (condition == null || condition(mPart)) &&
                    !(excludeSelected && _selectedParts.Contains(mPart)) &&
                    (onlyMirror == null || onlyMirror == MirrorAxis.Horizontal))
                {
                    // The horizontal result is not added to the set because no check follows it.
                    yield return mPart;
                }
            }
        }

        private Part GetTargetPartUnderCursor(Ship ship)
        {
            // Looks up the part under the mouse in world space and returns it only if some
            // selected part or one of its unselected mirrors can target it.
            var target = ship.Parts.GetPartUnderWorldPoint(Sim.WorldMouseLoc);
            if (target == null || !IsPartTargetable(target)) return null;
            return target;
        }

        private bool IsPartTargetable(Part target)
        {
            foreach (var source in _selectedParts)
            {
                if (IsPartTargetableBy(source, target))
                {
                    return true;
                }
                // Mirrors of a selected part count as sources too, so a target on the far side of
                // a centerline can be reached.
                foreach (var mirroredSelectedPart in GetMirroredParts(
                    target.Ship, source, excludeSelected: true))
                {
                    if (IsPartTargetableBy(mirroredSelectedPart, target))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool IsPartTargetableBy(Part source, Part target)
        {
            bool _IsCrewSourceTargetable()
                => target.Rules.CanBeCrewSourceTarget && CrewSource.GetOnPart(source) != null;
            bool _HasCompatibleSupplyTarget()
            {
                // A null list means the target accepts supply for no type.
                if (target.Rules.CanBeAmmoSupplierTargetForTypes == null) return false;
                foreach (var consumerType in target.Rules.CanBeAmmoSupplierTargetForTypes)
                {
                    if (!source.Rules.CanBeAmmoSupplierForType(consumerType)) continue;
                    if (AmmoConsumer.GetAllOfTypeOnPart(consumerType, target).Any())
                    {
                        return true;
                    }
                }
                return false;
            }
            // A part never targets itself. Otherwise a part with crew can target a part that
            // accepts crew-source targets, or an ammo supplier can target a part holding at least
            // one consumer of a type both sides support.
            return source != target && (_IsCrewSourceTargetable() || _HasCompatibleSupplyTarget());
        }

        private static bool IsPartSelectable(Part part)
        {
            // A part is selectable when it carries a crew source or has ammo supply types.
            return CrewSource.GetOnPart(part) != null || part.Rules.CanBeAmmoSupplierForTypes != null;
        }

        internal static void GetTargetParts(
            IEnumerable<Part> potentialTargetors,
            HashSet<Part> targetedParts, HashSet<Part> targetSourceParts,
            HashSet<(Part source, Part target)> targetLines)
        {
            // For each candidate source, adds its crew targets and the consumer parts it supplies
            // into the three sets. The sets keep duplicates out, so a target reached by both crew
            // and supply is stored once per pair. Callers here pass freshly allocated sets.
            foreach (var sourcePart in potentialTargetors)
            {
                var crewSource = CrewSource.GetOnPart(sourcePart);
                if (crewSource?.TargetedParts != null)
                {
                    foreach (var target in crewSource.TargetedParts)
                    {
                        targetedParts.Add(target);
                        targetSourceParts.Add(sourcePart);
                        targetLines.Add((sourcePart, target));
                    }
                }
                // Supply targets are fetched for every candidate, whether or not it has crew.
                using var supplierPartTargets = TempList<AmmoConsumer>.Alloc();
                AmmoConsumer.GetSupplierTargets(sourcePart, supplierPartTargets);
                foreach (var supplierPartTarget in supplierPartTargets)
                {
                    targetedParts.Add(supplierPartTarget.Part);
                    targetSourceParts.Add(sourcePart);
                    targetLines.Add((sourcePart, supplierPartTarget.Part));
                }
            }
        }

        internal static bool IsPartTargetingPart(Part source, Part target)
        {
            // Checks crew targeting first, then supply targets, and returns true on the first
            // match.
            var crewSource = CrewSource.GetOnPart(source);
            if (crewSource != null)
            {
                if (crewSource.IsTargetingPart(target)) return true;
            }
            if (source.Rules.CanBeAmmoSupplierForTypes != null)
            {
                using (var targets = TempList<AmmoConsumer>.Alloc())
                {
                    AmmoConsumer.GetSupplierTargets(source, targets);
                    if (targets.Any(t => t.Part == target)) return true;
                }
            }
            return false;
        }

        internal static IEnumerable<Part> GetSupplierTargetsByFlags(Part source)
        {
            // Yields crew targets, then supply targets; a part in both is yielded twice, which the
            // HashSet in IsAllWithNewTargets absorbs.
            var crewSource = CrewSource.GetOnPart(source);
            if (crewSource?.TargetedParts != null)
            {
                foreach (var targetedPart in crewSource.TargetedParts)
                {
                    yield return targetedPart;
                }
            }
            if (source.Rules.CanBeAmmoSupplierForTypes == null)
            {
                yield break;
            }
            // The temporary list is released when the enumeration completes or its enumerator is
            // disposed.
            using var supplierTargets = TempList<AmmoConsumer>.Alloc();
            AmmoConsumer.GetSupplierTargets(source, supplierTargets);
            foreach (var target in supplierTargets)
            {
                yield return target.Part;
            }
        }
    }
}
