/*
 * Shows the value of another component on the same part as a progress bar, reduced to a fraction
 * from 0 to 1 and optionally inverted. When the bar is added to a part, it finds its source
 * component by the ID in its rules. When it becomes operational, it adds itself to a static list
 * kept per part. When it becomes non-operational, it removes itself. As a result, GetAllOnPart
 * returns only bars that are currently operational.
 */
using Halfling;
using Halfling.Graphics;
using Halfling.Gui.Quick;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Parts.Logic;

namespace Garvetix.Ships.Parts.UI
{
	class PartProgressBar : OperationalPartComponent
	{
		/// <summary>
		/// Holds the list of operational bars for each part. ConditionalWeakTable holds each part
		/// key weakly, so the list goes away when the part is collected.
		/// </summary>
		private static readonly ConditionalWeakTable<Part, List<PartProgressBar>> s_partProgressBars = new ConditionalWeakTable<Part, List<PartProgressBar>>();

		IPartComponentValue _showProgressFor;

		public PartProgressBarRules Rules { get; }

		/// <summary>Progress from 0 to 1.</summary>
		public float Value => (Rules.Invert ? 1 - _showProgressFor.Value : _showProgressFor.Value).Clamp01();

		#region Construction

		public PartProgressBar(PartProgressBarRules rules)
			: base(rules)
		{
			this.Rules = rules;
		}

		#endregion

		#region Debug

		public override void DoExpandedDebugGui(QuickGui gui)
		{
			base.DoExpandedDebugGui(gui);

			// The cast requires the source value component to also derive from PartComponent;
			// otherwise it throws InvalidCastException.
			PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_showProgressFor, nameof(PartProgressBarRules.ShowProgressFor));
		}

		#endregion

		public static void GetAllOnPart(Part part, ICollection<PartProgressBar> progressBars)
		{
			if(part == null)
				throw new ArgumentNullException(nameof(part));
			if(progressBars == null)
				throw new ArgumentNullException(nameof(progressBars));

			// Bars are appended without clearing the caller's collection, so results from several
			// parts can be gathered into one collection. A part with no operational bars adds
			// nothing.
			if(s_partProgressBars.TryGetValue(part, out var ourProgressBars))
				foreach(var ourProgressBar in ourProgressBars)
					progressBars.Add(ourProgressBar);
		}

		#region OperationalPartComponent

		protected sealed override void OnAddedToPart2(Part part)
		{
			_showProgressFor = part.GetComponent<IPartComponentValue>(Rules.ShowProgressFor);
		}

		protected sealed override void OnRemovedFromPart2(Part part)
		{
			_showProgressFor = null;
		}

		protected sealed override void OnOperational()
		{
			// GetValue creates the part's list the first time a bar on that part becomes
			// operational.
			var progressBars = s_partProgressBars.GetValue(this.Part, _ => new List<PartProgressBar>());
			progressBars.Add(this);
		}

		protected override void OnNonOperational()
		{
			// Throws when there was no matching OnOperational. The list stays in the table even
			// after it becomes empty.
			if(!s_partProgressBars.TryGetValue(this.Part, out var progressBars) || !progressBars.Remove(this))
				throw new InvalidOperationException("Wasn't associated with the part.");
		}

		#endregion
	}
}
