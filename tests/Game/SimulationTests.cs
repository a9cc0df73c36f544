using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Garvetix;
using Garvetix.Bullets;
using Garvetix.Data;
using Garvetix.Gui;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Thrusters;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Halfling;
using Halfling.Application;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.ObjectText;
using Halfling.Serialization;
using Xunit;

namespace Tests.Game;

/// <summary>
/// The simulation: ships built from rules (tests/Game/Data/simulation.rules) and a blueprint inside
/// a SimRoot, stepped one tick at a time as the lockstep network manager steps it. A bullet's hit
/// takes health from the part it hits, and a ship moves under its thrusters; the starter ship the
/// game ships fights and flies the same way. The game runs on the headless platform with its own
/// data, as it starts on this machine (see <see cref="BootedGame"/>).
/// </summary>
[Collection("Gui")]
public class SimulationTests
{
    [Fact]
    public void BulletHit_TakesItsDamageFromThePartItHits()
    {
        InBootedGame((sim, shipRules, bulletRules) =>
        {
            // A bullet of another player's ship flies at the hull of a ship and takes its damage
            // (7) from the part's health as it hits, then is gone.
            var hullRules = shipRules.PartsByID[new ID<PartRules>("test.hull")];
            var target = BuildShip(shipRules, "Target", 0, new Vector2(0, 0), (hullRules, new IntVector2(0, 0)));
            var shooter = BuildShip(shipRules, "Shooter", 1, new Vector2(0, -300), (hullRules, new IntVector2(0, 0)));
            sim.Ships.Add(target);
            sim.Ships.Add(shooter);
            var hull = target.Parts.Single();
            int healthBefore = hull.Health;
            var aim = hull.DetWorldCenter;
            var from = aim + new Vector2(-3, 0);
            var bullet = new Bullet(bulletRules, new BulletParams(sim, shooter, shooter.Parts.Single(), default, hull, target, from,
                from.DirectionTo(aim), Vector2.Zero, Vector2.Zero, sim.LogicalTime), null);
            sim.Bullets.Add(bullet);
            Step(sim, 120, () => sim.Bullets.Count == 0);
            Assert.Empty(sim.Bullets);
            Assert.Equal(healthBefore - 7, hull.Health);
        });
    }

    [Fact]
    public void Weapon_FallsBackToTheAttackTarget_OnlyWhileItIsInTheSim()
    {
        InBootedGame((sim, _, _) =>
        {
            // A starter ship's turret with no target of its own aims at the ship its ship is told
            // to attack; once that ship is taken out of the sim, the turret has no ship target.
            var ships = AddStarterShips(sim);
            var turret = ships[0].Parts.SelectMany(p => p.Components.OfType<Weapon>()).Single();
            ships[0].Commands.EnqueueCommand(new AttackCommand(ships[0], sim.AllocLocalCommandID(), ships[1]));
            Assert.Same(ships[1], turret.GetShipTarget(checkRange: true, checkProhibited: true));
            sim.Ships.Remove(ships[1], dispose: false, handleLostShip: false);
            Assert.Null(turret.GetShipTarget(checkRange: true, checkProhibited: true));
        });
    }

