using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;

namespace Halfling.Scene2D.Sprites
{
    /// <summary>
    /// Draws a sprite on its node: centered on the node, at the sprite's size, turned and scaled
    /// with the node. An <see cref="IAnimatedSprite"/> shows the frame of the time this renderer has
    /// been updated for, which advances with the scene clock (or the app's, with
    /// <see cref="SceneComponent.UpdateInRealTime"/>) while updating is enabled.
    /// </summary>
    public class SceneSpriteRenderer : SceneComponent
    {
        private Time _animationTime;

        public SceneSpriteRenderer()
        {
        }

        public SceneSpriteRenderer(ISprite? sprite)
        {
            Sprite = sprite;
        }

        /// <summary>
        /// The sprite drawn; null draws nothing.
        /// </summary>
        public ISprite? Sprite { get; set; }

        protected override void Update(SceneRoot root)
        {
            _animationTime += UpdateInRealTime ? App.Clock.DeltaTime : root.Clock.DeltaTime;
        }

        protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
        {
            ISprite? sprite = Sprite is IAnimatedSprite animated ? animated.GetFrame(_animationTime) : Sprite;
            if (sprite == null)
                return;

            App.Graphics.SetToMaterial(sprite);
            using (App.Graphics.PushTransformMultiply(Node!.WorldTransform))
            {
                App.Graphics.Draw(new Quad(Rect.CenteredOn(Vector2.Zero, sprite.Size), sprite));
            }
        }
    }
}
