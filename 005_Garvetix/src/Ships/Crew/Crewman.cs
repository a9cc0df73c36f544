/*
 * Models one crew member as a ship component. It holds a ship-space location and rotation, a role,
 * a job, a destination, a path and carried ammo, and it derives its body, skin and hair from one
 * packed appearance seed. The crew manager drives it through the explicit ICrewmanMembers members:
 * UpdateJob picks or adjusts the destination, UpdatePostMovement applies a movement result and
 * handles deferred flags, and UpdateQuadsAsync rebuilds render quads. Any visible change sets the
 * UpdateQuads flag, and the renderer later calls RefreshGeometry. Attaching allocates a block of
 * crew quads; detaching releases it along with the part, door and crew source ties.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Roles;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Logging;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Crew
{
    [TrackMultipleReferences]
    internal partial class Crewman : ShipComponent, CrewManager.ICrewmanMembers, Job.ICrewmanMembers, CrewSource.ICrewmanMembers, IGenericSerializable, IGeometryRefreshable
    {
        /// <summary>
        /// Sim-clock time at which the current animation cycle is taken to have started.
        /// UpdateAnimation moves it back so the cycle phase carries over when the animation
        /// changes.
        /// </summary>
        private float _curAnimStartTime;
        /// <summary>
        /// Start point of the lerp used by InterpolatedLocation and ImplicitLocation; Location is
        /// the end point.
        /// </summary>
        private Vector2 _prevLoc;
        /// <summary>
        /// Start point of the rotation lerp. SetRotation sets it to the old rotation when lerping,
        /// or to the new value so there is nothing to interpolate.
        /// </summary>
        private Direction _prevRot;
        /// <summary>
        /// Index of this crewman's first entry in the renderer's dynamic crew quad list. It comes
        /// from AllocCrewQuads and is replaced through OnNewQuadsStartIndex.
        /// </summary>
        private int _quadsStartIndex;
        /// <summary>
        /// May refer to a path now owned by another crewman, so HasPath checks the owner and not
        /// just null.
        /// </summary>
        private CrewPath _path;
        /// <summary>
        /// Pending work bits. UpdateQuads and UpdateStaticQuads wait for a quad rebuild; the other
        /// three are consumed in UpdatePostMovement.
        /// </summary>
        private UpdateFlags _updateFlags;
        private Vector2 p_location;
        private Direction p_rotation;
        private Vector2? p_overrideApparentLocation;
        private Direction? p_overrideApparentRotation;
        private Part p_currentPart;
        private Door p_currentHeldDoor;
        private CarriedAmmo p_carriedAmmo;
        private int p_roleID;
        private Destination p_destination;
        /// <summary>
        /// Idle at speed 1 is exactly what UpdateAnimation picks for an unmoving, unloaded, jobless
        /// crewman, so the constructor's first call changes nothing.
        /// </summary>
        private CrewmanAnimation _curAnim = CrewmanAnimation.Idle;
        private float _curAnimSpeed = 1f;

        /// <summary>
        /// SetRotation and SetRole get false for geometry queueing because no ship is attached yet.
        /// A non-lerped SetRotation also makes _prevRot equal the start rotation.
        /// </summary>
        public Crewman(Vector2 loc, Direction rot, int roleID, uint appearanceSeed)
        {
            AppearanceSeed = appearanceSeed;
            UpdateAnimation(0f);
            SetLocation(loc, false, false, false);
            SetRotation(rot, false, false);
            SetRole(roleID, false);
        }

        /// <summary>
        /// Reads the four constructor values under the same path names WriteTo uses; RoleID and
        /// AppearanceSeed default to 0 when absent. The instance is then tracked under the reader's
        /// source key inside a serial operation before the remaining members are read by
        /// reflection.
        /// </summary>
        [GenericConstructor]
        protected Crewman(GenericSerialReader reader)
            : this(reader.ReadFromPath<Vector2>("Location", default, null, null),
                   reader.ReadFromPath<Direction>("Rotation", default, null, null),
                   reader.ReadOptionalFromPath<int>("RoleID", 0, default, null, null),
                   reader.ReadOptionalFromPath<uint>("AppearanceSeed", 0u, default, null, null))
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            using (SerialState state = SerialState.BeginOperation())
            {
                state.TrackObject(reader.SourceKey, this);
                reader.ReflectiveRead(this, false, null, null);
            }
        }

        /// <summary>
        /// Written only through CrewManager.ICrewmanMembers. It breaks ties in UpdateTimeComparer
        /// and is part of the integrity hash.
        /// </summary>
        public int SequenceID { get; private set; }

        int CrewManager.ICrewmanMembers.SequenceID
        {
            get { return SequenceID; }
            set { SequenceID = value; }
        }

        public uint AppearanceSeed { get; set; }

        /// <summary>
        /// AppearanceSeed packs three 8-bit seeds: bits 0–7 for body, 8–15 for skin and 16–23 for
        /// hair. For example, 0x00020105 gives body seed 5, skin seed 1 and hair seed 2; with 3
        /// body types, BodyTypeIndex is 5 % 3 = 2.
        /// </summary>
        public uint BodyTypeSeed
        {
            get { return AppearanceSeed & 255u; }
        }

        public uint BodyTypeIndex
        {
            get { return BodyTypeSeed % (uint)Rules.BodyTypes.Length; }
        }

        public uint SkinColorSeed
        {
            get { return (AppearanceSeed >> 8) & 255u; }
        }

        /// <summary>
        /// Skin and hair palettes belong to each body type, so these indices depend on
        /// BodyTypeIndex and change when it changes.
        /// </summary>
        public uint SkinColorIndex
        {
            get { return SkinColorSeed % (uint)Rules.BodyTypes[(int)BodyTypeIndex].SkinColors.Length; }
        }

        public uint HairColorSeed
        {
            get { return (AppearanceSeed >> 16) & 255u; }
        }

        public uint HairColorIndex
        {
            get { return HairColorSeed % (uint)Rules.BodyTypes[(int)BodyTypeIndex].HairColors.Length; }
        }

        public CrewRules Rules
        {
            get { return GameApp.Rules.Crew; }
        }

        public Vector2 Location
        {
            get { return p_location; }
        }

        /// <summary>
        /// Needs an attached Ship, as do all World*, Interpolated* and CurrentCell members.
        /// </summary>
        public Vector2 WorldLocation
        {
            get { return Ship.TransformPointToWorld(Location); }
        }

        public Direction Rotation
        {
            get { return p_rotation; }
        }

        public Direction WorldRotation
        {
            get { return Ship.TransformRotationToWorld(Rotation); }
        }

        public Vector2? OverrideApparentLocation
        {
            get { return p_overrideApparentLocation; }
        }

        public Direction? OverrideApparentRotation
        {
            get { return p_overrideApparentRotation; }
            // Only dynamic quads are flagged. Geometry refresh is queued only while attached;
            // before that the flag just waits.
            set
            {
                if (value != p_overrideApparentRotation)
                {
                    p_overrideApparentRotation = value;
                    SetNeedsUpdateQuads(false, Ship != null);
                }
            }
        }

        public IntVector2 CurrentCell
        {
            get { return Ship.GetCellFromShipLoc(Location); }
        }

        /// <summary>
        /// Tells the old part the crewman left before telling the new part it entered. A null on
        /// either side is skipped, so assigning null only notifies the old part.
        /// </summary>
        public Part CurrentPart
        {
            get { return p_currentPart; }
            private set
            {
                if (p_currentPart != value)
                {
                    ((IPartMembers)p_currentPart)?.OnCrewmanLeft(this);
                    p_currentPart = value;
                    ((IPartMembers)p_currentPart)?.OnCrewmanEntered(this);
                }
            }
        }

        public Door CurrentHeldDoor
        {
            get { return p_currentHeldDoor; }
            // Holding a door keeps it open: switching closes the old door and opens the new one,
            // and setting null only closes.
            private set
            {
                if (p_currentHeldDoor != value)
                {
                    p_currentHeldDoor?.Close();
                    p_currentHeldDoor = value;
                    p_currentHeldDoor?.Open();
                }
            }
        }

        public TravelDirection TravelDirection { get; private set; }

        public Job Job { get; private set; }

        /// <summary>
        /// Stored under the alias "CarriedAmmo2" and optional when reading.
        /// </summary>
        [Serialize(Optional = true, Alias = "CarriedAmmo2")]
        public CarriedAmmo CarriedAmmo
        {
            get { return p_carriedAmmo; }
            set
            {
                // Only positive quantities are clamped to the ammo type's MaxCarried, e.g. 7 with
                // MaxCarried 4 becomes 4. A zero quantity skips the rules lookup.
                if (value.Quantity > 0)
                {
                    AmmoRules ammoRules = GameApp.Rules.GetAmmoRules(value.Type);
                    value.Quantity = Mathx.Clamp(value.Quantity, 0, ammoRules.MaxCarried);
                }
                if (value != p_carriedAmmo)
                {
                    p_carriedAmmo = value;
                    SetNeedsUpdateQuads(true, true);
                }
            }
        }

        /// <summary>
        /// NaN until the crew manager schedules the crewman. Each step covers one crew-time unit
        /// ending here, as ImplicitLocation and RefreshGeometry assume.
        /// </summary>
        public double NextUpdateAt { get; private set; } = double.NaN;

        double CrewManager.ICrewmanMembers.NextUpdateAt
        {
            get { return NextUpdateAt; }
            set { NextUpdateAt = value; }
        }

        [Serialize(Optional = true)]
        public IntVector2 CrewSourceLoc { get; private set; } = new IntVector2(int.MinValue, int.MinValue);

        IntVector2 CrewSource.ICrewmanMembers.CrewSourceLoc
        {
            set { CrewSourceLoc = value; }
        }

        public CrewSource CrewSource { get; private set; }

        CrewSource CrewSource.ICrewmanMembers.CrewSource
        {
            set { CrewSource = value; }
        }

        /// <summary>
        /// True only when a source is assigned and its part has a contiguous path to the part the
        /// crewman stands on.
        /// </summary>
        public bool HasReachableCrewSource
        {
            get
            {
                CrewSource source = CrewSource;
                return source != null && source.Part.IsPathContiguousWith(CurrentPart);
            }
        }

        public int RoleID
        {
            get { return p_roleID; }
        }

        public Role Role
        {
            // An ID with no matching role falls back to the ship's default role.
            get { return Ship.Roles.GetRoleByID(RoleID) ?? Ship.Roles.DefaultRole; }
        }

        /// <summary>
        /// The first quad's V1.CrewTime holds the crew time the quads were built for. The manager's
        /// interpolated crew time is mapped across the following unit. For example, quad time 10
        /// and interpolated time 10.25 give t = 0.25, a quarter of the way from _prevLoc to
        /// Location.
        /// </summary>
        public Vector2 InterpolatedLocation
        {
            get
            {
                float quadCrewTime = ((ListBase<CrewQuadDynamic>)Ship.Renderer.CrewQuadsDynamic)[_quadsStartIndex].V1.CrewTime;
                float t = (float)Mathx.InverseLerp(quadCrewTime, quadCrewTime + 1f, Ship.Crew.InterpolatedCrewTime);
                Vector2 location = Location;
                return Vector2.Lerp(ref _prevLoc, ref location, t);
            }
        }

        public Vector2 InterpolatedWorldLocation
        {
            get { return Ship.TransformPointToWorld(InterpolatedLocation); }
        }

        /// <summary>
        /// Uses the logical crew clock and NextUpdateAt instead of the render quads. For example,
        /// NextUpdateAt 12 and CrewTime 11.5 give t = 0.5.
        /// </summary>
        public Vector2 ImplicitLocation
        {
            get
            {
                float t = (float)Mathx.InverseLerp(NextUpdateAt - 1d, NextUpdateAt, Ship.Crew.CrewTime);
                Vector2 location = Location;
                return Vector2.Lerp(ref _prevLoc, ref location, t);
            }
        }

        /// <summary>
        /// Same timing as InterpolatedLocation, applied to _prevRot and Rotation.
        /// </summary>
        public Direction InterpolatedRotation
        {
            get
            {
                float quadCrewTime = ((ListBase<CrewQuadDynamic>)Ship.Renderer.CrewQuadsDynamic)[_quadsStartIndex].V1.CrewTime;
                float t = (float)Mathx.InverseLerp(quadCrewTime, quadCrewTime + 1f, Ship.Crew.InterpolatedCrewTime);
                return Direction.Lerp(_prevRot, Rotation, t);
            }
        }

        public Direction InterpolatedWorldRotation
        {
            get { return Ship.TransformRotationToWorld(InterpolatedRotation); }
        }

        /// <summary>
        /// An apparent override, when set, replaces the interpolated value.
        /// </summary>
        public Vector2 VisualLocation
        {
            get { return OverrideApparentLocation ?? InterpolatedLocation; }
        }

        public Direction VisualRotation
        {
            get { return OverrideApparentRotation ?? InterpolatedRotation; }
        }

        /// <summary>
        /// A new destination drops the owned path through Ship.Paths.ReleasePath; setting the same
        /// destination keeps it.
        /// </summary>
        public Destination Destination
        {
            get { return p_destination; }
            set
            {
                if (value != p_destination)
                {
                    p_destination = value;
                    if (HasPath)
                    {
                        Ship.Paths.ReleasePath(_path);
                        _path = null;
                    }
                }
            }
        }

        public bool HasPath
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _path != null && _path.Crewman == this; }
        }

        public float RemainingPathLength
        {
            get
            {
                if (!HasPath)
                    return 0f;
                return _path.RemainingLength;
            }
        }

        /// <summary>
        /// Hashes location, rotation, job, next update time and sequence ID in a fixed order.
        /// Changing the order or the set of values changes the hash.
        /// </summary>
        public void GetIntegrityHash(IntegrityHash iHash)
        {
            Garvetix.Extensions.GetIntegrityHash(Location, iHash);
            Garvetix.Extensions.GetIntegrityHash(Rotation, iHash);
            Job?.GetIntegrityHash(iHash);
            Garvetix.Extensions.GetIntegrityHash(NextUpdateAt, iHash);
            Garvetix.Extensions.GetIntegrityHash(SequenceID, iHash);
        }

        /// <summary>
        /// With lerpFromPrevious the old rotation stays as the interpolation start; without it the
        /// crewman snaps. Only an actual change flags quads, and only the dynamic ones.
        /// </summary>
        public void SetRotation(Direction value, bool lerpFromPrevious, bool queueGeometryRefresh)
        {
            if (lerpFromPrevious)
                _prevRot = p_rotation;
            else
                _prevRot = value;

            if (value != p_rotation)
            {
                p_rotation = value;
                SetNeedsUpdateQuads(false, queueGeometryRefresh);
            }
        }

        /// <summary>
        /// A role change flags the static quads too.
        /// </summary>
        public void SetRole(int roleID, bool queueGeometryRefresh)
        {
            if (roleID != p_roleID)
            {
                p_roleID = roleID;
                SetNeedsUpdateQuads(true, queueGeometryRefresh);
            }
        }

        /// <summary>
        /// Returns false and changes nothing without a crew source. Otherwise it leaves the job
        /// first, moves to the source's idle location and drops any ammo.
        /// </summary>
        public bool ResetToSource()
        {
            CrewSource source = CrewSource;
            if (source != null)
            {
                Job?.UnassignCrewman(this);
                Vector2 idleLocation = source.GetIdleLocation();
                SetLocation(idleLocation, false, true, true);
                CarriedAmmo = CarriedAmmo.None;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks up the part under the current cell in the Normal rect layer; the CurrentPart
        /// setter sends the enter and leave notices.
        /// </summary>
        public void UpdateCurrentPart()
        {
            CurrentPart = Ship.Parts[CurrentCell, PartRectType.Normal];
        }

        public void OnNewQuadsStartIndex(int newStartIndex)
        {
            _quadsStartIndex = newStartIndex;
        }

        /// <summary>
        /// LostInSpace plays in Sim space, with the ship body's velocity at that point as the frame
        /// of reference. Fire plays as a child of the ship. An unknown cause throws before anything
        /// is removed.
        /// </summary>
        public void Kill(DeathCause cause)
        {
            MultiMediaEffectRules effects;
            SceneNode effectParent;
            switch (cause)
            {
                case DeathCause.LostInSpace:
                    effects = Rules.LostInSpaceDeathMediaEffects;
                    effectParent = Sim;
                    break;
                case DeathCause.Fire:
                    effects = Rules.FireDeathMediaEffects;
                    effectParent = Ship;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(cause), cause, null);
            }

            if (effects != null)
            {
                Vector2 effectLocation = effectParent.TransformPointFrom(Location, Ship);
                Direction effectRotation = effectParent.TransformRotationFrom(Rotation, Ship);
                MultiMediaEffectNode effect = MultiMediaEffectNode.Alloc(effects, effectParent, effectLocation, effectRotation, false);
                // Only an effect parented to Sim needs the ship's velocity, because an effect
                // under Ship already moves with it.
                if (effectParent == Sim)
                {
                    System.Numerics.Vector2 velocity = Ship.Physics.Body.GetLinearVelocityFromWorldPoint(effectLocation);
                    effect.Parameters.FrameOfReference = velocity;
                }
                effect.Parameters.RoofOpacity = Ship.Renderer.RoofOpacity;
                // The crewman is pushed on the DataStack only while PlayOneShot runs.
                using (DataStack.PushStackFrame<Crewman>(this))
                {
                    effect.PlayOneShot();
                }
            }

            // Keeps the ship in a local so the mode notice names the same ship the crewman was
            // removed from.
            Ship ship = Ship;
            ship.Crew.RemoveCrewman(this, true, true);
            ship.Sim.Mode.OnCrewKilled(ship, this);
        }

        /// <summary>
        /// Leaves the collection untouched when the crewman owns no path.
        /// </summary>
        public void GetRemainingPath(ICollection<Vector2> path)
        {
            if (HasPath)
                _path.GetRemainingPath(path);
        }

        /// <summary>
        /// Writes the four constructor inputs under explicit paths matching the serial constructor,
        /// then reflectively writes the [Serialize] members such as CarriedAmmo and CrewSourceLoc.
        /// </summary>
        void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, MemberInfo member)
        {
            writer.WriteToPath("Location", Location, default, null, null);
            writer.WriteToPath("Rotation", Rotation, default, null, null);
            writer.WriteToPath("RoleID", RoleID, default, null, null);
            writer.WriteToPath("AppearanceSeed", AppearanceSeed, default, null, null);
            writer.ReflectiveWrite(this, null, null);
        }

        /// <summary>
        /// Requests a full rebuild, static quads included, and queues a refresh.
        /// </summary>
        public void OnGraphicsRefreshNeeded()
        {
            SetNeedsUpdateQuads(true, true);
        }

        /// <summary>
        /// Ignores calls from other ships and calls with nothing pending. The quads are stamped
        /// with NextUpdateAt - 1, the start of the current step.
        /// </summary>
        void IGeometryRefreshable.RefreshGeometry(Ship callingShip)
        {
            if (callingShip == Ship && (_updateFlags & UpdateFlags.UpdateQuads) != 0)
                UpdateQuads((float)(NextUpdateAt - 1d));
        }

        public override string ToString()
        {
            return $"{{Crewman {SequenceID} at {Location}}}";
        }

        /// <summary>
        /// A crewman with no job gets the ship's idle job first. A job from another ship, or one no
        /// longer valid, is dropped, and nothing else happens this update.
        /// </summary>
        void CrewManager.ICrewmanMembers.UpdateJob()
        {
            if (Job == null)
                Ship.Jobs.IdleJob.AssignCrewman(this);

            if (Job.Ship != Ship || !Job.IsCurrentlyValidFor(this))
            {
                Job.UnassignCrewman(this);
                return;
            }

            // An existing destination is adjusted by the job in place rather than replaced, so an
            // unchanged value keeps the current path.
            if (Destination.HasDestination)
            {
                Destination destination = Destination;
                Job.UpdateDestinationOf(this, ref destination);
                Destination = destination;
                return;
            }

            Destination = Job.GetDestination(this);
        }

        /// <summary>
        /// Location and rotation lerp from their old values, and no refresh is queued because
        /// UpdateQuadsAsync rebuilds the quads.
        /// </summary>
        void CrewManager.ICrewmanMembers.UpdatePostMovement(ref CrewUpdateData updateData)
        {
            TravelDirection = updateData.TravelDirection;
            SetLocation(updateData.NewLocation, true, false, false);
            SetRotation(updateData.NewRotation, true, false);

            // The held door comes from the travel direction, location and the rules' open and
            // close distances; no door means any held door is released and closed.
            DoorLocation? heldDoor = GetHeldDoor(TravelDirection, Location, Rules.DoorOpenDistance, Rules.DoorCloseDistance);
            CurrentHeldDoor = heldDoor.HasValue ? Ship.Doors[heldDoor.Value] : null;

            // Deferred flags run in a fixed order: unassign, arrival, then path registration.
            if ((_updateFlags & UpdateFlags.UnassignJob) != 0)
                Job?.UnassignCrewman(this);

            // On arrival, only a job on this ship picks the next destination; otherwise the
            // destination is cleared, which releases the path.
            if ((_updateFlags & UpdateFlags.Arrived) != 0)
            {
                Job job = Job;
                if (job != null && job.Ship == Ship)
                {
                    Destination newDestination;
                    job.OnCrewmanArrived(this, out newDestination);
                    Destination = newDestination;
                }
                else
                {
                    Destination = default(Destination);
                }
            }

            // Registers the path only if the crewman still owns it after the steps above, which
            // may have released it.
            if ((_updateFlags & UpdateFlags.RegisterPath) != 0 && HasPath)
                Ship.Paths.RegisterPath(_path);

            // UpdateQuads and UpdateStaticQuads stay set for the quad pass.
            _updateFlags &= ~(UpdateFlags.UnassignJob | UpdateFlags.RegisterPath | UpdateFlags.Arrived);
        }

        /// <summary>
        /// Animation is updated first because a change sets UpdateStaticQuads and UpdateQuads,
        /// which the rebuild just below then honours.
        /// </summary>
        void CrewManager.ICrewmanMembers.UpdateQuadsAsync(double curCrewTime, ref CrewUpdateData updateData)
        {
            UpdateAnimation(updateData.AnimationSpeedFactor);
            if ((_updateFlags & UpdateFlags.UpdateQuads) != 0)
                UpdateQuads((float)curCrewTime);
        }

        /// <summary>
        /// Ammo is kept only when the new job is a BaseAmmoFetchJob for the same ammo type;
        /// otherwise it is dropped.
        /// </summary>
        void Job.ICrewmanMembers.OnAssignedToJob(Job job)
        {
            Job = job;
            if (CarriedAmmo.Quantity > 0)
            {
                BaseAmmoFetchJob fetchJob = job as BaseAmmoFetchJob;
                if (fetchJob == null || fetchJob.AmmoType != CarriedAmmo.Type)
                    CarriedAmmo = CarriedAmmo.None;
            }
        }

        /// <summary>
        /// Clearing Destination also releases any owned path.
        /// </summary>
        void Job.ICrewmanMembers.OnUnassignedFromJob()
        {
            Job = null;
            Destination = default(Destination);
        }

        /// <summary>
        /// The larger axis wins, and ties go to the vertical axis. Negative Y means Up. For
        /// example, (-5, 2) gives Left, (3, -3) gives Up and (0, 0) gives None.
        /// </summary>
        public static TravelDirection DirectionFromVector(Vector2 v)
        {
            float absX = Mathx.Abs(v.X);
            float absY = Mathx.Abs(v.Y);
            if (absX > absY)
            {
                if (v.X < 0f)
                    return TravelDirection.Left;
                if (v.X > 0f)
                    return TravelDirection.Right;
                return TravelDirection.None;
            }
            if (v.Y < 0f)
                return TravelDirection.Up;
            if (v.Y > 0f)
                return TravelDirection.Down;
            return TravelDirection.None;
        }

        /// <summary>
        /// True when both directions lie on the same axis, whatever their sign: Left with Right is
        /// true, Left with Up is false, and None never congests.
        /// </summary>
        public static bool AreDirectionsCongesting(TravelDirection dir1, TravelDirection dir2)
        {
            if (dir1 == TravelDirection.Left || dir1 == TravelDirection.Right)
                return dir2 == TravelDirection.Left || dir2 == TravelDirection.Right;
            return (dir1 == TravelDirection.Down || dir1 == TravelDirection.Up) && (dir2 == TravelDirection.Down || dir2 == TravelDirection.Up);
        }

        /// <summary>
        /// The static bit accumulates. The renderer is asked only when UpdateQuads goes from clear
        /// to set, so it registers once per pending rebuild. A true queueGeometryRefresh needs an
        /// attached Ship.
        /// </summary>
        private void SetNeedsUpdateQuads(bool updateStatic, bool queueGeometryRefresh)
        {
            if (updateStatic)
                _updateFlags |= UpdateFlags.UpdateStaticQuads;

            if ((_updateFlags & UpdateFlags.UpdateQuads) == 0)
            {
                _updateFlags |= UpdateFlags.UpdateQuads;
                if (queueGeometryRefresh)
                    Ship.Renderer.RegisterGeometryRefresh(this);
            }
        }

        /// <summary>
        /// The crewman must stand on a Normal part when attached; otherwise the cell and location
        /// are logged and it throws. Then a quad block is allocated and a refresh registered.
        /// </summary>
        protected sealed override void OnShipComponentAttaching(Ship ship)
        {
            CurrentPart = ship.Parts[CurrentCell, PartRectType.Normal];
            if (CurrentPart == null)
            {
                Logger.Log("Current cell: " + CurrentCell.ToString());
                Logger.Log("Current location: " + Location.ToString());
                throw new Exception("Internal error: Unexpectedly not standing on a part.");
            }
            _quadsStartIndex = ship.Renderer.AllocCrewQuads(this);
            ship.Renderer.RegisterGeometryRefresh(this);
        }

        /// <summary>
        /// No refresh is queued here because the attaching step already registered one.
        /// </summary>
        protected sealed override void OnComponentAttached(SceneNode node)
        {
            SetNeedsUpdateQuads(true, false);
        }

        /// <summary>
        /// Leaves the crew source, the part (sending the leave notice) and the held door (closing
        /// it) before freeing the quad block.
        /// </summary>
        protected sealed override void OnComponentDetaching(SceneNode node)
        {
            CrewSource?.UnassignCrewman(this);
            CurrentPart = null;
            CurrentHeldDoor = null;
            Ship.Renderer.ReleaseCrewQuads(this, _quadsStartIndex);
            Ship.Renderer.UnregisterGeometryRefresh(this);
        }

        /// <summary>
        /// Priority is carry when holding ammo, walk when moving, operate on a PartCrewJob,
        /// otherwise idle. Only carry and walk scale duration by the speed factor; operate and idle
        /// force it to 1.
        /// </summary>
        private void UpdateAnimation(float speedFactor)
        {
            CrewRules.BodyType bodyType = Rules.BodyTypes[(int)BodyTypeIndex];
            CrewmanAnimation anim;
            float duration;
            if (CarriedAmmo.Quantity > 0)
            {
                anim = CrewmanAnimation.Carry;
                duration = bodyType.CarrySprite.AnimationDuration / (Time)speedFactor;
            }
            else if (speedFactor > 0f)
            {
                anim = CrewmanAnimation.Walk;
                duration = bodyType.WalkSprite.AnimationDuration / (Time)speedFactor;
            }
            else if (Job is PartCrewJob)
            {
                anim = CrewmanAnimation.Operate;
                speedFactor = 1f;
                duration = (float)bodyType.OperateSprite.AnimationDuration;
            }
            else
            {
                anim = CrewmanAnimation.Idle;
                speedFactor = 1f;
                duration = (float)bodyType.IdleSprite.AnimationDuration;
            }

            // Keeps the cycle phase. For example, a previous duration of 2 with 5 elapsed gives
            // progress 0.5; with a new duration of 4 the start moves to now - 2, so the new
            // animation is also halfway through.
            if (anim != _curAnim || !_curAnimSpeed.Equals(speedFactor))
            {
                // Before attaching, Sim is null and the time counts as 0.
                float now = (float)(Sim?.Clock.Time ?? (Time)0f);
                float prevDuration;
                switch (_curAnim)
                {
                    case CrewmanAnimation.Walk:
                        prevDuration = bodyType.WalkSprite.AnimationDuration / (Time)_curAnimSpeed;
                        break;
                    case CrewmanAnimation.Carry:
                        prevDuration = bodyType.CarrySprite.AnimationDuration / (Time)_curAnimSpeed;
                        break;
                    case CrewmanAnimation.Operate:
                        prevDuration = bodyType.OperateSprite.AnimationDuration / (Time)_curAnimSpeed;
                        break;
                    case CrewmanAnimation.Idle:
                        prevDuration = bodyType.IdleSprite.AnimationDuration / (Time)_curAnimSpeed;
                        break;
                    default:
                        throw new NotSupportedException($"Unknown CrewAnimation '{_curAnim}'.");
                }

                float progress = (now - _curAnimStartTime) % prevDuration / prevDuration;
                _curAnimStartTime = now - progress * duration;
                // Non-finite results of the division fall back to a start time of 0.
                if (float.IsInfinity(_curAnimStartTime) || float.IsNaN(_curAnimStartTime))
                    _curAnimStartTime = 0f;

                _curAnim = anim;
                _curAnimSpeed = speedFactor;
                SetNeedsUpdateQuads(true, false);
            }
        }

        /// <summary>
        /// Orders crewmen by NextUpdateAt, then SequenceID, so equal times still sort the same way
        /// every time. double.CompareTo puts NaN before every number.
        /// </summary>
        public class UpdateTimeComparer : IComparer<Crewman>
        {
            public static readonly UpdateTimeComparer Instance = new UpdateTimeComparer();

            private UpdateTimeComparer()
            {
            }

            public int Compare(Crewman x, Crewman y)
            {
                int result = x.NextUpdateAt.CompareTo(y.NextUpdateAt);
                if (result == 0)
                    return x.SequenceID.CompareTo(y.SequenceID);
                return result;
            }
        }

        /// <summary>
        /// Result of one movement step, read by UpdatePostMovement and UpdateQuadsAsync.
        /// </summary>
        public struct CrewUpdateData
        {
            public Vector2 NewLocation;
            public Direction NewRotation;
            public TravelDirection TravelDirection;
            public float AnimationSpeedFactor;
        }

        private enum CrewmanAnimation
        {
            Walk = 0,
            Carry = 1,
            Operate = 2,
            Idle = 3,
        }

        public interface ICrewManagerMembers
        {
            void OnCrewCellChanged(Crewman c, IntVector2 oldCell, IntVector2 newCell);
        }

        /// <summary>
        /// Explicit part members, called only from the CurrentPart setter.
        /// </summary>
        public interface IPartMembers
        {
            void OnCrewmanEntered(Crewman crewman);
            void OnCrewmanLeft(Crewman crewman);
        }

        [Flags]
        private enum UpdateFlags
        {
            UpdateQuads = 1,
            UpdateStaticQuads = 2,
            UnassignJob = 4,
            RegisterPath = 8,
            Arrived = 16,
        }
    }
}
