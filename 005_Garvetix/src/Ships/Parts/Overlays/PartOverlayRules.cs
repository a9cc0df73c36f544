/*
 * Shared overlay settings: whether an overlay registers for drawing when its part is selected and
 * when its ship is selected. Both are on unless set false.
 */
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Overlays;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal abstract class PartOverlayRules : OperationalPartComponentRules
{
	[Serialize(Optional = true)]
	public bool RenderWhenPartSelected = true;
	
	[Serialize(Optional = true)]
	public bool RenderWhenShipSelected = true;
}
