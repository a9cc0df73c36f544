using Garvetix.Simulation;
using Halfling.Scene2D;
using System.Collections.Generic;
using Garvetix.Data;
using Halfling;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Halfling.Timing;

namespace Garvetix.Bullets.Graphics;

/// <summary>
/// A single animated sprite
/// </summary>
[SerialDerivedType(TypeName = "AnimatedSprite")] [ReflectiveSerialization(Explicit = true)] [ReflectivePortableHashing(Explicit = true)]
internal class BulletAnimatedSpriteRules : BulletComponentRules
{

	/// <summary>
	/// The animation for the sprite
	/// </summary>
	[Serialize]
	public IAnimatedSprite Animation;

	/// <summary>
	/// The local location of the sprite
	/// </summary>
	[Serialize(Optional = true)]
	public Vector2 Offset;

	/// <summary>
	/// Whether to render behind the source ship, above the source ship, or above everything
	/// </summary>
	[Serialize(Optional = true)]
	public BulletRenderBucket RenderBucket = BulletRenderBucket.Middle;

	/// <summary>
	/// The local rotation of the sprite relative to the bullet
	/// </summary>
	[Serialize(Optional = true)]
	public Angle Spin;

	/// <summary>
	/// When set, the sprites rendered size will be lerped between a factor's value of 0 and 1
	/// </summary>
	[Serialize(Optional = true)]
	public ID<BulletComponentRules>? ReduceScaleWith;

	/// <summary>
	/// When ReduceSizeWith is set, this configures the base rendered size of the sprite. When IntervalLerping, this stays constant as the animation
	/// rate changes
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
	/// Time over which the scale is lerped; the lerp itself is done outside this type.
	/// </summary>
	[Serialize(Optional = true)]
	public Time LerpTime;

	/// <summary>
	/// When set, the animation interval is lerped across <see cref="IntervalLerp"/> by this component's factor
	/// </summary>
	[Serialize(Optional = true)] 
	public ID<BulletComponentRules>? LerpIntervalWith;

	/// <summary>
	/// When <see cref="LerpIntervalWith">LerpIntervalWith</see> is set, lerps the
	/// interval between this range's min and max
	/// </summary>
	[Serialize(Optional = true)]
	public Range<float> IntervalLerp;

	/// <summary>
	/// Configures the logical time that the animation starts at
	/// </summary>
	[Serialize(Optional = true)]
	public Time AnimationOffset = Time.Zero;

	/// <summary>
	/// Parameterless constructor for the serializer, which fills the fields.
	/// </summary>
	public BulletAnimatedSpriteRules() { }

	/// <summary>
	/// Hangs the sprite on a node of its own under the bullet, at <see cref="Offset"/>, shown
	/// between <see cref="StartTime"/> and <see cref="EndTime"/> of the bullet's life; a scaler
	/// sizes and spins it when the rules ask for it.
	/// </summary>
	public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
	{
		var node = new SceneNode("BulletSprite") { Location = Offset };
		node.Parent = b;

		var renderer = new BulletSpriteRenderer(b, Animation)
		{
			RenderBucket = RenderBucket.ToRenderBucket(),
			ShouldRender = () => b.Lifetime >= StartTime && b.Lifetime < EndTime,
			Animation = Animation,
			AnimationOffset = AnimationOffset,
		};
		node.Components.Add(renderer);

		if (ReduceScaleWith != null || LerpScaleFrom != null || Spin.Radians != 0f)
		{
			var factor = ReduceScaleWith != null ? (IBulletComponentFactor)b.ComponentsByID[ReduceScaleWith.Value] : null;
			node.Components.Add(new BulletSpriteScaler(factor, ReduceScaleExponent, LerpScaleFrom, LerpTime, Offset) { Spin = Spin });
		}
	}
}
