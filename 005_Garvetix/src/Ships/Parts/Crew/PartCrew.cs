/*
 * Turns a part's need for crew into a PartCrewJob on the ship's job list and reports it as a
 * toggle. OnAddedToPart resolves the prerequisite toggles and creates the job, so it must run
 * before attach, save, load or any method that dereferences the job. OnPartAttached adds the job
 * to Ship.Jobs and OnPartDetaching removes it; with AbandonWhenOnFire, the part's fire events pull
 * and restore the job in between. The job's GainedMinCrew and LostMinCrew events are forwarded as
 * ToggleChanged.
 */
using System;
using System.Collections.Generic;
using Garvetix.Graphics;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts.Graphics;
using Garvetix.Ships.Parts.Logic;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Serialization;
using Color = Halfling.Graphics.Color;

namespace Garvetix.Ships.Parts.Crew;

internal class PartCrew : PartComponent, IPartComponentToggle {
	public PartCrewRules Rules { get; }

	private PartCrewJob? _crewJob;

	private IPartComponentToggle[]? _prerequisitesBeforeCrewing;
	private IPartComponentToggle[]? _highPriorityPrerequisites;

	public event EventHandler<EventArgs>? ToggleChanged;
	/// <summary>
	/// The toggle is on once the arrived crew reach Rules.Crew, and the anticipated form counts
	/// assigned crew instead. With Crew = 2, one arrived and two assigned gives IsToggleOn false
	/// and IsToggleOnAnticipated true; without a job both are false.
	/// </summary>
	public bool IsToggleOn => this._crewJob is { ArrivedCrew.Count: var c } && c >= Rules.Crew;
	public bool IsToggleOnAnticipated => this._crewJob is { AssignedCrew.Count: var c } && c >= Rules.Crew;

	public bool IsPrerequisiteBeforeCrewingMet {
		get {
			if (this._prerequisitesBeforeCrewing == null)
				return true;
			// While enough crew are assigned to this part, prerequisites are judged by their
			// anticipated state, otherwise by their actual state. An empty or absent list counts
			// as met.
			if (this.IsToggleOnAnticipated) {
				for (var i = 0; i < this._prerequisitesBeforeCrewing.Length; i++) {
					if (!this._prerequisitesBeforeCrewing[i].IsToggleOnAnticipated) {
						return false;
					}
				}
			} else {
				for (var i = 0; i < this._prerequisitesBeforeCrewing.Length; i++) {
					if (!this._prerequisitesBeforeCrewing[i].IsToggleOn) {
						return false;
					}
				}
			}
			return true;
		}
	}

	public bool IsHighPriorityPrerequisiteMet {
		get {
			if (this._highPriorityPrerequisites == null)
				return true;
			if (this.IsToggleOnAnticipated) {
				for (var i = 0; i < this._highPriorityPrerequisites.Length; i++) {
					if (!this._highPriorityPrerequisites[i].IsToggleOnAnticipated) {
						return false;
					}
				}
			} else {
				for (var i = 0; i < this._highPriorityPrerequisites.Length; i++) {
					if (!this._highPriorityPrerequisites[i].IsToggleOn) {
						return false;
					}
				}
			}
			return true;
		}
	}

	public override bool HasSaveState => true;

	public PartCrew(PartCrewRules rules) : base(rules) {
		Rules = rules;
	}

	public override void WriteTo(Halfling.Serialization.Generic.GenericSerialWriter writer) {
		base.WriteTo(writer);
		// Nothing is saved under CrewJob while the component is not on a part. ReadFrom likewise
		// needs the job to exist already, since it reads into it rather than creating one.
		this._crewJob?.WriteTo(writer.GetWriterAtPath("CrewJob"));
	}

	public override void ReadFrom(Halfling.Serialization.Generic.GenericSerialReader reader) {
		base.ReadFrom(reader);
		this._crewJob?.ReadFrom(reader.GetReaderAtPath("CrewJob"));
	}

	public bool AssignInitialCrew() {
		return this.Ship.Jobs.AssignCrewToJob(this._crewJob!, out _);
	}

	public void TeleportAssignedCrew() {
		foreach (var crewman in this._crewJob!.AssignedCrew) {
			var destination = this._crewJob.GetDestination(crewman);
			// Crewmen without a ShipCrew are skipped, and a destination with no SpecificPoint
			// throws on Value.
			crewman.ShipCrew?.SetLocation(destination.SpecificPoint!.Value, forceUpdate: true);
		}
	}

