/*
 * Default player, enemy and neutral colors, plus colorblind presets that each name their own set
 * of these three colors.
 */
using Garvetix.Data;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Game;

[ReflectiveSerialization(Explicit = true)]
internal class UIColorRules
{
	[Serialize]
	public Color DefaultPlayerColor;

	[Serialize]
	public Color DefaultEnemyColor;

	[Serialize]
	public Color DefaultNeutralColor;

	[Serialize]
	public ColorblindPreset[] ColorblindPresets;
}