    [Fact]
    public void Thrusters_MoveTheShipAlongTheirPush()
    {
        InBootedGame((sim, shipRules, _) =>
        {
            // A ship with a thruster that always fires moves along the thruster's push; a ship
            // without thrusters stays put.
            var hullRules = shipRules.PartsByID[new ID<PartRules>("test.hull")];
            var thrusterRules = shipRules.PartsByID[new ID<PartRules>("test.thruster")];
            var runner = BuildShip(shipRules, "Runner", 0, new Vector2(0, 500),
                (hullRules, new IntVector2(0, 0)), (thrusterRules, new IntVector2(0, 1)));
            var idle = BuildShip(shipRules, "Idle", 0, new Vector2(0, 0), (hullRules, new IntVector2(0, 0)));
            sim.Ships.Add(runner);
            sim.Ships.Add(idle);
            var thruster = runner.Parts.SelectMany(Thruster.GetAllOnPart).Single();
            var start = runner.DetWorldCenter;
            var idleStart = idle.DetWorldCenter;
            Step(sim, 60, () => false);
            var moved = runner.DetWorldCenter - start;
            var push = thruster.GetWRF().XY;
            Assert.True(moved.Length > 0.5f, $"The ship moved only {moved.Length}.");
            Assert.True(moved.Normalize().Dot(push.Normalize()) > 0.9f, $"The ship moved {moved}, its thruster pushes {push}.");
            Assert.True(idle.DetWorldCenter.DistanceTo(idleStart) < 0.5f);
        });
    }

    [Fact]
    public void ShippedStarterShips_FightWithTheirTurrets_AndFlyOnTheirThrusters()
    {
        InBootedGame((sim, _, _) =>
        {
            // Two of the game's own starter ship from the built-in ship library, of two players,
            // readied as a game readies its ships: their turrets fire the shipped bullet at each
            // other until parts lose health, while the first flies toward a point ahead of it on
            // its thruster.
            var ships = AddStarterShips(sim);
            int[] healthBefore = ships.Select(s => s.Parts.Sum(p => p.Health)).ToArray();
            var start = ships[0].DetWorldCenter;
            ships[0].Commands.EnqueueCommand(new MoveCommand(ships[0], sim.AllocLocalCommandID(), start + new Vector2(0, -30)));

            var shippedBullet = GameApp.Rules.GetBulletRules(new ID<BulletRules>("garvetix.bullet"));
            bool shippedBulletFlew = false;
            Step(sim, 300, () =>
            {
                shippedBulletFlew |= sim.Bullets.Any(b => b.Rules == shippedBullet);
                return ships.Any(s => s.Parts.Sum(p => p.Health) < healthBefore[Array.IndexOf(ships, s)]);
            });
            Assert.True(shippedBulletFlew);
            Assert.True(ships.Any(s => s.Parts.Sum(p => p.Health) < healthBefore[Array.IndexOf(ships, s)]), "No ship lost health.");
            Step(sim, 120, () => false);
            var moved = ships[0].DetWorldCenter - start;
            Assert.True(moved.Y < -5 && Math.Abs(moved.X) < 1, $"The ship moved {moved}.");

            // A crewman bringing a turret more ammo than it has room for (a carry limit of 5, as a
            // mod's rules may give) hands over what fits and keeps the rest.
            var consumer = ships[0].Parts.SelectMany(p => p.Components.OfType<AmmoConsumer>()).First();
            var ammo = GameApp.Rules.GetAmmoRules(consumer.AmmoType);
            int maxCarried = ammo.MaxCarried;
            ammo.MaxCarried = 5;
            try
            {
                var crewman = ships[0].Crew.Assigned.First();
                consumer.Storage.AddAmmo(consumer.Storage.MaxAmmo - consumer.Storage.Ammo - 2);
                crewman.CarriedAmmo = new CarriedAmmo(5, consumer.AmmoType);
                Assert.Equal(2, consumer.ReceiveAmmo(crewman));
                Assert.Equal(3, crewman.CarriedAmmo.Quantity);
            }
            finally
            {
                ammo.MaxCarried = maxCarried;
            }

            // A turret whose rules add the ratings of turrets targeting it, given its own part as
            // its target, is rated at its own rating once.
            var turret = ships[0].Parts.SelectMany(p => p.Components.OfType<Weapon>()).Single();
            var turretRules = turret.Rules;
            turretRules.AddAIFirepowerRatingsWhenTargetedByPartCategories = new() { new ID<PartCategory>("garvetix.turret") };
            try
            {
                var selfTargets = new ReversibleDictionary<Weapon, Part> { { turret, turret.Part } };
                Assert.Equal(1f, turret.GetAIFirepowerRating(selfTargets, new Dictionary<Weapon, float>()));
            }
            finally
            {
                turretRules.AddAIFirepowerRatingsWhenTargetedByPartCategories = null;
            }
        });
    }

