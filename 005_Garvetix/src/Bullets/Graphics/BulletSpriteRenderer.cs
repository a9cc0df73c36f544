using System;
using Garvetix.Data;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Scene2D.Sprites;
using Halfling.Timing;

namespace Garvetix.Bullets.Graphics;

/// <summary>
/// Renders sprites of a bullet
/// </summary>
internal class BulletSpriteRenderer : SceneSpriteRenderer
{
	/// <summary>
	/// Extra render condition; null means always render while the bullet itself should render.
	/// </summary>
	public Func<bool> ShouldRender { get; set; }
	/// <summary>
	/// Re-exposes the base property publicly so owners can switch updating on.
	/// </summary>
	new public bool UpdatingEnabled { get => base.UpdatingEnabled; set => base.UpdatingEnabled = value; }

	/// <summary>
	/// Re-exposes the base property publicly so the rules can place the sprite in its bucket.
	/// </summary>
	new public int RenderBucket { get => base.RenderBucket; set => base.RenderBucket = value; }
	/// <summary>
	/// When set, the frame of this animation at the bullet's age (plus
	/// <see cref="AnimationOffset"/>) is drawn instead of a fixed sprite.
	/// </summary>
	public IAnimatedSprite? Animation { get; set; }
	public Time AnimationOffset { get; set; }

	private readonly Bullet _bullet;

	public BulletSpriteRenderer(Bullet bullet, ISprite sprite) : base(sprite)
	{
		_bullet = bullet;
		// Updating starts off, so sprite animation does not advance until enabled.
		UpdatingEnabled = false;
	}

	public BulletSpriteRenderer(Bullet bullet)
	{
		_bullet = bullet;
		UpdatingEnabled = false;
	}

	/// <summary>
	/// Drawing needs both the bullet's flag and the optional condition to pass.
	/// </summary>
	protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
	{
		if (_bullet.ShouldRender)
			if (ShouldRender == null || ShouldRender.Invoke())
			{
				if (Animation != null)
					Sprite = Animation.GetFrame(_bullet.Lifetime + AnimationOffset);
				base.Draw(viewport, camera, root, viewRect);
			}
	}

	/// <summary>
	/// Left empty so the base sprite update never runs.
	/// </summary>
	protected override void Update(SceneRoot root)
	{
	}
}
