#region using
using System.Collections.Generic;
using System.Threading.Tasks;
using Garvetix.Ships;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using JetBrains.Annotations;
#endregion

namespace Garvetix.Simulation.HitEffects
{
	[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(Explicit = true, TypeFieldName = "Type", ValueFieldName = "")]
	internal abstract class HitEffectRules
	{
		/// <summary>
		/// Number (from 1) of this effect among the hit effects read with the rules, in reading order. Saves
		/// name a resumable effect by it (see Rules.TryGetHitEffectRules), so it holds across runs
		/// of the same rules.
		/// </summary>
		public int ID { get; }

		/// <summary>
		/// While the rules are read, each effect adds itself to the table the rules keep in the
		/// serial state; effects made elsewhere keep ID 0 and are not listed.
		/// </summary>
		protected HitEffectRules()
		{
			if (SerialState.CurrentOperation.TryGetCustomObject(out Dictionary<int, HitEffectRules>? allEffects) && allEffects != null)
			{
				lock (allEffects)
				{
					ID = allEffects.Count + 1;
					allEffects.Add(ID, this);
				}
			}
		}

		public abstract void DoEffect(HitEffectParams effectParams);

		/// <summary>
		/// Waits out the delay and returns where the hit point has moved to. The point rides along
		/// with the hit ship when there is one; otherwise the world point is kept.
		/// </summary>
		protected async ValueTask<Vector2> DoDelay(Time delay, Vector2 worldPoint, [CanBeNull] Ship hitShip, SimRoot sim)
		{
			if (delay > Time.Zero)
			{
				// Stored in ship-local space so the effect lands on the same spot of the ship even
				// after it moves or turns during the wait.
				var localPoint = hitShip?.Physics.TransformPointFromWorld(worldPoint) ?? worldPoint;
				// Saving is blocked while a delay is pending, since the pending await cannot be
				// saved.
				using (sim.Game?.BlockGameSaving())
					await sim.UntilLogicalTimeElapsed(delay);
				worldPoint = hitShip?.Physics.TransformPointToWorld(localPoint) ?? localPoint;
			}
			return worldPoint;
		}
	}
}