    /// <summary>
    /// Boots the game on its own player folder, waits for its data, and runs
    /// <paramref name="test"/> with a lockstep sim and the test rules.
    /// </summary>
    private static void InBootedGame(Action<SimRoot, ShipRules, BulletRules> test)
    {
        using var boot = BootedGame.Start();
        var (shipRules, bulletRules) = ReadTestRules();
        using var sim = new SimRoot(null, null, null, null, seed: 1, isLockstep: true);
        test(sim, shipRules, bulletRules);
    }

    /// <summary>
    /// A ship of <paramref name="rules"/> and <paramref name="playerIndex"/> at
    /// <paramref name="worldCenter"/> whose blueprint holds <paramref name="parts"/> (at rotation
    /// 0), built to match its blueprint.
    /// </summary>
    private static Ship BuildShip(ShipRules rules, string name, int playerIndex, Vector2 worldCenter, params (PartRules rules, IntVector2 location)[] parts)
    {
        var ship = new Ship(rules, name, playerIndex, 1);
        foreach (var (partRules, location) in parts)
            ship.BlueprintParts.CreateBlueprintPart(partRules, location, 0);
        Assert.True(ship.UpdateBlueprintValidity(), $"The blueprint of {name} is not valid.");
        ship.MatchPhysicalToBlueprints(false);
        Assert.Equal(parts.Length, ship.Parts.Count);
        ship.WorldCenter = worldCenter;
        return ship;
    }

    /// <summary>
    /// Runs sim ticks, one input tick each, until <paramref name="done"/> or
    /// <paramref name="maxTicks"/>.
    /// </summary>
    private static void Step(SimRoot sim, int maxTicks, Func<bool> done)
    {
        for (int i = 0; i < maxTicks && !done(); i++)
        {
            sim.OnInputTick(sim.FixedUpdater.Interval);
            sim.Update();
        }
    }

    /// <summary>
    /// The test ship and bullet rules, read from the data file beside this test.
    /// </summary>
    private static (ShipRules ship, BulletRules bullet) ReadTestRules()
    {
        var file = new OTFile(Path.Combine(Path.GetDirectoryName(ThisFile())!, "Data", "simulation.rules"));
        using var state = SerialState.BeginOperation();
        state.SetCustomObject(new Dictionary<ID<ShipRules>, ShipRules>());
        state.SetCustomObject(new Dictionary<ID<BulletRules>, BulletRules>());
        var ship = App.ObjectTextSerializer.ReadFromPath<ShipRules>(file, "Ship");
        var bullet = App.ObjectTextSerializer.ReadFromPath<BulletRules>(file, "Bullet");
        return (ship, bullet);
    }

    private static string ThisFile([CallerFilePath] string path = "") => path;

    private static Ship[] AddStarterShips(SimRoot sim)
    {
        using var library = new ShipLibrary(ShipLibrary.BuiltIn);
        var file = library.Single(s => s.ShipName == "Starter").FilePath;
        var ships = new[] { 0, 1 }.Select(player => new ShipFile(file).LoadFullShip(player, initializeCrew: true)).ToArray();
        ships[1].WorldCenter = new Vector2(20, 0);
        foreach (var ship in ships)
            sim.Ships.Add(ship);
        return ships;
    }

