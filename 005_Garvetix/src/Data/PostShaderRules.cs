/*
 * Serialized record pairing a localization key string with an optional material; only the material
 * may be absent.
 */
using Garvetix.Localization;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Graphics;

namespace Garvetix.Data;

[ReflectiveSerialization(Explicit = true)]
class PostShaderRules
{
	[Serialize]
	public KeyString NameKey;

	[Serialize(Optional = true)]
	public IMaterial? Material;
}
