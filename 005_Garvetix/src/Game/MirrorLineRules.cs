/*
 * Sets the look of an editor mirror line: line color, handle sprite and handle size; BuildGuiRules
 * and PaintGuiRules each hold one.
 */
using Garvetix.Data;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Windows;

namespace Garvetix.Game;

[ReflectiveSerialization(Explicit = true)]
internal class MirrorLineRules
{
	[Serialize]
	public Color MirrorLineColor;

	[Serialize]
	public ISprite HandleSprite;

	[Serialize]
	public Vector2 HandleSize;
}
