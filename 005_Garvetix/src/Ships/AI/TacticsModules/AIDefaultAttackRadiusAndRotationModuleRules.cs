using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.TacticsModules
{
	/// <summary>
	/// Rules for how to find an advantageous attack radius and
	/// rotation, based on any normally existing intents.
	///  This means it uses the saved attack radius/rotation, which can act
	/// as an intent.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedTypeAttribute(TypeName = "DefaultAttackRadiusAndRotation")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class AIDefaultAttackRadiusAndRotationModuleRules :AITacticsModuleRules
	{

		[Serialize]
		[PortableHash]
		public float AttackRotationSwitchThresholdFactor;

		[Serialize]
		[PortableHash]
		public int AttackRotationsToCheck;

		/// <summary>
		/// Optional, so it defaults to false when absent.
		/// </summary>
		[Halfling.Serialization.Serialize(Optional = true)]
		[PortableHash]
		public bool RotateOnly;

		/// <summary>
		/// Compared with a strict "&gt;", so a ship at exactly the threshold does not use the saved
		/// values. Null turns the saved values off.
		/// </summary>
		[Halfling.Serialization.Serialize(Optional = true)]
		[PortableHash]
		//Defines the point where the AI will always use
		//the saved attack radius/rotation.
		//For example, a value of 0.5f means the AI will always use it, above 50% health.
		public float? UseSavedAboveHealth;

		public override AITacticsModule CreateModule(AIParameters parameters)
		{
			return new AIDefaultAttackRadiusAndRotationModule(this);
		}
	}
}
