/*
 * Runs its nested effects only when the hit's Target passes the filter. A part target is checked
 * together with its ship, and a bullet target through its targetable component. A hit with no part
 * or bullet target passes only when AllowNoTarget is set.
 */
#region using
using System;
using Garvetix.Bullets;
using Garvetix.Bullets.Targeting;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.PortableHashing;
using Halfling.Serialization;
using JetBrains.Annotations;
#endregion

namespace Garvetix.Simulation.HitEffects
{
	[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "TargetFilter")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class TargetFilterRules : HitEffectRules
	{
		[Serialize(Optional = true, ReadContentOnly = true), PortableHash]
		public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.All);
		[Serialize(Optional = true), PortableHash]
		public bool AllowNoTarget;
		/// <summary>
		/// Optional, so a target that passes with no effects listed does nothing.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public MultiHitEffectRules HitEffects;

		public override void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null)
				throw new ArgumentNullException(nameof(effectParams));
			if (ValidateTarget(effectParams))
			{
				HitEffects?.DoEffect(effectParams);
			}
		}

		private bool ValidateTarget(HitEffectParams effectParams)
		{
			var targetAsPart = effectParams.Target as Part;
			// A part's own ship takes precedence over TargetShip. When the target is not a part,
			// the filter gets a null part along with TargetShip.
			var targetAsShip = targetAsPart?.Ship ?? effectParams.TargetShip;
			if (Filter.ValidateHitShipAndPart(targetAsPart, effectParams.SourceShip, targetAsShip))
				return true;
			var targetAsBullet = effectParams.Target as Bullet;
			if (targetAsBullet != null)
			{
				// A bullet target is filtered through its targetable component.
				var targetable = targetAsBullet.Components.Get<BulletTargetable>();
				if (Filter.ValidateHitBullet(targetable, effectParams.SourceShip))
					return true;
			}
			// For example, a null Target with AllowNoTarget set passes, but a bullet target that
			// the filter rejected fails whatever AllowNoTarget says.
			return AllowNoTarget && targetAsPart == null && targetAsBullet == null;
		}
	}
}
