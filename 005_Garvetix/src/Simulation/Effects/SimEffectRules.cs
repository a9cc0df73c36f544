using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Simulation.Effects
{
	/// <summary>
	/// Game-side effect definitions. SimEffectRules create SimEffects and can thus support storing
	/// C# references to other Game-side objects, etc.
	/// </summary>
	[SerializeContent(Explicit = true)]
	[SerialBaseType(Explicit = true, ValueFieldName = "")]
	abstract class SimEffectRules
	{
		/// <summary>
		/// Optional; a zero or negative delay plays at once.
		/// </summary>
		[Serialize(Optional = true)] public Time Delay;
		[Serialize(Optional = true)] public bool IgnoreIntensity;

		public abstract SimEffect CreateGameEffect(EffectParameters parameters);
	}
}
