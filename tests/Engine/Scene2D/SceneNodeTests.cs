using Halfling.Geometry;
using Halfling.Scene2D;
using Xunit;

namespace Tests.Engine.Scene2D;

public class SceneNodeTests
{
    [Fact]
    public void RotationsTurnBetweenLocalAndWorld_WrappedIntoOneTurn()
    {
        var ship = new SceneNode("ship") { Rotation = (Direction)3f };
        var turret = new SceneNode("turret") { Parent = ship, Rotation = (Direction)0.5f };

        // 3 + 0.5 passes Pi, so the world rotation wraps to 3.5 - 2Pi.
        float wrapped = 3.5f - 2f * System.MathF.PI;
        Assert.Equal(wrapped, (float)turret.WorldRotation, 4);
        Assert.Equal(wrapped, (float)ship.TransformRotationToWorld((Direction)0.5f), 4);
        Assert.Equal(0.5f, (float)ship.TransformRotationFromWorld((Direction)wrapped), 4);

        // Setting the world rotation stores the local one under the parent.
        turret.WorldRotation = (Direction)(-3f);
        Assert.Equal(-6f + 2f * System.MathF.PI, (float)turret.Rotation, 4);
    }
}
