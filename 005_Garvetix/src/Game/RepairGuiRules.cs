/*
 * Data-read settings for the repair tool: colors for destroyed, damaged and killed counts, the
 * tool and repair-all icons, a cursor, part highlight colors and two repair sounds.
 */
using Garvetix.Data;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Localization;
using Halfling;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Windows;

namespace Garvetix.Game;

[ReflectiveSerialization(Explicit = true)]
internal class RepairGuiRules
{
	[Serialize]
	public Color PartsDestroyedTextColor;

	[Serialize]
	public Color PartsDamagedTextColor;

	[Serialize]
	public Color CrewKilledTextColor;

	[Serialize]
	public ISprite ToolIcon;

	[Serialize]
	public ISprite RepairAllIcon;

	[Serialize]
	public Cursor Cursor;

	[Serialize]
	public Color PartBorderColor;

	[Serialize]
	public Color PartFillColor;

	/// <summary>
	/// One sound for a single repair and one for repair-all.
	/// </summary>
	[Serialize]
	public ISoundEffect RepairSound;

	[Serialize]
	public ISoundEffect RepairAllSound;
}
