/*
 * Describes one mod read from its mod.txt and loads every mod found in the built-in and user mod
 * folders. LoadMods walks the folders from GetAllModFolders, reads each one through TryLoadMod,
 * then filters by the enabled list, game-version compatibility and duplicate IDs, editing
 * Settings.EnabledMods as it goes. A loaded mod changes the game in two steps: ApplyPreLoadMods
 * registers its strings and runs its actions against a rules file, and ApplyPostLoadMods registers
 * its ship libraries. Failures in either step are rethrown wrapped with the mod's name.
 */
using Garvetix.Localization;
using Garvetix.Ships;
using Halfling;
using Halfling.IO;
using Halfling.Logging;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Linq;

namespace Garvetix.Mods;

[ReflectiveSerialization(Explicit = true)]
class ModInfo
{
    /// <summary>
    /// IsBuiltIn and Folder are not serialized; TryLoadMod sets them after reading, from the folder
    /// it was given.
    /// </summary>
    public bool IsBuiltIn = false;
    public AbsolutePath Folder;
    /// <summary>
    /// Defaults to true when mod.txt leaves it out.
    /// </summary>
    [Serialize(Optional = true)]
    public bool ModifiesMultiplayer = true;
    [Serialize]
    public string ID;
    [Serialize]
    public string Name;
    [Serialize(Optional = true)]
    public string Version;
    [Serialize(Optional = true)]
    public string[] CompatibleGameVersions;
    [Serialize(Optional = true)]
    public string Author;
    [Serialize(Optional = true)]
    public string Description;
    [Serialize(Optional = true)]
    public AbsolutePath Logo;
    [Serialize(Optional = true)]
    public AbsolutePath StringsFolder;
    [Serialize(Optional = true)]
    public ModShipLibrary[] ShipLibraries;
    /// <summary>
    /// Run in listed order by ApplyPreLoadMods; stays empty when mod.txt has no actions.
    /// </summary>
    [Serialize(Optional = true, ReadContentOnly = true)]
    public readonly List<ModAction> Actions = [];

    [GenericConstructor]
    private ModInfo(GenericSerialReader reader)
    {
        // Fills the serialized fields from mod.txt before the name and ID are checked.
        reader.ReflectiveRead(this, false);
        Name = TextUtils.SanitizeModName(Name);
        // Only the first dot is checked, and it needs at least one character on each side: "a.b"
        // gives i=1 with length 3 and passes, while ".b" (i=0), "ab." (i=2, length 3) and "ab"
        // (i=-1) throw, so the mod fails to load.
        int i = ID.IndexOf('.');
        if ((i<1) || (i>=ID.Length-1))
        {
            throw new Exception("Mod ID '" + ID + "' must be in the form of 'author_name.mod_name'.");
        }
    }

    public void ApplyPreLoadMods(OTFile rulesFile)
    {
        try
        {
            // Strings are registered before the actions run, and the actions edit rulesFile in
            // place in list order.
            if (StringsFolder != null)
            {
                Strings.AddStringsFolder(StringsFolder);
            }
            foreach (var action in Actions)
            {
                action.ApplyAction(rulesFile);
            }
        }
        catch (Exception ex)
        {
            // Actions already applied before the failure are not undone.
            throw new Exception("Error loading mod: " + Name, ex);
        }
    }

    public void ApplyPostLoadMods()
    {
        try
        {
            if (ShipLibraries != null)
            {
                foreach (var shipLibrary in ShipLibraries)
                {
                    var nameKey = Strings.KeyString(shipLibrary.NameKey);
                    var tooltipKey = shipLibrary.TooltipKey != null ? Strings.KeyString(shipLibrary.TooltipKey) : null;
                    // A missing tooltip key passes null through; mod libraries are listed but not
                    // editable, with cloud use off.
                    ShipLibrary.Libraries.Add(new ShipLibrary.Params(nameKey, tooltipKey!, shipLibrary.Folder, showInLibrary: true, allowModifications: false, usesCloud: false));
                }
            }
        }
        catch (Exception ex)
        {
            throw new Exception("Error loading mod: " + Name, ex);
        }
    }

    public bool IsCompatibleWithGameVersion()
    {
        // A mod that lists no versions counts as incompatible, so LoadMods disables it when
        // autoDisable is set.
        if (CompatibleGameVersions == null) return false;
        // A fixed version string is accepted before the list in Versions.ModCompatibleGameVersions
        // is checked; a single match is enough.
        if (CompatibleGameVersions.Contains("0.15.18")) return true;
        foreach (var version in Versions.ModCompatibleGameVersions)
        {
            if (CompatibleGameVersions.Contains(version))
                return true;
        }
        return false;
    }

