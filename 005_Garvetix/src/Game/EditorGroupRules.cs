/*
 * Data for one build editor group: a localized name key and an icon, looked up by ID in
 * BuildGuiRules.
 */
using Garvetix.Data;
using Garvetix.Localization;
using Halfling;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Game;

[ReflectiveSerialization(Explicit = true)]
internal class EditorGroupRules
{
	[Serialize]
	public KeyString NameKey;

	[Serialize]
	public ISprite Icon;
}
