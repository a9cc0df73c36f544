/*
 * Describes one part-color choice in the GUI, filled by reflective serialization from data. It is
 * keyed by its own typed ID. Every field after the sprite is optional, so missing fields keep the
 * defaults given here.
 */
using System;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Localization;
using Halfling;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Game
{
	[ReflectiveSerialization(Explicit = true)]
	class PartColorGuiRules
	{
		[Serialize] public ID<PartColorGuiRules> ColorID;
		[Serialize] public ISprite ColoredSprite;
		[Serialize(Optional = true)] public KeyString ButtonTextKey;
		[Serialize(Optional = true)] public KeyString ButtonToolTipKey;
		[Serialize(Optional = true)] public ISoundEffect ColorChangeSound;
		[Serialize(Optional = true)] public bool AllowAlpha;
		[Serialize(Optional = true)] public int SortOrder;
		[Serialize(Optional = true)] public bool ShowWithShipCommands;
		[Serialize(Optional = true)] public bool ShowInEditor;
		/// <summary>
		/// By default hue spans 0 up to just under 360, so a full turn is not repeated as 0.
		/// </summary>
		[Serialize(Optional = true)] public Range<float> HueRange = new Range<float>(0, Mathx.BitDecrement(360));
		[Serialize(Optional = true)] public Range<float> SaturationRange = new Range<float>(0, 1);
		[Serialize(Optional = true)] public Range<float> ValueRange = new Range<float>(0, 1);
		[Serialize(Optional = true)] public Range<float> AlphaRange = new Range<float>(0, 1);
	}
}
