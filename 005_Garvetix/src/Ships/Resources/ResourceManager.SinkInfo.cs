using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew.Jobs;
using Halfling.Pooling;

namespace Garvetix.Ships.Resources {
	internal partial class ResourceManager {
		private partial class SinkInfo {
			/// <summary>The type the sink wants now, as the simulation has confirmed it.</summary>
			public ID<ResourceRules> GetDesiredResourceType() {
				return Sink.GetResourceType(MPValueType.Confirmed);
			}

			/// <summary>
			/// Records a job that delivers to this sink: a manual job under its source, trade and
			/// price (the third part of the key), an automatic one under its source. A second job
			/// under the same key throws.
			/// </summary>
			public void RegisterJob(ResourceTransferJob job) {
				if (job.IsManual) {
					_manualJobsBySource.Add((job.Source, job.TradeType, job.PricePerResource), job);
				}
				else {
					_autoJobsBySource.Add(job.Source, job);
					_autoJobs.Add(job);
				}
			}

			public void UnregisterJob(ResourceTransferJob job) {
				if (job.IsManual) {
					var key = (job.Source, job.TradeType, job.PricePerResource);
					if (_manualJobsBySource.TryGetValue(key, out var registered) && registered == job)
						_manualJobsBySource.Remove(key);
				}
				else {
					if (_autoJobsBySource.TryGetValue(job.Source, out var registered) && registered == job)
						_autoJobsBySource.Remove(job.Source);
					_autoJobs.Remove(job);
				}
			}

			/// <summary>
			/// Manual jobs with nothing left requested, confirmed or displayed, no longer take
			/// further requests: the next request from their source starts a job of its own.
			/// </summary>
			public void ExpireRequestedResources() {
				if (_manualJobsBySource.Count == 0)
					return;

				using var expired = TempList<(IResourceSource, TradeType, int)>.Alloc();
				foreach (var (key, job) in _manualJobsBySource) {
					if (job.ResourcesRequested.Confirmed <= 0 && job.ResourcesRequested.Displayed <= 0)
						expired.Add(key);
				}
				foreach (var key in expired)
					_manualJobsBySource.Remove(key);
			}

			/// <summary>
			/// Cancels what is still requested of the automatic jobs bringing another type than
			/// <paramref name="resourceType"/>; RemoveFinishedAutoJobs then drops them.
			/// </summary>
			public void CancelAutoJobsOtherThan(ID<ResourceRules> resourceType) {
				for (int i = 0; i < _autoJobs.Count; i++) {
					if (_autoJobs[i].ResourceType != resourceType)
						_autoJobs[i].Cancel();
				}
			}

			/// <summary>
			/// Drops the automatic jobs that are done and reports each for removal from the ship's
			/// jobs; the list is allocated only when there is one.
			/// </summary>
			public void RemoveFinishedAutoJobs(ref TempList<(ResourceTransferJob, JobUpdateMode, int, float)> jobUpdates) {
				for (int i = _autoJobs.Count - 1; i >= 0; i--) {
					var job = _autoJobs[i];
					if (!job.GetFinished(MPValueType.Confirmed, true))
						continue;

					_autoJobs.RemoveAt(i);
					if (_autoJobsBySource.TryGetValue(job.Source, out var registered) && registered == job)
						_autoJobsBySource.Remove(job.Source);
					if (jobUpdates is null)
						jobUpdates = TempList<(ResourceTransferJob, JobUpdateMode, int, float)>.Alloc();
					jobUpdates.Add((job, JobUpdateMode.Remove, 0, 0f));
				}
			}

			/// <summary>
			/// Adds <paramref name="amount"/> to the manual job already bringing from
			/// <paramref name="source"/> with the same trade and price, or starts one registered
			/// with <paramref name="ship"/>'s resources under <paramref name="manualID"/>. An
			/// unconfirmed request changes only the displayed amount.
			/// </summary>
			public ResourceTransferJob CreateOrIncreaseManualJob(Ship ship, IResourceSource source, int amount, bool sticky,
				TradeType tradeType, int pricePerResource, bool autoCancel, bool confirmed, CommandID manualID) {
				if (_manualJobsBySource.TryGetValue((source, tradeType, pricePerResource), out var job)) {
					var requested = job.ResourcesRequested;
					requested.Displayed += amount;
					if (confirmed)
						requested.Confirmed += amount;
					job.ResourcesRequested = requested;
					if (sticky)
						job.IsSticky = true;
					return job;
				}

				var request = confirmed ? new MPValue<int>(amount) : new MPValue<int>(amount, 0);
				job = new ResourceTransferJob(source, Sink, source.ResourceType, request, 0f, manualID, sticky,
					tradeType, pricePerResource, autoCancel);
				ship.Resources.RegisterCustomTransferJob(job);
				return job;
			}
		}
	}
}