    /// <summary>
    /// enabledOnly matches Settings.EnabledMods against the folder name. errorList collects per-mod
    /// failures; without it, a broken mod.txt throws out of this method.
    /// </summary>
    public static List<ModInfo> LoadMods(
        bool enabledOnly, bool autoDisable, out bool autoDisabled,
        bool checkConflictingIDs, IList<(string Name, string Error)>? errorList = null)
    {
        autoDisabled = false;
        var loadedMods = new List<ModInfo>();

        foreach (var (folder, isBuiltIn) in GetAllModFolders())
        {
            if (enabledOnly && !Settings.EnabledMods.Contains(Path.GetFileName(folder)))
                continue;

            if (!TryLoadMod(folder, isBuiltIn, out ModInfo mod, errorList))
                continue;

            // Incompatible mods are dropped from the enabled list and reported only through
            // autoDisabled, with no error entry.
            if (autoDisable && !mod.IsCompatibleWithGameVersion())
            {
                Settings.EnabledMods.Remove(mod.Folder.Filename);
                autoDisabled = true;
                continue;
            }

            // The first mod with a given ID wins; since built-in folders are yielded first, a
            // built-in mod beats a user mod with the same ID, and the later one is reported and
            // disabled.
            if (checkConflictingIDs && loadedMods.Any(m => m.ID == mod.ID))
            {
                errorList?.Add((mod.Folder.Filename, "Multiple conflicting mod IDs: " + mod.ID +
                    "\nThe conflicting mod hasn't been loaded."));
                Settings.EnabledMods.Remove(mod.Folder.Filename);
                continue;
            }

            loadedMods.Add(mod);
        }
        return loadedMods;
    }

    /// <summary>
    /// Returns false only when errorList is given; otherwise read failures are rethrown after
    /// logging.
    /// </summary>
    public static bool TryLoadMod(
        string modFolder, bool isBuiltIn, out ModInfo? modInfo,
        IList<(string Name, string Error)>? errorList = null)
    {
        var folder = new AbsolutePath(modFolder);
        var infoFile = folder / "mod.txt";
        // A folder without mod.txt but with exactly one subfolder holding one is read from that
        // subfolder, while Folder still records the outer folder.
        if (!File.Exists(infoFile))
        {
            try
            {
                var subfolders = Directory.GetDirectories(folder);
                if (subfolders.Length == 1)
                {
                    var subfolder = new AbsolutePath(subfolders[0]);
                    var otherInfoFile = subfolder / "mod.txt";
                    if (File.Exists(otherInfoFile))
                        infoFile = otherInfoFile;
                }
            }
            catch (Exception ex)
            {
                // Listing errors are only logged, and the original mod.txt path is kept.
                Logger.LogError(ex.Message);
            }
        }

        try
        {
            var infoOTFile = new OTFile(infoFile);
            modInfo = App.ObjectTextSerializer.Read<ModInfo>(infoOTFile);
            modInfo.Folder = folder;
            modInfo.IsBuiltIn = isBuiltIn;
            return true;
        }
        catch (Exception ex)
        {
            Logger.Log(ex.ToString());
            if (errorList != null)
            {
                errorList.Add((folder.Filename, ex.ToString()));
                modInfo = null;
                return false;
            }
            else
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Ship library entry from mod.txt; NameKey and TooltipKey are string keys resolved in
    /// ApplyPostLoadMods.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    public class ModShipLibrary
    {
        [Serialize]
        public AbsolutePath Folder;
        [Serialize]
        public string NameKey;
        [Serialize(Optional = true)]
        public string? TooltipKey;
    }

    /// <summary>
    /// Lazy: folders are read as LoadMods enumerates. Built-in folders come first and are skipped
    /// when they are the same as the user folder, so no folder is yielded twice.
    /// </summary>
    private static IEnumerable<(string Folder, bool IsBuiltIn)> GetAllModFolders()
    {
        if (Directory.Exists(Paths.BuiltInModsFolder) && Paths.BuiltInModsFolder != Paths.UserModsFolder)
        {
            foreach (var folder in Directory.GetDirectories(Paths.BuiltInModsFolder))
            {
                yield return (folder, true);
            }
        }
        try
        {
            // A creation failure is only logged; the Exists check below then skips the user
            // folder.
            Directory.CreateDirectory(Paths.UserModsFolder);
        }
        catch (Exception ex)
        {
            Logger.Log(ex.ToString());
        }

        if (Directory.Exists(Paths.UserModsFolder))
        {
            foreach (var folder in Directory.GetDirectories(Paths.UserModsFolder))
            {
                yield return (folder, false);
            }
        }
    }
}
