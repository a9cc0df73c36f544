/*
 * Serializable hit-effect rules, with an ID, that resume an effect from resume data; the type is
 * written in a Type field.
 */
using Halfling.Serialization;

namespace Garvetix.Simulation.HitEffects
{
	[SerialBaseType(TypeFieldName = "Type", ValueFieldName = "", Explicit = true)]
	internal interface IResumableHitEffectRules
	{
		int ID { get; }

		void ResumeEffect(EffectResumeData data);
	}
}
