/*
 * Removes the chosen kinds of simulation content in one step. Each ObjectTypes flag set in Types
 * enables one block of Execute, and the blocks run in a fixed order: ships, bullets, planets,
 * POIs, nebulas, homeless space crew, nuggets, then particles. Entries removed one at a time are
 * first copied into a pooled TempList and then removed from the live collection, so no collection
 * changes while it is being enumerated.
 */
using System;
using System.Linq;
using Garvetix.Bullets;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Simulation.Doodads;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Scene2D.Particles;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ClearSimulation")]
internal class MPClearObjectsInput : MPInput
{
  /// <summary>
  /// Bitwise union of the kinds to clear. None clears nothing; All clears every kind.
  /// </summary>
  [Serialize]
  public ObjectTypes Types { get; private set; }

  public MPClearObjectsInput(ObjectTypes types)
  {
    Types = types;
  }

  public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
  {
    const ObjectTypes shipTypeMask = ObjectTypes.JunkShips | ObjectTypes.NonJunkShips | ObjectTypes.Asteroids;
    // The ship scan is skipped unless at least one of the three ship-related bits is set.
    if ((Types & shipTypeMask) != 0)
    {
      using var ships = TempList<Ship>.Alloc();
      foreach (var ship in game.Sim.Ships)
      {
          // The game mode can veto a ship's removal, and a vetoed ship stays whatever flags are
          // set.
          if (!game.Sim.Mode.AllowCullShip(ship))
                    {
            continue;
          }
        // Asteroid is tested before junk, so a ship that is both counts only as an asteroid.
        if (ship.Rules.IsAsteroid)
        {
          if ((Types & ObjectTypes.Asteroids) != 0)
          {
            ships.Add(ship);
          }
        }
        else if (ship.IsJunk)
        {
          if ((Types & ObjectTypes.JunkShips) != 0)
          {
            ships.Add(ship);
          }
        }
        else
        {
          if ((Types & ObjectTypes.NonJunkShips) != 0)
          {
            ships.Add(ship);
          }
        }
      }
      foreach (var ship in ships)
      {
        game.Sim.Ships.Remove(ship, dispose: true, handleLostShip: false);
      }
    }

    if ((Types & ObjectTypes.Bullets) != 0)
    {
      using var bullets = TempList<Bullet>.Alloc(game.Sim.Bullets);
      foreach (var bullet in bullets)
      {
        game.Sim.Bullets.Remove(bullet);
      }
    }

    if ((Types & ObjectTypes.Planets) != 0)
    {
      using var doodads = TempList<Doodad>.Alloc(game.Sim.Doodads);
      foreach (var doodad in doodads)
      {
        if (doodad is PlanetDoodad)
        {
          game.Sim.Doodads.Remove(doodad);
        }
      }
    }

    if ((Types & ObjectTypes.POIs) != 0)
    {
      using var doodads = TempList<Doodad>.Alloc(game.Sim.Doodads);
      foreach (var doodad in doodads)
      {
        if (doodad is POIDoodad)
        {
          game.Sim.Doodads.Remove(doodad);
        }
      }
    }

    if ((Types & ObjectTypes.Nebulas) != 0)
    {
      game.Sim.Nebulas.Clear();
    }

    if ((Types & ObjectTypes.HomelessSpaceCrew) != 0)
    {
      using var spaceCrew = TempList<Crew.SpaceCrew>.Alloc(game.Sim.Crew.InSpace);
      foreach (var crew in spaceCrew)
      {
        // A null home ship makes the comparison false, so crew without a home count as homeless.
        // Ships were removed earlier in this method, so this check sees the sim after that
        // removal.
        if (crew.Soul.HomeShip?.ExistsInSim(game.Sim) != true)
        {
          game.Sim.Crew.RemoveSpaceCrew(crew);
        }
      }
    }

    if ((Types & ObjectTypes.Nuggets) != 0)
    {
      game.Sim.Nuggets.Clear();
    }

    if ((Types & ObjectTypes.Particles) != 0)
    {
      foreach (var particleSystem in game.Sim.DescendantComponents.OfType<SceneParticleSystem>())
      {
        particleSystem.Clear();
      }
    }
  }

  [Flags]
  public enum ObjectTypes
  {
    None                = 0,
    JunkShips           = 1 << 0,
    NonJunkShips        = 1 << 1,
    Asteroids           = 1 << 2,
    HomelessSpaceCrew   = 1 << 3,
    Nuggets             = 1 << 4,
    Bullets             = 1 << 5,
    Planets             = 1 << 6,
    Nebulas             = 1 << 7,
    POIs                = 1 << 8,
    Particles           = 1 << 9,
      
    /// <summary>
    /// There are ten flag bits, 0 to 9, and (1 &lt;&lt; 10) - 1 = 1023 sets all of them. For
    /// example, JunkShips | Bullets = 1 | 32 = 33.
    /// </summary>
    All                 = (1 << 10) - 1
  }
}
