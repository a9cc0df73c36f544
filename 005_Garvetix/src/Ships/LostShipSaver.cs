using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Garvetix.Localization;
using Halfling;
using Halfling.IO;
using Halfling.Logging;

namespace Garvetix.Ships;

internal static class LostShipSaver
{
    /// <summary>
    /// Counts calls that have not finished yet. It is changed only through Interlocked because it
    /// is updated from several threads.
    /// </summary>
    private static int _threadCount = 0;

    /// <summary>
    /// Can the application exit without potentially interrupting a thread still saving a lost ship?
    /// </summary>
    public static bool IsReadyToExit => _threadCount <= 0;

    /// <summary>
    /// The method is async void, so callers cannot await it and must poll IsReadyToExit before
    /// exiting. The counter is increased first so an exit check never misses a save that has
    /// already started.
    /// </summary>
    public static async void OnShipPotentiallyLost(Ship ship, bool disposeWhenDone, bool asynchronous)
    {
        if (ship == null) throw new ArgumentNullException(nameof(ship));

        Interlocked.Increment(ref _threadCount);

        if (ship.Metadata.HasUnsavedChanges && Settings.SaveLostShips)
        {
            // Save ship
            var path = GetFilepath(ship.Metadata.ShipName);
            // A separate thread is used here rather than the thread pool; the await returns only
            // after the save has finished.
            if (asynchronous)
            {
                var tcs = new TaskCompletionSource<object>();
                new Thread(() =>
                {
                    SaveLostShip(ship, path);
                    tcs.SetResult(null);
                }).Start();
                await tcs.Task;
            }
            else
            {
                SaveLostShip(ship, path);
            }

            // Remove old lost ships
            GameApp.RemoveOldFiles(Paths.LostShipsFolder, ".ship.png",
                Mathx.Max(Settings.LostShipsTokeep, 1)
            );
        }

        if (disposeWhenDone)
            ship.Dispose();

        // Because the save catches its own errors, an exception there does not skip this
        // decrement.
        Interlocked.Decrement(ref _threadCount);
    }

    /// <summary>
    /// Errors are only logged, so a failed save never throws.
    /// </summary>
    private static void SaveLostShip(Ship ship, AbsolutePath path)
    {
        try
        {
            Directory.CreateDirectory(Paths.LostShipsFolder);
            ship.SaveDesignAs(path, false, out _);
        }
        catch (Exception e)
        {
            Logger.LogError("Error saving lost ship:");
            Logger.LogError(e.ToString());
        }
    }

    /// <summary>
    /// This creates an empty file to claim the name, so two saves running at the same time cannot
    /// pick the same path. It loops until a name is free or a file cannot be created there.
    /// </summary>
    private static AbsolutePath GetFilepath(string shipName)
    {
        if (string.IsNullOrWhiteSpace(shipName))
        {
            shipName = Strings.GetText("Misc/DefaultShipName");
        }

        string filename = shipName + ".ship.png";
        AbsolutePath path = Paths.LostShipsFolder / filename;

        // Avoid overwriting existing files
        int i = 2;
        while (!TryCreateFile(path))
        {
            // The name is not taken, so creation failed for another reason; the save reports it.
            if (!File.Exists(path))
                break;

            // Example: if "Ship.ship.png" is taken, the names tried next are "Ship (2).ship.png",
            // then "Ship (3).ship.png".
            filename = shipName + $" ({i})" + ".ship.png";
            path = Paths.LostShipsFolder / filename;
            i++;
        }

        return path;
    }

    /// <summary>
    /// If the file already exists, will not create one.
    /// </summary>
    /// <returns>False if the file already exists or cannot be created, and in that case won't create a file.</returns>
    private static bool TryCreateFile(AbsolutePath path)
    {
        if (File.Exists(path))
        {
            return false;
        }

        try
        {
            // FileMode.CreateNew fails if the file exists, which covers a race after the
            // File.Exists check.
            FileStream stream = new FileStream(path, FileMode.CreateNew);
            stream.Dispose();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
