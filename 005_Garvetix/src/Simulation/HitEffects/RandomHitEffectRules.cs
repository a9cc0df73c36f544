/*
 * On each hit, picks one option by weight and runs its list of effects. The weighted wheel is
 * built once when the rules are read. Picks use the simulation's random source. For example, with
 * weights 1 and 3, the second option runs about three hits in four.
 */
#region using
using System;
using System.Collections.Immutable;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using JetBrains.Annotations;
#endregion

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Random")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class RandomHitEffectRules : HitEffectRules
	{
		[Serialize, PortableHash]
		public RandomEffect[] RandomOptions;

		private readonly FloatRouletteWheel<RandomEffect> _randomOptions;

		[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
		[ReflectiveSerialization(Explicit = true)]
		[ReflectivePortableHashing(Explicit = true)]
		public class RandomEffect
		{
			[Serialize, PortableHash]
			public MultiHitEffectRules HitEffects;
			/// <summary>
			/// A weight left out of the rules counts as 1.
			/// </summary>
			[Serialize(Optional = true), PortableHash]
			public float RandomWeight = 1;

			public void DoEffect(HitEffectParams effectParams)
			{
				if (effectParams == null)
					throw new ArgumentNullException(nameof(effectParams));
				// An option without effects still uses up its pick but does nothing.
				HitEffects?.DoEffect(effectParams);
			}
		}

		/// <summary>
		/// The wheel is filled only here, after the fields have been read, so its options match
		/// RandomOptions.
		/// </summary>
		[GenericConstructor]
		private RandomHitEffectRules(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this);
			_randomOptions = new FloatRouletteWheel<RandomEffect>();
			foreach (var effectOption in RandomOptions)
				_randomOptions.Add(effectOption, effectOption.RandomWeight);
		}

		public override void DoEffect(HitEffectParams effectParams)
		{
			// ReSharper disable once PossibleInvalidOperationException
			_randomOptions.PickRandom(effectParams.Sim.Rand).Object.DoEffect(effectParams);
		}
	}
}
