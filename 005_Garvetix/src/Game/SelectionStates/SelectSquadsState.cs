/*
 * Runs the crew-squad selection mode for the single selected ship, where a squad is a CrewSource
 * that lives on a part and has crewmen assigned to it. A finished drag rectangle puts squads into
 * _selectedSquads, using either the parts it covers or the crewmen it touches. Clicking a part
 * that has jobs then adds or removes that part as a target of the selected squads. When crew
 * mirroring is on, the same action also applies to squads and parts reflected across the ship's
 * build centerlines. DrawOverlay and Input both call CullSelectedSquads first, so the selection
 * never holds squads from a ship that is no longer the single selected one. Target changes are
 * bundled in a RoleUpdateInfo, recorded in the ship's role history and queued as multiplayer
 * input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using FarseerPhysics.Common;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Math;
using Halfling.Pooling;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Localization;

namespace Garvetix.Game.SelectionStates
{
    /// <summary>
    /// Keeps the player's selected squads and turns cursor commands on job parts into role updates
    /// that add or remove targets, with optional mirroring.
    /// </summary>
    internal class SelectSquadsState : BaseCrewState
    {
        /// <summary>
        /// Returns the live backing set, so a caller sees later culls and clears as they happen.
        /// </summary>
        public IReadOnlyCollection<CrewSource> SelectedSquads
        {
            get
            {
                return _selectedSquads;
            }
        }

        /// <summary>
        /// Yields each selected squad, then its mirrors that are not already selected. Different
        /// selected squads can share a mirror, so this enumeration can repeat a squad.
        /// </summary>
        public IEnumerable<CrewSource> ActionableSquads
        {
            get
            {
                foreach (CrewSource selectedSquad in _selectedSquads)
                {
                    yield return selectedSquad;
                    foreach (CrewSource squad in GetMirroredSquads(selectedSquad, true, true))
                    {
                        yield return squad;
                    }
                }
            }
        }

        public SelectSquadsState(GameRoot game)
            : base(game)
        {
        }

        /// <summary>
        /// Leaving the state drops the whole selection, so re-entering starts empty.
        /// </summary>
        public override void OnDeselected()
        {
            this._selectedSquads.Clear();
        }

        /// <summary>
        /// Adds a squad only when every crewman assigned to it is in the other state's crew
        /// selection. A squad with only some of its crew selected is skipped. A squad met through
        /// several of its crewmen is stored once, because the backing collection is a set.
        /// </summary>
        public void CopySelectionFrom(SelectCrewState crew)
        {
            if (crew == null)
            {
                throw new ArgumentNullException("crew");
            }
            foreach (Crewman crewman in crew.SelectedCrew)
            {
                CrewSource crewSource = crewman.CrewSource;
                if (crewSource != null)
                {
                    if (crewSource.AssignedCrew.All((Crewman c2) => crew.SelectedCrew.Contains(c2)))
                    {
                        this._selectedSquads.Add(crewSource);
                    }
                }
            }
            // Removes squads on ships other than the current single selected ship, which the
            // copied crew may belong to.
            this.CullSelectedSquads();
        }

        /// <summary>
        /// Draws in two passes, both in ship-local space: first the tentative squads under the drag
        /// rectangle that are not yet selected, then the committed selection. After that it draws
        /// the cursor hint for assigning a target or naming a role.
        /// </summary>
        public override void DrawOverlay()
        {
            // Culls first, so nothing is drawn for squads from a previously selected ship.
            this.CullSelectedSquads();
            Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
            if (singleSelectedShip == null)
            {
                return;
            }
            Color currentPlayerColor = Settings.GetCurrentPlayerColor();
            using (TempHashSet<CrewSource> tentativeSquads = TempHashSet<CrewSource>.Alloc())
            {
                using (TempHashSet<CrewSource> decoratedSquads = TempHashSet<CrewSource>.Alloc())
                {
                    // decoratedSquads keeps only the squads that the rectangle hits directly,
                    // taken before mirrors are added. The nine-slice choice below uses it to tell
                    // direct hits from mirrored squads.
                    this.GetSquadsToSelect(singleSelectedShip, tentativeSquads);
                    decoratedSquads.AddRange(tentativeSquads);
                    if (Settings.CrewMirrorEnabled)
                    {
                        // Enumerates a copy because tentativeSquads gains mirrors inside the loop,
                        // and changing a HashSet while enumerating it throws.
                        using (TempList<CrewSource> sourcesList = TempList<CrewSource>.Alloc(tentativeSquads))
                        {
                            foreach (CrewSource source in sourcesList)
                            {
                                foreach (CrewSource mirroredSource in this.GetMirroredSquads(source, false, true, default(MirrorAxis?)))
                                {
                                    tentativeSquads.Add(mirroredSource);
                                }
                            }
                        }
                    }
                    // Multiplies in the ship's world transform, so part rects and crew locations
                    // can be drawn in ship-local coordinates.
                    using (App.Graphics.PushTransformMultiply(singleSelectedShip.WorldTransform))
                    {
                        foreach (CrewSource squad in tentativeSquads)
                        {
                            // Already-selected squads are skipped here because the selected pass
                            // draws them with the selected styles.
                            if (!this._selectedSquads.Contains(squad))
                            {
                                foreach (Crewman c in squad.AssignedCrew)
                                {
                                    // The circle uses the same radius as the crew hit test in
                                    // GetSquadsToSelect, so the line starts at the edge of the
                                    // area that selects the crewman.
                                    Circle circle = new Circle(c.VisualLocation, Rules.CrewSelectionRadius);
                                    this.DrawLine(circle, squad.Part.Rect, Rules.TentativeSquadLine, 0f);
                                    this.DrawCrewCircle(c, Rules.SquadCrewTentativeCircle, Color.White);
                                }
                            }
                        }
                        // Targets are collected in a set, so a part targeted by several squads
                        // gets one highlight while every squad still draws its own line to it.
                        using (TempHashSet<Part> targetedParts = TempHashSet<Part>.Alloc())
                        {
                            foreach (CrewSource squad2 in tentativeSquads)
                            {
                                if (!this._selectedSquads.Contains(squad2) && squad2.TargetedJobs != null)
                                {
                                    foreach (Job job in squad2.TargetedJobs)
                                    {
                                        targetedParts.Add(job.Part);
                                        this.DrawLine(squad2.Part.Rect, job.Part.Rect, Rules.TentativeSquadTargetLine, Rules.SquadTargetLineUSpeed);
                                    }
                                }
                            }
                            foreach (Part targetedPart in targetedParts)
                            {
                                this.DrawRect(targetedPart.Rect, Rules.TentativeSquadTargetNineSlice, Color.White);
                            }
                        }
                        foreach (CrewSource squad3 in tentativeSquads)
                        {
                            if (!this._selectedSquads.Contains(squad3))
                            {
                                // Direct hits get the tentative nine-slice and squads added only
                                // as mirrors get the mirrored variant, both tinted with the
                                // player's color.
                                this.DrawRect(squad3.Part.Rect, (decoratedSquads.Contains(squad3) ? Rules.TentativeSquadNineSlice : Rules.TentativeMirroredSquadNineSlice), currentPlayerColor);
                            }
                        }
                    }
                    using (App.Graphics.PushTransformMultiply(singleSelectedShip.WorldTransform))
                    {
                        // Builds a flat list of each selected squad followed by its mirrors,
                        // including mirrors that are selected themselves, so the three loops below
                        // walk one list.
                        using (TempList<CrewSource> sourcesList2 = TempList<CrewSource>.Alloc())
                        {
                            foreach (CrewSource source2 in this._selectedSquads)
                            {
                                sourcesList2.Add(source2);
                                foreach (CrewSource mirroredSource2 in this.GetMirroredSquads(source2, false, true, default(MirrorAxis?)))
                                {
                                    sourcesList2.Add(mirroredSource2);
                                }
                            }
                            foreach (CrewSource squad4 in sourcesList2)
                            {
                                foreach (Crewman c2 in squad4.AssignedCrew)
                                {
                                    Circle circle2 = new Circle(c2.VisualLocation, Rules.CrewSelectionRadius);
                                    this.DrawLine(circle2, squad4.Part.Rect, Rules.SelectedSquadLine, 0f);
                                    this.DrawCrewCircle(c2, Rules.SquadCrewSelectedCircle, Color.White);
                                }
                            }
                            // Same dedup as the tentative pass: one highlight per targeted part,
                            // one line per squad and target.
                            using (TempHashSet<Part> targetedParts2 = TempHashSet<Part>.Alloc())
                            {
                                foreach (CrewSource squad5 in sourcesList2)
                                {
                                    if (squad5.TargetedJobs != null)
                                    {
                                        foreach (Job job2 in squad5.TargetedJobs)
                                        {
                                            targetedParts2.Add(job2.Part);
                                            this.DrawLine(squad5.Part.Rect, job2.Part.Rect, Rules.SelectedSquadTargetLine, Rules.SquadTargetLineUSpeed);
                                        }
                                    }
                                }
                                foreach (Part targetedPart2 in targetedParts2)
                                {
                                    this.DrawRect(targetedPart2.Rect, Rules.SelectedSquadTargetNineSlice, Color.White);
                                }
                            }
                            foreach (CrewSource squad6 in sourcesList2)
                            {
                                // Squads in the selection get the selected nine-slice, and squads
                                // present only as mirrors get the mirrored variant.
                                this.DrawRect(squad6.Part.Rect, (this._selectedSquads.Contains(squad6) ? Rules.SelectedSquadNineSlice : Rules.SelectedMirroredSquadNineSlice), currentPlayerColor);
                            }
                        }
                    }
                    // The assign-target hint needs a non-empty selection and a part under the
                    // cursor that has jobs. Otherwise, if every tentative squad has the same role
                    // as the first one, that role's name is shown, passed through EscapeForXml. An
                    // empty tentative set shows no text.
                    Part jobTargetPart;
                    if (this.SelectedSquads.Count > 0 && (jobTargetPart = this.GetJobPartUnderCursor(singleSelectedShip)) != null)
                    {
                        using (TempList<Part> partsList = TempList<Part>.Alloc())
                        {
                            partsList.Add(jobTargetPart);
                            // Highlights the part under the cursor and the mirrored parts that
                            // have jobs, matching the parts a command click would target.
                            foreach (Part mirroredJobPart in Garvetix.Game.SelectionStates.SelectSquadsState.GetMirroredJobParts(singleSelectedShip, jobTargetPart, true, default(MirrorAxis?)))
                            {
                                partsList.Add(mirroredJobPart);
                            }
                            using (App.Graphics.PushTransformMultiply(singleSelectedShip.WorldTransform))
                            {
                                foreach (Part part in partsList)
                                {
                                    this.DrawRect(part.Rect, Rules.SquadTentativeTargetNineSlice, Color.White);
                                }
                            }
                        }
                        this.DrawTextUnderCursor(Strings.GetText("CrewBox/AssignTarget"));
                    }
                    else if (tentativeSquads.Count > 0 && tentativeSquads.All((CrewSource s) => s.Role == tentativeSquads.First<CrewSource>().Role))
                    {
                        this.DrawTextUnderCursor(StringTools.EscapeForXml(tentativeSquads.First<CrewSource>().Role.Name));
                    }
                }
            }
            // The base overlay is drawn last, after every ship transform has been popped.
            base.DrawOverlay();
        }

        /// <summary>
        /// Handles input only while exactly one ship is selected. The base input is skipped
        /// otherwise, and so are the cursor, select-all and targeting.
        /// </summary>
        public override void Input()
        {
            this.CullSelectedSquads();
            Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
            if (singleSelectedShip == null)
            {
                return;
            }
            base.Input();
            App.Window.Cursors.CurrentCursor = Rules.SquadsCursor;
            // Select-all adds every squad on the ship. The sound plays only when AddRange reports
            // at least one squad that was not already selected.
            if ((bool)(InputButton)Inputs.Crew.SelectAll && this._selectedSquads.AddRange(CrewSource.GetAllOnShip(singleSelectedShip)) > 0)
            {
                App.Audio.Play(Rules.SquadSelectSound, AudioGroups.Interface, false);
            }
            // Runs after the squad cursor is set, so hovering a job part with a selection can
            // replace it with the targeting cursor.
            this.InputSquadTargets(singleSelectedShip);
        }

        /// <summary>
        /// Keeps only squads whose Ship is the current single selected ship. With no single
        /// selected ship, it empties the selection.
        /// </summary>
        public void CullSelectedSquads()
        {
            Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
            if (ship != null)
            {
                this._selectedSquads.RemoveWhere((CrewSource source) => source.Ship != ship);
                return;
            }
            this._selectedSquads.Clear();
        }

        /// <summary>
        /// On a command press over a job part, chooses between a remove update and an add update
        /// for all pairs of source and target, including mirrored pairs. Then it records the
        /// update, sends it and marks the ship as changed.
        /// </summary>
        private void InputSquadTargets(Ship ship)
        {
            if (this.SelectedSquads.Count <= 0)
            {
                return;
            }
            // Without a part that has jobs under the cursor, neither the targeting cursor nor a
            // command applies.
            Part part = this.GetJobPartUnderCursor(ship);
            if (part == null)
            {
                return;
            }
            App.Window.Cursors.CurrentCursor = Rules.TargetSquadCursor;
            if (Inputs.Game.Command.WasPressed)
            {
                // With append held, the click removes when every pair is already targeted. Without
                // append, it removes only when the pairs cover exactly each source's current
                // targets. Example: squad A targets {P, Q} and the click is on P, so Q is left
                // over and the click adds. If A targets only {P}, the same click removes P.
                bool flag = (bool)(InputButton)Inputs.Game.AppendSelection;
                if (flag ? this.ConvertToRemoveCommand(ship, part) : this.ShouldConvertToRemoveCommand(ship, part))
                {
                    // Each removal goes into one RoleUpdateInfo, which is registered in the ship's
                    // role history and queued for multiplayer as a single update.
                    using (RoleUpdateInfo roleUpdateInfo = RoleUpdateInfo.Alloc(ship))
                    {
                        foreach (ValueTuple<CrewSource, Part> valueTuple in this.GetSelectedSourcesAndTargetsByArg(ship, part))
                        {
                            CrewSource item = valueTuple.Item1;
                            Part item2 = valueTuple.Item2;
                            roleUpdateInfo.RemoveCrewSourceTarget(item, item2);
                        }
                        ship.RoleHistory.RegisterUpdate(roleUpdateInfo);
                        this.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(roleUpdateInfo));
                        ship.Metadata.HasUnsavedChanges = true;
                    }
                }
                else
                {
                    using (RoleUpdateInfo roleUpdateInfo2 = RoleUpdateInfo.Alloc(ship))
                    {
                        using (TempHashSet<CrewSource> addSources = TempHashSet<CrewSource>.Alloc())
                        {
                            foreach (ValueTuple<CrewSource, Part> valueTuple2 in this.GetSelectedSourcesAndTargetsByArg(ship, part))
                            {
                                CrewSource item3 = valueTuple2.Item1;
                                Part item4 = valueTuple2.Item2;
                                // The third argument is false only for the first pair of a source
                                // when append is not held. It is true for every pair when append
                                // is held, and for any later pair of a source that was already
                                // seen, since HashSet.Add returns false for a repeat.
                                roleUpdateInfo2.AddCrewSourceTarget(item3, item4, flag || !addSources.Add(item3));
                            }
                            // Recorded, sent and marked unsaved the same way as the remove branch.
                            ship.RoleHistory.RegisterUpdate(roleUpdateInfo2);
                            this.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(roleUpdateInfo2));
                            ship.Metadata.HasUnsavedChanges = true;
                        }
                    }
                }
                // Plays for both removal and addition once a command press over a job part is
                // handled.
                App.Audio.Play(Rules.AssignToSquadSound, AudioGroups.Interface, false);
            }
        }

        /// <summary>
        /// Commits the drag rectangle to the selection. Append toggles or adds, and a plain drag
        /// replaces. The sound plays only when squads were actually added.
        /// </summary>
        protected override void OnSelectionFinished()
        {
            Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
            if (singleSelectedShip == null)
            {
                return;
            }
            bool selectionChanged = false;
            using (TempHashSet<CrewSource> squads = TempHashSet<CrewSource>.Alloc())
            {
                this.GetSquadsToSelect(singleSelectedShip, squads);
                // When the same-type modifier is released, the selection grows to every squad on
                // the ship whose role matches a role among the squads hit.
                if (((InputButton)Inputs.Game.SelectSameTypedParts).WasReleased)
                {
                    using (TempHashSet<Role> roles = TempHashSet<Role>.Alloc(squads.Select((CrewSource s) => s.Role)))
                    {
                        squads.AddRange(from s in CrewSource.GetAllOnShip(singleSelectedShip)
                                        where roles.Contains(s.Role)
                                        select s);
                    }
                }
                if ((bool)(InputButton)Inputs.Game.AppendSelection)
                {
                    // Appending a single squad that is already selected removes it from the
                    // selection. selectionChanged stays false, so no sound plays.
                    if (squads.Count == 1 && this._selectedSquads.Contains(squads.First<CrewSource>()))
                    {
                        this._selectedSquads.Remove(squads.First<CrewSource>());
                    }
                    else if (this._selectedSquads.AddRange(squads) > 0)
                    {
                        selectionChanged = true;
                    }
                }
                else
                {
                    // A plain drag clears first. A drag that hits nothing leaves the selection
                    // empty and plays no sound.
                    this._selectedSquads.Clear();
                    if (this._selectedSquads.AddRange(squads) > 0)
                    {
                        selectionChanged = true;
                    }
                }
                if (selectionChanged)
                {
                    App.Audio.Play(Rules.SquadSelectSound, AudioGroups.Interface, false);
                }
            }
        }

        /// <summary>
        /// Fills squads from the inherited selection rectangle: the squads on parts it covers, or,
        /// if there are none, the squads of crewmen whose selection circle it touches. A null
        /// rectangle adds nothing.
        /// </summary>
        private void GetSquadsToSelect(Ship ship, HashSet<CrewSource> squads)
        {
            if (this._frSelectionRect == null)
            {
                return;
            }
            // Regularize is applied before both searches, and the same regularized rect is used
            // for the circle test.
            RotRect frSelectionRect = this._frSelectionRect.Value.Regularize();
            using (TempList<Part> partsList = TempList<Part>.Alloc())
            {
                ship.Parts.FindIntersectsWithLocalShape<RotRect>(frSelectionRect, partsList);
                foreach (Part part in partsList)
                {
                    CrewSource partCrewSource = CrewSource.GetOnPart(part);
                    if (partCrewSource != null)
                    {
                        squads.Add(partCrewSource);
                    }
                }
            }
            // The crewman search runs only when no part-based squad was found. Squads on parts
            // take priority over crew standing elsewhere.
            if (squads.Count != 0)
            {
                return;
            }
            using (TempList<Part> crewPartsList = TempList<Part>.Alloc())
            {
                // The search area is grown by twice the crew selection radius, so parts holding
                // crewmen whose circles reach into the rectangle are found. The exact circle test
                // below filters them.
                ship.Parts.FindIntersectsWithLocalShape<RotRect>(frSelectionRect.Inflate(Rules.CrewSelectionRadius * 2f, Rules.CrewSelectionRadius * 2f), crewPartsList);
                foreach (Part part2 in crewPartsList)
                {
                    foreach (Crewman crewman in part2.CrewPresent)
                    {
                        Circle circle = new Circle(crewman.VisualLocation, Rules.CrewSelectionRadius);
                        // Crewmen without a CrewSource are ignored.
                        if (frSelectionRect.IntersectsWith(circle))
                        {
                            CrewSource crewman2 = crewman.CrewSource;
                            if (crewman2 != null)
                            {
                                squads.Add(crewman2);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields the squads on the parts that mirror this squad's part across the build
        /// centerlines: X-mirror (Vertical), X then Y (Both), and Y-mirror (Horizontal), in that
        /// order. onlyMirror picks one of these three, and null yields all. excludeSelected drops
        /// squads that are already selected. Nothing is yielded while crew mirroring is off.
        /// </summary>
        protected IEnumerable<CrewSource> GetMirroredSquads(CrewSource squad, bool excludeSelected = false, bool noDuplicates = true, MirrorAxis? onlyMirror = null)
        {
            if (Settings.CrewMirrorEnabled)
            {
                Part part = squad.Part;
                PartInfo pi = (PartInfo)part;
                using (TempHashSet<Part> mirroredParts = TempHashSet<Part>.Alloc())
                {
                    // Seeding the set with the source part stops a part that mirrors onto itself,
                    // such as one on a centerline, from yielding its own squad. With noDuplicates
                    // false the set stays empty, so a self-mirror is yielded.
                    if (noDuplicates)
                    {
                        mirroredParts.Add(part);
                    }
                    if ((Settings.CrewMirrorAxis & MirrorAxis.Vertical) != 0)
                    {
                        // The X-mirrored PartInfo is resolved back to an actual part on the ship.
                        // A null result means no matching part exists there, and that axis is
                        // skipped.
                        PartInfo piX = pi.MirrorX(part.Ship.Metadata.GetBuildCenterlineX());
                        Part partX = piX.GetPart(part.Ship, part.Rules.IgnoreRotationForMirroredSelection);
                        if (partX != null && !mirroredParts.Contains(partX))
                        {
                            CrewSource crewSourceX = CrewSource.GetOnPart(partX);
                            if (crewSourceX != null)
                            {
                                if (!excludeSelected || !this._selectedSquads.Contains(crewSourceX))
                                {
                                    if (onlyMirror == null || onlyMirror.GetValueOrDefault() == MirrorAxis.Vertical)
                                    {
                                        yield return crewSourceX;
                                    }
                                }
                            }
                            // The X-mirror part is recorded even when its squad is not yielded
                            // because of onlyMirror or excludeSelected. A later mirror landing on
                            // the same part is suppressed in either case.
                            if (noDuplicates)
                            {
                                mirroredParts.Add(partX);
                            }
                        }
                        // The diagonal mirror is computed from the X-mirror, so it exists only
                        // when both axis flags are set. It is yielded for onlyMirror == Both.
                        if ((Settings.CrewMirrorAxis & MirrorAxis.Horizontal) != 0)
                        {
                            PartInfo partInfoXY = piX.MirrorY(part.Ship.Metadata.GetBuildCenterlineY());
                            Part part2 = partInfoXY.GetPart(part.Ship, part.Rules.IgnoreRotationForMirroredSelection);
                            if (part2 != null && !mirroredParts.Contains(part2))
                            {
                                CrewSource crewSourceXY = CrewSource.GetOnPart(part2);
                                if (crewSourceXY != null)
                                {
                                    if (!excludeSelected || !this._selectedSquads.Contains(crewSourceXY))
                                    {
                                        if (onlyMirror == null || onlyMirror.GetValueOrDefault() == MirrorAxis.Both)
                                        {
                                            yield return crewSourceXY;
                                        }
                                    }
                                }
                                if (noDuplicates)
                                {
                                    mirroredParts.Add(part2);
                                }
                            }
                        }
                    }
                    // The Y-mirror starts again from the original part info. It is skipped if it
                    // lands on the source part, the X-mirror or the diagonal already seen.
                    if ((Settings.CrewMirrorAxis & MirrorAxis.Horizontal) != 0)
                    {
                        PartInfo partInfoY = pi.MirrorY(part.Ship.Metadata.GetBuildCenterlineY());
                        Part part3 = partInfoY.GetPart(part.Ship, part.Rules.IgnoreRotationForMirroredSelection);
                        if (part3 != null && !mirroredParts.Contains(part3))
                        {
                            CrewSource crewSourceY = CrewSource.GetOnPart(part3);
                            if (crewSourceY != null)
                            {
                                if (!excludeSelected || !this._selectedSquads.Contains(crewSourceY))
                                {
                                    if (onlyMirror == null || onlyMirror.GetValueOrDefault() == MirrorAxis.Horizontal)
                                    {
                                        yield return crewSourceY;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors a job part across the centerlines in the same order and with the same onlyMirror
        /// meaning as GetMirroredSquads. Each candidate must also have jobs on the ship. Unlike the
        /// squad version, a part is recorded only after it is yielded.
        /// </summary>
        protected static IEnumerable<Part> GetMirroredJobParts(Ship ship, Part part, bool noDuplicates = true, MirrorAxis? onlyMirror = null)
        {
            if (Settings.CrewMirrorEnabled)
            {
                PartInfo pi = (PartInfo)part;
                using (TempHashSet<Part> mirroredParts = TempHashSet<Part>.Alloc())
                {
                    if (noDuplicates)
                    {
                        mirroredParts.Add(part);
                    }
                    if ((Settings.CrewMirrorAxis & MirrorAxis.Vertical) != 0)
                    {
                        PartInfo piX = pi.MirrorX(ship.Metadata.GetBuildCenterlineX());
                        Part partX = piX.GetPart(ship, part.Rules.IgnoreRotationForMirroredSelection);
                        // A mirrored part with no jobs is skipped, so a command never targets a
                        // part the crew cannot work on.
                        if (partX != null && !mirroredParts.Contains(partX) && ship.Jobs.HasJobsForPart(partX))
                        {
                            if (onlyMirror == null || onlyMirror.GetValueOrDefault() == MirrorAxis.Vertical)
                            {
                                yield return partX;
                                if (noDuplicates)
                                {
                                    mirroredParts.Add(partX);
                                }
                            }
                        }
                        if ((Settings.CrewMirrorAxis & MirrorAxis.Horizontal) != 0)
                        {
                            PartInfo partInfoXY = piX.MirrorY(ship.Metadata.GetBuildCenterlineY());
                            Part partXY = partInfoXY.GetPart(ship, part.Rules.IgnoreRotationForMirroredSelection);
                            if (partXY != null && !mirroredParts.Contains(partXY) && ship.Jobs.HasJobsForPart(partXY))
                            {
                                if (onlyMirror == null || onlyMirror.GetValueOrDefault() == MirrorAxis.Both)
                                {
                                    yield return partXY;
                                    if (noDuplicates)
                                    {
                                        mirroredParts.Add(partXY);
                                    }
                                }
                            }
                        }
                    }
                    if ((Settings.CrewMirrorAxis & MirrorAxis.Horizontal) != 0)
                    {
                        PartInfo partInfoY = pi.MirrorY(ship.Metadata.GetBuildCenterlineY());
                        Part part2 = partInfoY.GetPart(ship, part.Rules.IgnoreRotationForMirroredSelection);
                        if (part2 != null && !mirroredParts.Contains(part2) && ship.Jobs.HasJobsForPart(part2))
                        {
                            if (onlyMirror == null || onlyMirror.GetValueOrDefault() == MirrorAxis.Horizontal)
                            {
                                yield return part2;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the part under the world mouse position, using the Normal part rect, only if the
        /// ship has jobs for it. Otherwise it returns null.
        /// </summary>
        private Part GetJobPartUnderCursor(Ship ship)
        {
            Part part = ship.Parts.GetPartUnderWorldPoint(Sim.WorldMouseLoc, PartRectType.Normal);
            if (part != null && ship.Jobs.HasJobsForPart(part))
            {
                return part;
            }
            return null;
        }

        /// <summary>
        /// True only when every source in the pair list already targets its paired part through one
        /// of its TargetedJobs. A source with null TargetedJobs makes it false.
        /// </summary>
        private bool ConvertToRemoveCommand(Ship ship, Part part)
        {
            foreach (ValueTuple<CrewSource, Part> sourceAndTarget in this.GetSelectedSourcesAndTargetsByArg(ship, part))
            {
                CrewSource source = sourceAndTarget.Item1;
                Part target = sourceAndTarget.Item2;
                if (source.TargetedJobs == null || !source.TargetedJobs.Any((Job job) => job.Part == target))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True only when every source already targets its paired part, and the pairs together use
        /// up every part that each source targets. Any leftover target makes it false.
        /// </summary>
        private bool ShouldConvertToRemoveCommand(Ship ship, Part part)
        {
            using (TempDictionary<CrewSource, HashSet<Part>> sourceTargetsDict = TempDictionary<CrewSource, HashSet<Part>>.Alloc())
            {
                foreach (ValueTuple<CrewSource, Part> sourceAndTarget in this.GetSelectedSourcesAndTargetsByArg(ship, part))
                {
                    CrewSource source = sourceAndTarget.Item1;
                    Part target = sourceAndTarget.Item2;
                    HashSet<Part> sourceTargets;
                    if (!sourceTargetsDict.TryGetValue(source, out sourceTargets))
                    {
                        // Each source's targets are snapshotted once, the first time the source
                        // appears, so a source listed in several pairs has all of its pairs
                        // removed from one set.
                        sourceTargetsDict.Add(source, sourceTargets = new HashSet<Part>());
                        if (source.TargetedJobs != null)
                        {
                            foreach (Job targetedJob in source.TargetedJobs)
                            {
                                sourceTargets.Add(targetedJob.Part);
                            }
                        }
                    }
                    // A pair whose target the source does not have means this click adds
                    // something, so removal is ruled out at once.
                    if (source.TargetedJobs == null || source.TargetedJobs.All((Job job) => job.Part != target))
                    {
                        return false;
                    }
                    // Remove also covers the case where two pairs of one source name the same
                    // part, since removing from a HashSet is a no-op once the part is gone.
                    sourceTargets.Remove(target);
                }
                // Sources whose targets were all removed leave empty sets. Example: A targets {P}
                // and the only pair is (A, P), so the set empties and the result is true.
                return sourceTargetsDict.Values.All((HashSet<Part> sourceTargets) => sourceTargets.Count == 0);
            }
        }

        /// <summary>
        /// Pairs every selected squad with the clicked part. Then, for each mirror axis, it pairs
        /// every mirror of a selected squad with the mirror of the clicked part on the same axis.
        /// </summary>
        private IEnumerable<ValueTuple<CrewSource, Part>> GetSelectedSourcesAndTargetsByArg(Ship ship, Part part)
        {
            foreach (CrewSource squad in this.SelectedSquads)
            {
                yield return new ValueTuple<CrewSource, Part>(squad, part);
            }
            // noDuplicates is false on both sides, so a part or squad that mirrors onto itself
            // still forms a pair. A selected squad can pair with itself for a mirrored target.
            foreach (Part mirroredPart2 in GetMirroredJobParts(ship, part, false, new MirrorAxis?(MirrorAxis.Vertical)))
            {
                foreach (CrewSource squad2 in this.SelectedSquads)
                {
                    foreach (CrewSource mirroredSquad2 in this.GetMirroredSquads(squad2, false, false, new MirrorAxis?(MirrorAxis.Vertical)))
                    {
                        yield return new ValueTuple<CrewSource, Part>(mirroredSquad2, mirroredPart2);
                    }
                }
            }
            // Horizontal pairs are built the same way, from the Y-mirrors of the clicked part and
            // the squads.
            foreach (Part mirroredPart3 in GetMirroredJobParts(ship, part, false, new MirrorAxis?(MirrorAxis.Horizontal)))
            {
                foreach (CrewSource squad3 in this.SelectedSquads)
                {
                    foreach (CrewSource mirroredSquad3 in this.GetMirroredSquads(squad3, false, false, new MirrorAxis?(MirrorAxis.Horizontal)))
                    {
                        yield return new ValueTuple<CrewSource, Part>(mirroredSquad3, mirroredPart3);
                    }
                }
            }
            // Diagonal pairs appear only when both axis flags are set, because both mirror methods
            // compute Both from the X-mirror.
            foreach (Part mirroredPart4 in GetMirroredJobParts(ship, part, false, new MirrorAxis?(MirrorAxis.Both)))
            {
                foreach (CrewSource squad4 in this.SelectedSquads)
                {
                    foreach (CrewSource mirroredSquad4 in this.GetMirroredSquads(squad4, false, false, new MirrorAxis?(MirrorAxis.Both)))
                    {
                        yield return new ValueTuple<CrewSource, Part>(mirroredSquad4, mirroredPart4);
                    }
                }
            }
        }

        /// <summary>
        /// The committed selection. It is a set, so repeated additions collapse, and AddRange's
        /// return value tells callers whether anything new was added.
        /// </summary>
        private readonly HashSet<CrewSource> _selectedSquads = new HashSet<CrewSource>();
    }
}
