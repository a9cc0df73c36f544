/*
 * Holds a path to a ship file and loads only its blueprints on request, synchronously or on a
 * thread-pool task. Only the path is serialized, so nothing is loaded until a load method is
 * called.
 */
using System;
using System.Threading.Tasks;
using Halfling;
using Halfling.IO;
using Halfling.Serialization;

namespace Garvetix.Ships;

[ReflectiveSerialization(Explicit = true)]
internal class LazyShipFile
{
    [Serialize]
    public AbsolutePath Filepath { get; private set; }

    public LazyShipFile(AbsolutePath filepath)
    {
        if (filepath == null) throw new ArgumentNullException(nameof(filepath));

        this.Filepath = filepath;
    }

    public Ship LoadShipBlueprints()
    {
        Ship ship = Ship.Load(this.Filepath, blueprintsOnly: true);
        ship.UpdateBlueprintValidity();
        return ship;
    }

    /// <summary>
    /// Each call loads the file again on a pool thread.
    /// </summary>
    public Task<Ship> LoadShipBlueprintsAsync() => Task.Run(() => this.LoadShipBlueprints());
}
