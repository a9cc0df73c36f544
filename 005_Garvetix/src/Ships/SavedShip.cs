/*
 * Stands for a ship saved at a file path, from which it derives a display name, loads blueprints,
 * and sorts by name. The name is worked out again from the path on each read and throws if it
 * cannot be determined.
 */
using System;
using System.Threading.Tasks;
using Halfling;
using Halfling.IO;

namespace Garvetix.Ships;

internal class SavedShip : IComparable<SavedShip>
{
    public AbsolutePath FilePath { get; }
    public string ShipName
    {
        get
        {
            // Read on every access, including every CompareTo call, so sorting reads it
            // repeatedly.
            var result = Ship.GetNameFromFilename(FilePath);
            if (result == null)
                throw new Exception("Unable to determine ship name from file path: " + (string)this.FilePath);
            return result;
        }
    }

    public SavedShip(AbsolutePath filePath)
    {
        if (filePath == null) throw new ArgumentNullException(nameof(filePath));

        this.FilePath = filePath;
    }

    public Ship LoadShipBlueprints()
    {
        Ship ship = Ship.Load(this.FilePath, blueprintsOnly: true);
        ship.UpdateBlueprintValidity();
        return ship;
    }

    public Task<Ship> LoadShipBlueprintsAsync() => Task.Run(() => this.LoadShipBlueprints());

    /// <summary>
    /// A null argument throws instead of sorting first. Names are ordered by the current culture,
    /// so the order can change with the culture setting.
    /// </summary>
    public int CompareTo(SavedShip other)
    {
        if (other == null) throw new ArgumentNullException(nameof(other));
        return string.Compare(this.ShipName, other.ShipName, StringComparison.CurrentCulture);
    }
}
