/*
 * Names one colorblind preset and gives the player, enemy and neutral colors it applies;
 * UIColorRules lists these presets.
 */
using Garvetix.Data;
using Garvetix.Localization;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Game;

[ReflectiveSerialization(Explicit = true)]
internal class ColorblindPreset
{
	[Serialize]
	public KeyString NameKey;

	[Serialize]
	public Color PlayerColor;

	[Serialize]
	public Color EnemyColor;

	[Serialize]
	public Color NeutralColor;
}