	public override IEnumerable<Job> GetJobs() {
		yield return this._crewJob!;
	}

	public override void DoExpandedDebugGui(QuickGui gui) {
		gui.Label($"<white>Prerequisites Met:</white> {IsPrerequisiteBeforeCrewingMet}");
		if (this._prerequisitesBeforeCrewing != null) {
			for (var i = 0; i < this._prerequisitesBeforeCrewing.Length; i++) {
				PartDebugger.DoExpandableComponentGui(gui, (PartComponent)this._prerequisitesBeforeCrewing[i], $"#{i}");
			}
		}
		gui.Label($"<white>High-Priority Prerequisites Met:</white> {IsHighPriorityPrerequisiteMet}");
		if (this._highPriorityPrerequisites != null) {
			for (var i = 0; i < this._highPriorityPrerequisites.Length; i++) {
				PartDebugger.DoExpandableComponentGui(gui, (PartComponent)this._highPriorityPrerequisites[i], $"#{i}");
			}
		}
	}

	protected override void OnAddedToPart(Part part) {
		if (Rules.PrerequisitesBeforeCrewing is { Length: > 0 } rs) {
			this._prerequisitesBeforeCrewing = new IPartComponentToggle[rs.Length];
			for (var i = 0; i < this._prerequisitesBeforeCrewing.Length; i++) {
				// Each rule ID maps to the toggle component on this same part, kept in rule order
				// so the debug GUI's #i labels match the rule list.
				this._prerequisitesBeforeCrewing[i] = part.GetComponent<IPartComponentToggle>(rs[i]);
			}
		}
		if (Rules.HighPriorityPrerequisites is { Length: > 0 } hs) {
			this._highPriorityPrerequisites = new IPartComponentToggle[hs.Length];
			for (var i = 0; i < this._highPriorityPrerequisites.Length; i++) {
				this._highPriorityPrerequisites[i] = part.GetComponent<IPartComponentToggle>(hs[i]);
			}
		}
		this._crewJob = new PartCrewJob(this);
		this._crewJob.GainedMinCrew += OnGainedMinCrew;
		this._crewJob.LostMinCrew   += OnLostMinCrew;
	}

	protected override void OnRemovedFromPart(Part part) {
		// Clearing the arrays makes both prerequisite checks report met until the component is
		// added to a part again.
		this._prerequisitesBeforeCrewing = null;
		this._highPriorityPrerequisites = null;
		this._crewJob!.GainedMinCrew     -= OnGainedMinCrew;
		this._crewJob.LostMinCrew        -= OnLostMinCrew;
		this._crewJob = null;
	}
	
	protected override void OnPartAttached() {
		if (this._crewJob is not null) {
			if (Rules.AbandonWhenOnFire) {
				this.Part.FireIgnited += OnPartFireIgnited;
				this.Part.FireExtinguished += OnPartFireExtinguished;
			}

			// A part attached while burning with AbandonWhenOnFire set gets no job now;
			// OnPartFireExtinguished adds it once the fire is out.
			if (!this.Part.IsOnFire || !Rules.AbandonWhenOnFire)
				this.Ship.Jobs.AddJob(this._crewJob);
		}
	}

	protected override void OnPartDetaching() {
		if (this._crewJob is not null) {
			if (Rules.AbandonWhenOnFire) {
				this.Part.FireIgnited -= OnPartFireIgnited;
				this.Part.FireExtinguished -= OnPartFireExtinguished;
			}
			
			// This uses the same condition as attach, so the job is removed only when it is
			// registered. While the part burns, the ignite handler has already taken it off.
			if (!this.Part.IsOnFire || !Rules.AbandonWhenOnFire)
				this.Ship.Jobs.RemoveJob(this._crewJob);
		}
	}

	private void OnPartFireIgnited(object? sender, EventArgs e) {
		this.Ship.Jobs.RemoveJob(this._crewJob!);
	}

	private void OnPartFireExtinguished(object? sender, EventArgs e) {
		this.Ship.Jobs.AddJob(this._crewJob!);
	}

	private void OnGainedMinCrew(object? sender, EventArgs e) {
		this.ToggleChanged?.Invoke(this, EventArgs.Empty);
	}
	private void OnLostMinCrew(object? sender, EventArgs e) {
		this.ToggleChanged?.Invoke(this, EventArgs.Empty);
	}
}
