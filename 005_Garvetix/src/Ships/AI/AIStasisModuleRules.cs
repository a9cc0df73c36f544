using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace Garvetix.Ships.AI
{
	/// <summary>
	/// Defines the rules governing a <see cref="AIStasisModule"/>s behavior.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(TypeFieldName = nameof(Type), ValueFieldName = "")]
	[ReflectivePortableHashing(Explicit = true)]
	internal abstract class AIStasisModuleRules
	{
		/// <summary>
		/// Takes the parameters so the module can be built with the per-ship settings.
		/// </summary>
		public abstract AIStasisModule CreateModule(AIParameters parameters);
	}
}
