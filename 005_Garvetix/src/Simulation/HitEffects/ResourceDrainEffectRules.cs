/*
 * Moves one resource type on the hit part. A positive scaled amount is drained from the part's
 * drainable storages, and a negative one is added to them up to capacity. Shield hits are ignored
 * unless TreatShieldAsPart is set, and Filter decides which hit parts and ships qualify. When any
 * resource moved, MediaEffectsOnDrain play at the part's centre, with intensity equal to the share
 * of the amount that moved.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Logging;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Buffs;
using Garvetix.Resources;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Data;
using Halfling.Serialization;
using Halfling.PortableHashing;

namespace Garvetix.Simulation.HitEffects;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ResourceDrain")]
[ReflectivePortableHashing(Explicit = true)]
class ResourceDrainEffectRules : HitEffectRules
{
	[Serialize(Optional = true, ReadContentOnly = true)]
	[PortableHash]
	public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.Enemy);
	[Serialize]
	[PortableHash]
	public ID<ResourceRules> ResourceType;
	[Serialize]
	[PortableHash]
	public BuffableInt Amount;
	/// <summary>
	/// If true, then the ResourceDrain effect will drain resources from parts that are within the shield's field of effect, even if the bullet hit the shield instead of the part.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public bool TreatShieldAsPart;
	[Serialize(Optional = true)]
	public MultiMediaEffectRules MediaEffectsOnDrain;

	public override void DoEffect(HitEffectParams effectParams)
	{
		if (effectParams is null)
			throw new ArgumentNullException(nameof(effectParams));

		if (!TreatShieldAsPart && effectParams.HitShield is not null)
			return;

		var ship = effectParams.HitShip;

		if (!Filter.ValidateHitShipAndPart(effectParams.HitPart, effectParams.SourceShip, effectParams.TargetShip))
			return;

		// The product of Amount, EffectScale and the game mode's drain factor for the two players
		// is truncated toward zero. Example: Amount 10, scale 0.75 and factor 1 give 7.
		int amount = (int)(Amount.GetValue(effectParams) * effectParams.EffectScale * effectParams.Sim.Mode.GetResourceDrainFactor(effectParams.SourcePlayerIndex, ship.Metadata.PlayerIndex));

		int remainingAmount = amount;

		using (effectParams.Sim.PushCurrentActionSourcePlayer(effectParams))
		{
			foreach (var res in BaseResourceStorage.GetAllSimpleStoragesOfTypeOnPart(ResourceType, effectParams.HitPart))
			{
				if (res.IsDrainable)
				{
					// A positive amount takes from each storage in turn, at most what the storage
					// holds, and stops once the amount is met. An amount of 0 breaks at the first
					// drainable storage without changing it.
					if (amount >= 0)
					{
						int extracted = Mathx.Min(remainingAmount, res.Resources);

						res.AddResources(-extracted);

						remainingAmount -= extracted;

						if (remainingAmount <= 0)
							break;
					}
					else
					{
						// A negative amount fills instead. Resources - MaxResources is minus the
						// free space, so Max picks the smaller fill. Example: amount -10 and a
						// storage at 95/100 give extracted -5, which adds 5 and leaves -5 for the
						// next storage.
						int extracted = Mathx.Max(remainingAmount, res.Resources - res.MaxResources);

						res.AddResources(-extracted);

						remainingAmount -= extracted;

						if (remainingAmount >= 0)
							break;
					}
				}
			}
		}

		// This is skipped when nothing moved, which also covers an amount of 0. Example: amount 10
		// with 4 left undrained gives intensity 0.6.
		if (remainingAmount != amount && MediaEffectsOnDrain is not null)
		{
			Vector2 worldPoint = ship.TransformPointToWorld(effectParams.HitPart.Rect.ToRect().Center);
			Direction worldDirection = ship.TransformRotationToWorld(effectParams.HitPart.Direction);

			MultiMediaEffectNode media = MultiMediaEffectNode.Alloc(MediaEffectsOnDrain, effectParams.Sim, worldPoint, worldDirection, ship.WorldUniformScale, false);
			media.Parameters.AddBuffs(effectParams.Buffs);
			media.Parameters.FrameOfReference = ship.Physics.Body.GetLinearVelocityFromWorldPoint(worldPoint);
			media.Parameters.WorldVelocity = media.Parameters.FrameOfReference;
			// Intensity gets big when lots of resources have been drained.
			media.Parameters.Intensity = 1f - ((float)remainingAmount / amount);
			media.Parameters.RoofOpacity = ship.Renderer.RoofOpacity;
			media.Parameters.SourceLocation = effectParams.WorldPoint;
			media.Parameters.SourceShip = effectParams.SourceShip;
			media.Parameters.HitPart = effectParams.HitPart;
			media.PlayOneShot();
		}
	}
}
