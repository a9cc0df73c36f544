using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Scene2D.Collision;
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

    [Fact]
    public void RootedAndUnrooting_FollowTheTreesSceneRoot()
    {
        var log = new List<string>();
        var rootA = new SceneRoot("a");
        var rootB = new SceneRoot("b");
        var group = new SceneNode("group");
        var ship = new SceneNode("ship") { Parent = group };
        foreach (var node in new[] { group, ship })
        {
            node.Rooted += (s, e) => log.Add($"rooted {node.Name} under {node.Root!.Name}");
            node.Unrooting += (s, e) => log.Add($"unrooting {node.Name} from {node.Root!.Name} active={node.IsActive}");
        }

        // Joining a root: parent before child, before the subtree comes on.
        group.Parent = rootA;
        // Moving within the same root raises nothing.
        var holder = new SceneNode("holder") { Parent = rootA };
        group.Parent = holder;
        // Moving to another root: child before parent, after the subtree went off, root still known.
        group.Parent = rootB;
        group.Dispose();

        Assert.Equal(new[]
        {
            "rooted group under a", "rooted ship under a",
            "unrooting ship from a active=False", "unrooting group from a active=False",
            "rooted group under b", "rooted ship under b",
            "unrooting ship from b active=False", "unrooting group from b active=False",
        }, log);
    }

    [Fact]
    public void SettingAChildByIndex_ReplacesItInPlace()
    {
        var parent = new SceneNode("parent");
        var a = new SceneNode("a") { Parent = parent };
        var b = new SceneNode("b") { Parent = parent };
        var c = new SceneNode("c") { Parent = parent };
        var d = new SceneNode("d");

        parent.Children[1] = d;

        Assert.Equal(new[] { a, d, c }, parent.Children);
        Assert.Null(b.Parent);
        Assert.Same(parent, d.Parent);
    }

    [Fact]
    public void CollideeIsFoundOnItsCollisionLayer()
    {
        var root = new StillRoot();
        var rock = new SceneNode("rock") { Parent = root };
        var collidee = new SceneCollidee { CollisionLayer = 2 };
        rock.Components.Add(collidee);
        root.Update();

        var area = new Rect(-5, -5, 10, 10);
        Assert.Single(root.Collidables.FindIntersectsWith(area, 1u << 2));
        Assert.Empty(root.Collidables.FindIntersectsWith(area, 1u));

        // A new layer moves it there.
        collidee.CollisionLayer = 3;
        root.Update();
        Assert.Single(root.Collidables.FindIntersectsWith(area, uint.MaxValue));
        Assert.Single(root.Collidables.FindIntersectsWith(area, 1u << 3));
    }

    /// <summary>A root whose clock stands still, so it updates without the app's clock.</summary>
    private class StillRoot : SceneRoot
    {
        public StillRoot() : base("root") { }

        protected override void AdvanceClockTime() { }
    }
}
