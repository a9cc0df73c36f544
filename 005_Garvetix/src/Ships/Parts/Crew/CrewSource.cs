using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts.Graphics;
using Garvetix.Ships.Roles;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Serialization;
using Color = Halfling.Graphics.Color;

namespace Garvetix.Ships.Parts.Crew {
	/// <summary>Hold and assign <see cref="CrewSoul"/>.</summary>
	internal class CrewSource : PartComponent, IPartComponentColor {
		public CrewSourceRules Rules { get; }
		public ReadOnlyCollection<CrewSoul> AssignedCrew { get; }
		/// <summary>
		/// Never negative in normal use, since AssignCrew refuses to add past Rules.Crew;
		/// ReadFrom goes through the same check.
		/// </summary>
		public int RemainingCapacity { get => Rules.Crew - this._assignedCrew.Count; }

		/// <summary>The <see cref="Ships.Roles.Role.ID"/> of this source's role.</summary>
		[Serialize(Optional = true)]
		public int RoleID {
			get => this.p_roleID;
			set {
				// If the given role ID is different to the one we had before...
				if (value != this.p_roleID) {
					this.p_roleID = value;
					// ...update all the crewmen assigned to this source
					// to use this new role.
					foreach (var crewman in _assignedCrew) {
						// Existing crew are re-roled here, so a role change reaches crew already
						// seated, not just ones assigned later.
						crewman.RoleID = value;
					}
					// Notify listeners that our color may have changed.
					this.e_colorChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>The current <see cref="Ships.Roles.Role"/> of this source.</summary>
		public Role Role {
			// Falls back to the default role when the stored ID no longer resolves, so callers
			// never see null.
			get => Ship.Roles.GetRoleByID(RoleID) ?? Ship.Roles.DefaultRole;
		}

		public override bool HasSaveState => true;

		Color IPartComponentColor.Color {
			get {
				// Keeps the role's hue and alpha but squeezes saturation and value into the rule
				// ranges; with ColorSRange 0.2..0.6 and s = 0.5, the shown saturation becomes 0.4.
				Role.Color.Displayed.ToHSVA(out float h, out float s, out float v, out float a);
				s = Mathx.Lerp(Rules.ColorSRange, s);
				v = Mathx.Lerp(Rules.ColorVRange, v);
				return Color.FromHSVA(h, s, v, a);
			}
		}

		/// <summary>The parts this source is targeting, or null if there are none.</summary>
		public IReadOnlyCollection<Part>? TargetedParts => this._targetedParts;

		event EventHandler<EventArgs> IPartComponentColor.ColorChanged {
			add => this.e_colorChanged += value;
			remove => this.e_colorChanged -= value;
		}

		/// <summary>
		/// Weak tables key these lookups on ships and parts without keeping them alive, so detached
		/// objects can still be collected.
		/// </summary>
		private static readonly ConditionalWeakTable<Ship, List<CrewSource>> s_shipSources
			= new ConditionalWeakTable<Ship, List<CrewSource>>();
		private static readonly ConditionalWeakTable<Part, CrewSource> s_partSources
			= new ConditionalWeakTable<Part, CrewSource>();
		/// <summary>
		/// Reverse index from a part to every source targeting it; AddPartTarget and
		/// RemovePartTarget keep it in step with each source's own set.
		/// </summary>
		private static readonly ConditionalWeakTable<Part, List<CrewSource>> s_targetedParts
			= new ConditionalWeakTable<Part, List<CrewSource>>();

		public interface ICrewManagerMembers {
			void OnCrewSourceAdded(CrewSource source);
		}

		public interface ICrewSoulMembers {
			CrewSource? CrewSource { set; }
			IntVector2 CrewSourceLoc { set; }
		}

		private readonly List<CrewSoul> _assignedCrew = new List<CrewSoul>();
		/// <summary>
		/// Stays null while nothing is targeted; RemovePartTarget sets it back to null when the
		/// last target goes.
		/// </summary>
		private HashSet<Part>? _targetedParts;

#pragma warning disable CS0067
		private EventHandler<EventArgs>? e_colorChanged;
#pragma warning restore CS0067
		private int p_roleID;

		public CrewSource(CrewSourceRules rules)
			: base(rules) {
			Rules        = rules;
			AssignedCrew = this._assignedCrew.AsReadOnly();
		}

		/// <summary>Assigns the given <see cref="CrewSoul"/> to this source.</summary>
		public void AssignCrew(CrewSoul c) {
			// Throws when the source is full, so callers must check RemainingCapacity first.
			_ = c ?? throw new ArgumentNullException(nameof(c));
			if (RemainingCapacity <= 0) {
				throw new InvalidOperationException(
					"Got assigned a crew but had no remaining capacity."
				);
			}

			this._assignedCrew.Add(c);
			var cs = (ICrewSoulMembers)c;
			// The location is set before the source itself, so the crewman already has its seat
			// position when its source changes.
			cs.CrewSourceLoc = this.Part.Location;
			cs.CrewSource    = this;
			// Refresh the crewman's color.
			c.RoleID = this.RoleID;
		}

		/// <summary>Unassigns the given <see cref="CrewSoul"/> from this source.</summary>
		public void UnassignCrew(CrewSoul c) {
			_ = c ?? throw new ArgumentNullException(nameof(c));
			if (!this._assignedCrew.Remove(c)) {
				throw new InvalidOperationException(
					"The specified crew was not assigned to this CrewSource."
				);
			}

			((ICrewSoulMembers)c).CrewSource = null;
		}

		/// <summary>A location near this crew source to idle during downtime.</summary>
		public Vector2 GetIdleLocation() {
			Rect rect;
			// Uses the rules' idle rect moved into ship space with the part's location and
			// rotation; otherwise the part's own rect shrunk by a quarter tile on each side.
			if (Rules.IdleRect is Rect r) {
				rect = Rules.PartRules.GetShipRelativeRect(r, Part.Location, Part.Rotation);
			} else {
				IntRect pr = Part.PhysicalRect;
				Rect defaultIdleRect = pr;
				rect = defaultIdleRect.Inflate(-0.25f, -0.25f);
			}
			return Rand.PointInside(rect);
		}

		/// <summary>Designates a new <see cref="Part"/> as the source's target from which crew can
		/// receive tasks.</summary>
		public void AddPartTarget(Part part) {
			_ = part ?? throw new ArgumentNullException(nameof(part));
			if (this._targetedParts == null) {
				this._targetedParts = new HashSet<Part>();
			}
			
			// Adding the same part twice throws rather than being ignored.
			if (!this._targetedParts.Add(part)) {
				throw new InvalidOperationException(
					"The specified part was already targeted."
				);
			}

			var thisList = s_targetedParts.GetValue(part, _ => new List<CrewSource>());
			thisList.Add(this);
		}

		/// <summary>Removes the designation of a <see cref="Part"/> as the source's target from which crew can
		/// receive tasks.</summary>
		public void RemovePartTarget(Part part) {
			_ = part ?? throw new ArgumentNullException(nameof(part));
			// Throws if nothing was ever targeted, because the set is null then.
			if (!this._targetedParts!.Remove(part)) {
				throw new InvalidOperationException(
					"The specified part was not being targeted."
				);
			}
			if (this._targetedParts.Count == 0) {
				this._targetedParts = null;
			}

			if (!s_targetedParts.TryGetValue(part, out var thisList)) {
				throw new InvalidOperationException(
					"Internal error."
				);
			}
			thisList.Remove(this);
			// Empty lists are dropped, so IsPartTargeted only needs to check that an entry exists.
			if (thisList.Count == 0) {
				s_targetedParts.Remove(part);
			}
		}
		
		public bool IsTargetingPart(Part part) {
			return this._targetedParts != null && this._targetedParts.Contains(part);
		}

		public override void WriteTo(Halfling.Serialization.Generic.GenericSerialWriter writer) {
			base.WriteTo(writer);
			writer.WriteToPath("AssignedCrew", this._assignedCrew);
		}

		public override void ReadFrom(Halfling.Serialization.Generic.GenericSerialReader reader) {
			base.ReadFrom(reader);

			// Each loaded crewman goes through AssignCrew, so its back-reference and role are
			// set up again and capacity is still enforced.
			var crew = reader.ReadFromPath<List<CrewSoul>>("AssignedCrew")!;
			foreach (var c in crew) {
				AssignCrew(c);
			}
		}

		public static IEnumerable<CrewSource> GetAllOnShip(Ship ship) {
			_ = ship ?? throw new ArgumentNullException(nameof(ship));
			return s_shipSources.TryGetValue(ship, out var list)
				? list
				: Enumerable.Empty<CrewSource>();
		}

		public static CrewSource? GetOnPart(Part part) {
			_ = part ?? throw new ArgumentNullException(nameof(part));

			return s_partSources.TryGetValue(part, out var source)
				? source
				: null;
		}

		public static void RefreshSourceColorsWithRole(Ship ship, Role role) {
			_ = ship ?? throw new ArgumentNullException(nameof(ship));
			_ = role ?? throw new ArgumentNullException(nameof(role));
			foreach (var source in GetAllOnShip(ship)) {
				// Only sources whose current role is the given one get a color-change event.
				if (source.Role != role) {
					continue;
				}

				// Fire ColorChanged
				source.e_colorChanged?.Invoke(source, EventArgs.Empty);
			}
		}

		public static bool IsPartTargeted(Part part) {
			_ = part ?? throw new ArgumentNullException(nameof(part));
			return s_targetedParts.TryGetValue(part, out var sources) && sources.Count > 0;
		}

		/// <summary>The sources targeting the given <see cref="Part"/>, none when it is not targeted.</summary>
		public static IReadOnlyList<CrewSource> GetPartTargeters(Part part) {
			_ = part ?? throw new ArgumentNullException(nameof(part));
			return s_targetedParts.TryGetValue(part, out var sources)
				? sources
				: Array.Empty<CrewSource>();
		}

		/// <summary>When the given <see cref="Part"/> is destroyed, call this method.</summary>
		public static void RemoveTargetPartFromAllSources(Part part) {
			_ = part ?? throw new ArgumentNullException(nameof(part));
			if (s_targetedParts.TryGetValue(part, out var sources)) {
				// Works on a copy because RemovePartTarget changes the shared list while it is
				// being walked.
				using var _sources = TempList<CrewSource>.Alloc(sources);
				foreach (var source in _sources) {
					source.RemovePartTarget(part);
				}
			}
		}

		protected sealed override void OnAddedToPart(Part part) {
			s_partSources.Add(part, this);
		}
		protected sealed override void OnRemovedFromPart(Part part) {
			if (!s_partSources.Remove(this.Part)) {
				throw new InvalidOperationException(
					"Was not associated with a part.");
			}
		}

		protected sealed override void OnPartAttached() {
			// Load role assignment
			var thisSaveData = new PartSaveData(this.Part);
			// A saved role is used only if it still exists on the ship; otherwise the current ID
			// is kept or reset to the default, and the result is written back to the metadata.
			if (Ship.Metadata.CrewSourceRoles.TryGetValue(thisSaveData, out int roleID)
			    && Ship.Roles.GetRoleByID(roleID) != null) {
				this.RoleID = roleID;
			} else {
				// If the saved role doesn't exist (the role was deleted at some point),
				// assign the default one.
				if (Ship.Roles.GetRoleByID(this.RoleID) == null) {
					this.RoleID = this.Ship.Roles.DefaultRole.ID;
				}

				Ship.Metadata.CrewSourceRoles[thisSaveData] = this.RoleID;
			}

			// Load saved target parts
			if (Ship.Metadata.CrewSourceTargets.TryGetValues(thisSaveData, out var targetSaveDatas)) {
				foreach (var targetSaveData in targetSaveDatas) {
					var targetPart = Ship.Parts.GetExactPart(targetSaveData);
					// Saved targets that no longer exist or can no longer be targeted are skipped
					// without an error.
					if (targetPart != null && targetPart.Rules.CanBeCrewSourceTarget) {
						AddPartTarget(targetPart);
					}
				}
			}

			var thisList = s_shipSources.GetValue(Ship, _ => new List<CrewSource>());
			thisList.Add(this);
		}
		protected sealed override void OnPartDetaching() {
			// Crew are cut loose before the list is cleared, so no crewman keeps pointing at a
			// detached source.
			foreach (var c in this._assignedCrew) {
				((ICrewSoulMembers)c).CrewSource = null;
			}
			this._assignedCrew.Clear();

			// RemovePartTarget sets the set to null after the last removal, which is why the loop
			// pattern also checks for null.
			while (this._targetedParts is { Count: > 0 }) {
				RemovePartTarget(this._targetedParts.GetAnyItem());
			}

			if (!s_shipSources.TryGetValue(Ship, out var thisList) || !thisList.Remove(this)) {
				throw new InvalidOperationException("Wasn't associated with a ship.");
			}
		}
	}
}
