/*
 * Routes the untyped IResumableHitEffectRules.ResumeEffect to a typed override. The saved data is
 * cast to the subclass's resume-data type, and a type mismatch throws ArgumentException.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Simulation.HitEffects;

abstract class ResumableHitEffectRules<TResumeData> : HitEffectRules, IResumableHitEffectRules where TResumeData : EffectResumeData
{
	void IResumableHitEffectRules.ResumeEffect(EffectResumeData baseData)
	{
		if (baseData is not TResumeData resumeData)
		{
			throw new ArgumentException($"Expected type {typeof(TResumeData)}, got type {baseData.GetType()}");
		}

		ResumeEffect(resumeData);
	}
	
	public abstract void ResumeEffect(TResumeData data);
}

/// <summary>
/// Saved data is written polymorphically, with the concrete type named in a "Type" field.
/// </summary>
[SerialBaseType(Explicit = true, TypeFieldName = "Type", ValueFieldName = "")]
class EffectResumeData
{
	public HitEffectParams EffectParams;

	public EffectResumeData(HitEffectParams effectParams)
	{
		EffectParams = effectParams;
	}
}
