using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Commands;

/// <summary>
/// Where a widget's handle stands and how it is drawn: its sprite at the sprite's pixel size,
/// turned with the widget, pushed out by the pixel offset along that turn.
/// </summary>
abstract partial class CommandWidget
{
	public void Draw(float pixelToWorldScale, Vector2 origin)
	{
		var sprite = GetSprite();
		var rect   = GetRect(sprite.Size, pixelToWorldScale, origin);
		var color  = sprite.VertexColor * GetColorFactor();
		var uv     = sprite.UVRect;

		App.Graphics.SetToMaterial(sprite);
		App.Graphics.Draw(new Quad(
			new Vert(new Vector3(rect.Corner1, 0), color, uv.TopLeftCorner),
			new Vert(new Vector3(rect.Corner2, 0), color, uv.TopRightCorner),
			new Vert(new Vector3(rect.Corner4, 0), color, uv.BottomLeftCorner),
			new Vert(new Vector3(rect.Corner3, 0), color, uv.BottomRightCorner)));
	}

	/// <summary>
	/// The handle keeps its pixel size on screen, but never grows past the rules' world size or
	/// their size relative to the ship (its bounding diameter); a capped handle keeps its shape.
	/// </summary>
	protected RotRect GetRect(Vector2 spriteSize, float pixelToWorldScale, Vector2 origin)
	{
		var rotation = GetWorldRotation(origin);
		var size     = spriteSize * pixelToWorldScale;

		var scale = 1f;
		if(Rules.MaxWorldSize.X > 0 && size.X > 0)
			scale = Mathx.Min(scale, Rules.MaxWorldSize.X / size.X);
		if(Rules.MaxWorldSize.Y > 0 && size.Y > 0)
			scale = Mathx.Min(scale, Rules.MaxWorldSize.Y / size.Y);
		var shipDiameter = Command.Ship.Parts.BoundingRadius * 2;
		if(Rules.MaxShipRelativeSize.X > 0 && size.X > 0)
			scale = Mathx.Min(scale, Rules.MaxShipRelativeSize.X * shipDiameter / size.X);
		if(Rules.MaxShipRelativeSize.Y > 0 && size.Y > 0)
			scale = Mathx.Min(scale, Rules.MaxShipRelativeSize.Y * shipDiameter / size.Y);
		size *= scale;

		var center = GetWorldLocation(origin) + (Rules.PixelOffset * pixelToWorldScale).Transform(rotation);
		return new RotRect(new Rect(center - size / 2, size), center, rotation);
	}
}
