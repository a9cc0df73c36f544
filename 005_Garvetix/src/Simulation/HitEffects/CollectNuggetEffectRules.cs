using System.Linq;

using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Resources;

using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Simulation.HitEffects
{
	/// <summary>
	/// Serialized and portable-hashed only by explicitly marked members; the fields here mirror
	/// MoveCrewEffectRules.
	/// </summary>
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "CollectNugget"), ReflectivePortableHashing(Explicit = true)]
	internal class CollectNuggetEffectRules : HitEffectRules
	{
		[Serialize, PortableHash]
		public Range<float> AccelerationOverDistance;

		[Serialize, PortableHash]
		public Range<float> DampingOverDistance;

		[Serialize, PortableHash]
		public Range<float> OverDistance;

		[Serialize, PortableHash]
		public float DeliveryDistance;

		/// <summary>
		///		Once a nugget is within this distance of a door, the door will open.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public float DoorOpenDistance;

		/// <summary>
		/// Pulls the targeted nugget toward its sink. The distance, placed in
		/// <see cref="OverDistance"/>, picks the pull from <see cref="AccelerationOverDistance"/>
		/// and the damping of the nugget's motion relative to the sink from
		/// <see cref="DampingOverDistance"/>, both times the effect scale (the hit's share of
		/// time). Within <see cref="DeliveryDistance"/> the nugget is delivered: what the sink's jobs
		/// did not ask for is split off into a new nugget, and the rest goes to the sink.
		/// </summary>
		public override void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams.Target is not CollectNuggetTarget target || !((ITarget)target).ExistsInSim(effectParams.Sim, false))
				return;

			Nugget n = target.Nugget;
			IResourceSink sink = target.Sink;
			Vector2 sinkLoc = sink.WorldCenter;
			Vector2 toSink = sinkLoc - n.DetWorldLocation;
			float distance = toSink.Length;

			if (distance <= DeliveryDistance)
			{
				int requested = GetRequestedTransfer(n, sink, out _, out _);
				if (requested > 0 && n.Quantity > requested)
					SplitUnrequestedResources(n, sink, requested);
				TransferToSink(n, sink);
				return;
			}

			float t = Mathx.InverseLerp(OverDistance, distance);
			float scale = effectParams.EffectScale;
			Vector2 frame = sink.Ship?.Physics.Body?.GetLinearVelocityFromWorldPoint(sinkLoc) ?? Vector2.Zero;
			Vector2 relVelocity = n.LinearVelocity - frame;
			relVelocity *= Mathx.Max(0f, 1f - Mathx.Lerp(DampingOverDistance, t) * scale);
			relVelocity += toSink / distance * (Mathx.Lerp(AccelerationOverDistance, t) * scale);
			n.LinearVelocity = frame + relVelocity;
		}

		/// <summary>
		/// Hands a nugget's resources to one sink, capped by what that sink's confirmed jobs still
		/// want. If the sink takes less than requested, the shortfall is re-requested from other
		/// sinks on the same ship.
		/// </summary>
		private static void TransferToSink(Nugget n, IResourceSink sink)
		{
			// Find the amount of resources the sink still wants. We will only transfer resources if the sink has any outstanding requests.
			int requestedTransfer = GetRequestedTransfer(n, sink, out bool sticky, out bool autoCancel);

			if (requestedTransfer <= 0)
				return;

			int availableResources = n.Quantity;
			// Example: 30 requested from a nugget holding 20 transfers 20.
			int resourcesToTransfer = Mathx.Min(requestedTransfer, availableResources);

			if (resourcesToTransfer <= 0)
				return;

			int received = sink.ReceiveResources(n.ResourceType, resourcesToTransfer, sticky, true);
			int newQty = n.SubtractResources(received);
			// The full requested amount is subtracted from the jobs, not just what was received,
			// so the shortfall is not counted twice once it is requeued below.
			SubtractRequestedResources(n, sink, requestedTransfer);

			if (received < requestedTransfer && sink.Ship != null) // Check whether the sink didn't receive the requested amount of resources (split).
				RequeueRemainingResources(n, sink.Ship, resourcesToTransfer - received, sticky, autoCancel); // Send out a new pickup to get rest of the resources.
		}

		/// <summary>
		/// Sums outstanding amounts (requested minus in hand) over every confirmed job aimed at
		/// this sink. Sticky and auto-cancel become true if any one matching job has them.
		/// </summary>
		private static int GetRequestedTransfer(Nugget n, IResourceSink sink, out bool sticky, out bool autoCancel)
		{
			int result = 0;
			sticky = false;
			autoCancel = false;

			foreach (var job in ResourceTransferJob.GetTransferJobsFor(n, MPValueType.Confirmed))
			{
				if (job.Sink == sink)
				{
					result += job.ResourcesRequested.Confirmed - job.ResourcesInHand;

					if (job.IsSticky)
						sticky = true;
					if (job.AutoCancel.Confirmed)
						autoCancel = true;
				}
			}

			return result;
		}

		/// <summary>
		/// Takes the amount off matching jobs in ManualID order so every peer reduces the same jobs
		/// identically. Example: jobs asking 10 and 15 with amount 12 leave 0 and 13.
		/// </summary>
		private static void SubtractRequestedResources(Nugget n, IResourceSink sink, int amount)
		{
			if (amount <= 0)
				return;

			foreach (var job in ResourceTransferJob.GetTransferJobsFor(n, MPValueType.Confirmed).OrderBy((ResourceTransferJob j) => j.ManualID))
			{
				if (job.Sink == sink)
				{
					int toSubtract = Mathx.Min(job.ResourcesRequested.Confirmed, amount);
					job.ResourcesRequested = new MPValue<int>(job.ResourcesRequested.Confirmed - toSubtract);
					amount -= toSubtract;
					if (amount <= 0)
						break;
				}
			}
		}

		/// <summary>
		/// Keeps picking the best receiving sink on the ship until the amount is covered or no sink
		/// has room; each pass queues a new manual transfer for at most the free space.
		/// </summary>
		private static void RequeueRemainingResources(Nugget n, Ship sinkShip, int amount, bool sticky, bool autoCancel)
		{
			while (amount > 0)
			{
				IResourceSink newSink = sinkShip.Resources.GetBestReceivingSink(n, amount, MPValueType.Confirmed, out int availableSpace, true, true, false, true);

				if (newSink == null)
					break;

				int toTransfer = Mathx.Min(amount, availableSpace);
				sinkShip.Resources.ManualResourceTransfer(n, newSink, toTransfer, sticky, TradeType.None, 0, autoCancel, true, sinkShip.Jobs.AllocGlobalJobID());
				amount -= toTransfer;
			}
		}

		/// <summary>
		/// Moves everything beyond the requested amount into a new nugget at the same position and
		/// motion, so this nugget carries only what the sink asked for.
		/// </summary>
		private static void SplitUnrequestedResources(Nugget n, IResourceSink sink, int requested)
		{
			int remainder = n.Quantity - requested;
			Nugget newNugget = new Nugget(n.ResourceType, remainder, n.DetWorldLocation, n.WorldRotation, n.Flags, n.LinearVelocity, n.AngularVelocity);
			n.Sim.Nuggets.AddNugget(newNugget);

			// Jobs for other sinks are cancelled on this nugget and re-issued against the new
			// nugget for their outstanding amount, in ManualID order for determinism.
			foreach (var job in ResourceTransferJob.GetTransferJobsFor(n, MPValueType.Confirmed).OrderBy((ResourceTransferJob j) => j.ManualID))
			{
				if (job.Sink != sink)
				{
					int toCancel = job.ResourcesRequested.Confirmed - job.ResourcesInHand;
					job.Cancel(toCancel);
						
					if (toCancel > 0)
					{
						Ship ship = job.Ship;
						ship.Resources.ManualResourceTransfer(newNugget, job.Sink, toCancel, job.IsSticky, job.TradeType, job.PricePerResource, job.AutoCancel.Confirmed, true, ship.Jobs.AllocGlobalJobID());
					}
				}
			}

			int actuallySubtracted = n.SubtractResources(n.Quantity - requested);
			var constructionManager = sink.Ship?.OptionalConstructionManager;
			// The split-off part stays registered as deconstruction output if the original was.
			if (constructionManager != null && constructionManager.IsDeconstructionNugget(n))
				constructionManager.RegisterDeconstructionNugget(newNugget);
		}
	}
}
