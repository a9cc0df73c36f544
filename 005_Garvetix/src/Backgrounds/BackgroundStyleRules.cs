using Garvetix.Data;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Backgrounds;

/// <summary>
/// One style of generated background, named by its ID (BackgroundKey.Style refers to it).
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class BackgroundStyleRules
{
	[Serialize]
	public ID<BackgroundStyleRules> ID;

	[GenericConstructor]
	private BackgroundStyleRules(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);
	}

	public override string ToString() => ID.ToString();
}
