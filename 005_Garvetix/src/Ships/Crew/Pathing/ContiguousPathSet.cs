using System;
using System.Collections;
using System.Collections.Generic;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;

namespace Garvetix.Ships.Crew.Pathing
{
	/// <summary>
	/// A contiguous collection of pieces of path-travelable parts.
	/// Contiguous here means that two parts are connected directly adjacent to each other (including via different
	/// grids), or via other parts that we pass through.
	/// </summary>
	class ContiguousPathSet : IEnumerable<(Part part, IntRect subRect)>, PathContiguityManager.IContiguousPathSetMembers
	{
		/// <summary>
		/// Count is the number of part pieces, not distinct parts, since one part can be added with
		/// several sub-rects.
		/// </summary>
		public int Count => this._subParts.Count;
		public IReadOnlyCollection<ContiguousPathSet> AdjacentSets => this._adjacent;
		public int ContiguityNumber { get; private set; }
		public IntRect Bounds { get; private set; }
		public IReadOnlyCollection<ShipCrew> CrewPresent => this._crewPresent;

		private readonly List<(Part part, IntRect subRect)> _subParts = new();
		private readonly List<ContiguousPathSet> _adjacent = new();
		private readonly List<ShipCrew> _crewPresent = new();

		/// <summary>
		/// Bounds starts at the whole part rect, not the sub-rect, so it always covers at least the
		/// first part.
		/// </summary>
		public ContiguousPathSet(int contiguityNum, Part firstPart, IntRect firstPartSubRect)
		{
			this.ContiguityNumber = contiguityNum;
			this.Bounds = firstPart.Rect;
			((PathContiguityManager.IContiguousPathSetMembers)this).AddSubPart(firstPart, firstPartSubRect);
		}

		#region Enumerable

		IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
		public IEnumerator<(Part part, IntRect subRect)> GetEnumerator() => this._subParts.GetEnumerator();

		#endregion // Enumerable

		#region Member Management

		void PathContiguityManager.IContiguousPathSetMembers.AddSubPart(Part part, IntRect subRect)
		{
			if (part == null) throw new ArgumentNullException(nameof(part));

			this._subParts.Add((part, subRect));
			// Bounds only grows; it is not shrunk when sub-parts are cleared.
			this.Bounds = IntRect.BoundRects(this.Bounds, subRect);
			// Seeds crew already standing in this piece, since the Entered event only reports
			// later arrivals.
			for (int crewIndex = 0; crewIndex < part.CrewPresent.Count; crewIndex++)
			{
				var crewman = part.CrewPresent[crewIndex];
				if (subRect.Contains(crewman.CurrentCell))
					this._crewPresent.Add(crewman);
			}

			// Each AddSubPart subscribes once, so a part added with two sub-rects subscribes
			// twice; ClearSubParts unsubscribes once per entry to match.
			part.CrewmanEntered += this.OnCrewmanEntered;
			part.CrewmanLeft += this.OnCrewmanLeft;
		}

		void PathContiguityManager.IContiguousPathSetMembers.ClearSubParts()
		{
			foreach (var (part, subRect) in this)
			{
				part.CrewmanEntered -= this.OnCrewmanEntered;
				part.CrewmanLeft -= this.OnCrewmanLeft;
			}

			// Event handlers are detached before the lists are cleared, so no crewman is re-added
			// to a set being emptied.
			this._crewPresent.Clear();
			this._subParts.Clear();
		}

		void PathContiguityManager.IContiguousPathSetMembers.AddAdjacentSet(ContiguousPathSet set)
		{
			if (set == null) throw new ArgumentNullException(nameof(set));

			// Keeps adjacency free of duplicates when the same neighbour is reported more than
			// once.
			if (!this._adjacent.Contains(set))
				this._adjacent.Add(set);
		}

		void PathContiguityManager.IContiguousPathSetMembers.RemoveAdjacentSet(ContiguousPathSet set)
		{
			if (set == null) throw new ArgumentNullException(nameof(set));

			this._adjacent.Remove(set);
		}

		void PathContiguityManager.IContiguousPathSetMembers.SetContiguityNumber(int num)
		{
			this.ContiguityNumber = num;
		}

		private void OnCrewmanEntered(ShipCrew c)
		{
			// The same part might be contained in multiple path sets with different sub-rect sizes. As crew can't
			// change their cells between calls and we basically only want to know their *current* cell, we loop over
			// all sets that build this part to find one that actually has the crewman inside.
			foreach (var (set, subRect) in c.CurrentPart.ContiguousPathSets)
			{
				if (set == this && subRect.Contains(c.CurrentCell) && !this._crewPresent.Contains(c))
				{
					this._crewPresent.Add(c);
					return;
				}
			}
		}

		private void OnCrewmanLeft(ShipCrew c)
		{
			// Removal is not checked against the sub-rect, so a crewman who was never added is
			// simply not found.
			this._crewPresent.Remove(c);
		}

		#endregion // Member Management
	}
}
