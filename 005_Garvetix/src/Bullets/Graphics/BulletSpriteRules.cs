using Garvetix.Simulation;
using Halfling.Scene2D;
using System.Collections.Generic;
using Garvetix.Data;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Bullets.Graphics;

/// <summary>
/// A single sprite that can spin and scale over time 
/// </summary>
[SerialDerivedType(TypeName = "Sprite")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class BulletSpriteRules : BulletComponentRules
{

	/// <summary>
	/// The sprite
	/// </summary>
	[Serialize]
	public ISprite Sprite;

	/// <summary>
	/// The offset from the bullet's center that the sprite should rendered
	/// </summary>
	[Serialize(Optional = true)]
	public Vector2 Offset;

	/// <summary>
	/// Whether to render the sprite behind the source ship, above the source ship, or above everything
	/// </summary>
	[Serialize(Optional = true)]
	public BulletRenderBucket RenderBucket = BulletRenderBucket.Middle;

	/// <summary>
	/// By how much to spin the sprite over time
	/// </summary>
	[Serialize(Optional = true)]
	public Angle Spin;

	/// <summary>
	/// When set, the sprite's rendered size will be lerped between its full size at 1 and its <see cref="LerpScaleFrom"/> at 0 
	/// </summary>
	[Serialize(Optional = true)]
	public ID<BulletComponentRules>? ReduceScaleWith;

	/// <summary>
	/// When set, the sprites rendered size will be lerped between a factor's value of 0 and 1
	/// </summary>
	[Serialize(Optional = true)]
	public Vector2? LerpScaleFrom;

	/// <summary>
	/// When <see cref="ReduceScaleWith"/> is set, this configures the exponent the ReduceSizeWith factor is raised to. Can be used to grow larger as it gets
	/// lower
	/// </summary>
	[Serialize(Optional = true)]
	public float ReduceScaleExponent = 1;

	/// <summary>
	/// Time over which the scale is lerped; the lerp itself is done outside this type.
	/// </summary>
	[Serialize(Optional = true)]
	public Time LerpTime;

	/// <summary>
	/// The time from when the bullet spawns that the sprite should start rendering
	/// </summary>
	[Serialize(Optional = true)]
	public Time StartTime = Time.Zero;

	/// <summary>
	/// The sprite will stop rendering after this time from when the bullet spawns
	/// </summary>
	[Serialize(Optional = true)]
	public Time EndTime = Time.PositiveInfinity;

	/// <summary>
	/// Hangs the sprite on a node of its own under the bullet, at <see cref="Offset"/>, shown
	/// between <see cref="StartTime"/> and <see cref="EndTime"/> of the bullet's life; a scaler
	/// sizes and spins it when the rules ask for it.
	/// </summary>
	public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
	{
		var node = new SceneNode("BulletSprite") { Location = Offset };
		node.Parent = b;

		var renderer = new BulletSpriteRenderer(b, Sprite)
		{
			RenderBucket = RenderBucket.ToRenderBucket(),
			ShouldRender = () => b.Lifetime >= StartTime && b.Lifetime < EndTime,
		};
		node.Components.Add(renderer);

		if (ReduceScaleWith != null || LerpScaleFrom != null || Spin.Radians != 0f)
		{
			var factor = ReduceScaleWith != null ? (IBulletComponentFactor)b.ComponentsByID[ReduceScaleWith.Value] : null;
			node.Components.Add(new BulletSpriteScaler(factor, ReduceScaleExponent, LerpScaleFrom, LerpTime, Offset) { Spin = Spin });
		}
	}
}