    [Fact]
    public void CrewDoodad_TakesTheLookItsRulesSet()
    {
        InBootedGame((sim, _, _) =>
        {
            // Crew rules that set body type 1, skin colour 2 and hair colour 1 spawn a crewman of
            // that look, with three body types of three colours each to choose from.
            var crew = GameApp.Rules.Crew;
            var bodyTypes = crew.BodyTypes;
            var body = bodyTypes[0];
            var colors = new[] { Halfling.Graphics.Color.White, Halfling.Graphics.Color.Black, Halfling.Graphics.Color.White };
            var (skins, hairs) = (body.SkinColors, body.HairColors);
            crew.BodyTypes = new[] { body, body, body };
            (body.SkinColors, body.HairColors) = (colors, colors);
            try
            {
                var text = "{ Type = \"Crew\"; ID = \"test.crew\"; CategoryKey = \"Rules/Doodads_Item_CategoryKey\"; BodyTypeIndex = 1; SkinColorIndex = 2; HairColorIndex = 1 }";
                using var state = SerialState.BeginOperation();
                state.SetCustomObject(new Dictionary<ID<Garvetix.Simulation.Doodads.DoodadRules>, Garvetix.Simulation.Doodads.DoodadRules>());
                var rules = App.ObjectTextSerializer.ReadFromPath<Garvetix.Simulation.Doodads.DoodadRules>(new OTFile(new StringReader("Doodad " + text)), "Doodad");
                var spawned = (Garvetix.Crew.SpaceCrew)rules.SpawnAt(sim, Vector2.Zero, default, new Halfling.Random.FastRand(1), null, null, null, false);
                Assert.Equal((1u, 2u, 1u), (spawned.Soul.BodyTypeIndex, spawned.Soul.SkinColorIndex, spawned.Soul.HairColorIndex));
            }
            finally
            {
                crew.BodyTypes = bodyTypes;
                (body.SkinColors, body.HairColors) = (skins, hairs);
            }
        });
    }

    [Fact]
    public void AreaDamage_OnTheRimOfALargeShield_DamagesTheShield()
    {
        // An explosion of radius 2 on the rim of a half-circle shield of radius 10, whose centre
        // lies beyond the explosion's reach, drains the shield's ammo.
        using var boot = BootedGame.Start();
        var path = Path.Combine(Path.GetDirectoryName(ThisFile())!, "Data", "simulation.rules");
        var text = File.ReadAllText(path).Replace("Components { }",
            "Components { Ammo { Type = AmmoStorage; AmmoType = \"ammo\"; MaxAmmo = 1000; StartingAmmo = 1000 }; Shield { Type = ArcShield; Radius = 10; Arc = 3.14; DrainAmmoFrom = \"Ammo\" } }");
        using var state = SerialState.BeginOperation();
        state.SetCustomObject(new Dictionary<ID<ShipRules>, ShipRules>());
        var shipRules = App.ObjectTextSerializer.ReadFromPath<ShipRules>(new OTFile(new StringReader(text), new Halfling.IO.AbsolutePath(path)), "Ship");
        using var sim = new SimRoot(null, null, null, null, seed: 1, isLockstep: true);
        var hullRules = shipRules.PartsByID[new ID<PartRules>("test.hull")];
        var shielded = BuildShip(shipRules, "Shielded", 0, new Vector2(0, 0), (hullRules, new IntVector2(0, 0)));
        var shooter = BuildShip(shipRules, "Shooter", 1, new Vector2(0, -300), (hullRules, new IntVector2(0, 0)));
        sim.Ships.Add(shielded);
        sim.Ships.Add(shooter);
        Step(sim, 2, () => false);
        var shield = Garvetix.Ships.Parts.Defenses.ArcShield.GetAllOnShip(shielded).Single();
        var sector = shield.WorldSector;
        var rim = sector.Circle.FindPointAtDirection(sector.Arc.NearEdge + (float)sector.Arc.Width / 2);
        var hit = Garvetix.Simulation.HitEffects.HitEffectParams.Alloc(sim, rim);
        hit.SourceShip = shooter;
        new Garvetix.Simulation.HitEffects.AreaDamageEffectRules { Damage = 100, Radius = 2 }.DoEffect(hit);
        Assert.True(shield.AmmoStorage!.Ammo < 1000, "The shield lost no ammo.");
    }
}
