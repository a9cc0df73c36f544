/*
 * Shows a modal list of another party's mods as checkboxes so the player can pick which to install
 * or enable. In host-sync mode it also lists locally loaded gameplay mods that the other list
 * lacks, so they can be unchecked for removal. Each row's starting state comes from comparing its
 * ID and version with the installed mods. Every checkbox change re-checks whether the synchronize
 * button should be enabled. Synchronize closes the dialog and passes the checked incoming mods and
 * unchecked own mods to a new ModsDialog; Skip and Cancel only set Continue and close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Mods;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Layout;

namespace Garvetix.Gui;

class ModsSyncDialog : DialogBase
{
    /// <summary>
    /// AddMissing and SyncWithHost add a synchronize button while NotifyMissing adds none, and only
    /// SyncWithHost also lists the local mods.
    /// </summary>
    public enum ModsSyncMode
    {
        AddMissing,
        NotifyMissing,
        SyncWithHost,
    }

    private const int DEFAULT_WIDTH = 600;
    private const int DEFAULT_HEIGHT = 500;

    private readonly WindowBox _window;

    /// <summary>
    /// Holds incoming rows first, then, in SyncWithHost mode, own rows; IsOwnMod tells the two
    /// kinds apart.
    /// </summary>
    private readonly ScrollBox<ModItem> _mods;
    /// <summary>
    /// Stays null in NotifyMissing mode, so RefreshSyncButton checks it before use.
    /// </summary>
    private readonly Button? _syncBtn;
        
    /// <summary>
    /// True only after Skip; Synchronize, Cancel and the window close button all leave it false
    /// before the dialog pops itself.
    /// </summary>
    public bool Continue { get; private set; }

    #region UI event handling

    public ModsSyncDialog(IReadOnlyCollection<ModData> theirMods, ModsSyncMode mode, bool allowSkip) 
    {      
        #region Constructor parameter validation

        if (theirMods == null) throw new ArgumentNullException(nameof(theirMods));
            
        #endregion

        var root = RootWidget;

        #region Initialization

        _window = new WindowBox
        {
            Size = new IntVector2(DEFAULT_WIDTH, DEFAULT_HEIGHT),
        };
        // The starting 600x500 size is also the minimum, so the window can grow but never shrink
        // below it.
        _window.ResizeController.MinSize = _window.Size;
        _window.BoundsProvider = root;
        _window.TitleTextProvider = Strings.KeyString("ModsSync/DialogName");
        _window.AutoClose = false;
        _window.Children.BorderPadding = new(10f);
        // The close button goes through the same handler as Cancel, so closing the window also
        // leaves Continue false.
        _window.CloseButton.Clicked += OnCanceled;
        
        AddChild(_window);

        // Any mode value outside the three enum members throws here, before the mod list is built.
        var descLabel = new Label
        {
            DockMode = DockMode.Top,
            TextProvider = mode switch
            {
                ModsSyncMode.AddMissing => Strings.KeyString("ModsSync/MissingMods"),
                ModsSyncMode.NotifyMissing => Strings.KeyString("ModsSync/MissingModsNoSync"),
                ModsSyncMode.SyncWithHost => Strings.KeyString("ModsSync/SyncWithHost"),
                _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
            },
        };
        descLabel.TextRenderer.Padding = new(10f, 10f, 10f, 0f);
        // XML formatting lets the localized description carry markup tags.
        descLabel.TextRenderer.XmlFormatting = true;
        descLabel.AutoSize.AutoHeightMode = AutoSizeMode.Automatic;
        _window.DockedChildren.Add(descLabel);
        
        // +++ List of mods

        _mods = new ScrollBox<ModItem>()
        {
            AnchorRect = AnchorPresets.Fill,
        };
        _mods.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
        _mods.ScrollBarController.ShowHorizontal = ScrollBarShowMode.WhenNecessary;
        _mods.ScrollBarController.ShowVertical = ScrollBarShowMode.Always;
        
        _window.AddChild(_mods);

        var installedMods = ModInfo.LoadMods(false, false, out var _, false);
        // Maps installed mod ID to version. TryAdd keeps the first entry for a repeated ID instead
        // of throwing; for example, two copies of ID "x" at versions 1.0 and 1.1 keep 1.0.
        var knownInstalledMods = new Dictionary<string, string>();
        foreach (var installedMod in installedMods)
        {
            knownInstalledMods.TryAdd(installedMod.ID, installedMod.Version);
        }

        // Each incoming mod gets a row whose checked or disabled state is decided in ModItem from
        // knownInstalledMods.
        foreach (var mod in theirMods)
        {
            var item = new ModItem(mod, knownInstalledMods);
            _mods.AddChild(item);
      
            item.SelectionChanged += OnModSelectionChanged;
        }

        if (mode == ModsSyncMode.SyncWithHost)
        {
            foreach (var ourMod in GameApp.Assets.LoadedGameplayMods)
            {
                // Own mods that theirMods already contains get no second row, because the incoming
                // copy already has one.
                if (theirMods.Contains(ourMod))
                {
                    continue;
                }
                
                // Passing true marks the row as an own mod. Such a row counts as a pending change
                // while unchecked, while an incoming row counts as one while checked.
                var item = new ModItem(ourMod, knownInstalledMods, true);
                _mods.AddChild(item);
          
                item.SelectionChanged += OnOwnModSelectionChanged;
            }
        }

        var btns = new LayoutBox();
        btns.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
        btns.DockMode = DockMode.Bottom;
        btns.Height = 60f;
        btns.NineSlice.Flags = NineSliceFlags.SetTop;
        btns.DockedChildren.BorderPadding = new(10f);
        btns.DockedChildren.WidgetPadding = new(10f);
        _window.DockedChildren.Add(btns);

        if (mode is ModsSyncMode.AddMissing or ModsSyncMode.SyncWithHost)
        {
            _syncBtn = new Button(WidgetRules.Instance.OkayButton)
            {
                DockMode = DockMode.None,
                PercentileWidth = 25,
                TextProvider = Strings.KeyString("ModsSync/Synchronize"),
                Hotkey = Inputs.General.Confirm,
            };
            _syncBtn.Clicked += OnSyncClicked;
            btns.DockedChildren.Add(_syncBtn);
    
            // Runs after all rows exist, so rows preselected in ModItem can enable the button
            // right away.
            RefreshSyncButton();
        }
        
        if (allowSkip)
        {
            var skipBtn = new Button(WidgetRules.Instance.OkayButton)
            {
                DockMode = DockMode.None,
                PercentileWidth = 25,
                TextProvider = Strings.KeyString("ModsSync/Skip"),
            };
            skipBtn.Clicked += OnSkipClicked;
            btns.DockedChildren.Add(skipBtn);
        }

        // Cancel is added in every mode, docked to the right of the optional buttons.
        var cancelBtn = new Button()
        {
            DockMode = DockMode.Right,
            PercentileWidth = 25,
            TextProvider = Strings.KeyString("Misc/Cancel"),
            Hotkey = Inputs.General.Cancel,
        };
        cancelBtn.Clicked += OnCanceled;
        btns.DockedChildren.Add(cancelBtn);
        
        // --------------------
        
        #endregion Initialization

        WidgetRules.AddDialogTweens(this, _window);
        WidgetRules.AddBlur(_window);
    }

    /// <summary>
    /// Synchronize leaves Continue false. The dialog pops itself before pushing ModsDialog, so the
    /// new dialog ends up on top of the state stack.
    /// </summary>
    private void OnSyncClicked(object sender, EventArgs e)
    {
        Continue = false;

        GameApp.Director.PopState(this);
        
        var install = new ModsDialog();
        GameApp.Director.PushState(install);
        // The first sequence is the checked incoming mods and the second is the unchecked own
        // mods. Both are deferred LINQ queries over _mods.Children and run when SynchronizeMods
        // enumerates them.
        install.SynchronizeMods(
            _mods.Children
                .Where(item => !item.IsOwnMod && item.IsSelected)
                .Select(item => item.Mod),
            _mods.Children
                .Where(item => item.IsOwnMod && !item.IsSelected)
                .Select(item => item.Mod)
        );
    }

    private void OnSkipClicked(object sender, EventArgs e)
    {
        Continue = true;
        GameApp.Director.PopState(this);
    }

    private void OnCanceled(object sender, EventArgs e)
    {
        Continue = false;
        GameApp.Director.PopState(this);
    }

    /// <summary>
    /// The button is enabled when any row differs from its no-change state. For example, with an
    /// unchecked incoming row and a checked own row, false == false and true == true give no
    /// change, so it is disabled; checking the incoming row makes true != false and enables it.
    /// </summary>
    private void RefreshSyncButton()
    {
        if (_syncBtn != null)
        {
            _syncBtn.SelfInputActive = _mods.Children.Any(item => item.IsSelected != item.IsOwnMod);
        }
    }

    private void OnModSelectionChanged(object sender, EventArgs e)
    {
        RefreshSyncButton();
    }

    private void OnOwnModSelectionChanged(object sender, EventArgs e)
    {
        RefreshSyncButton();
    }

    #endregion UI event handling

    /// <summary>
    /// A checkbox row for one mod, with a right-aligned line giving the reason it is listed.
    /// </summary>
    private class ModItem : ToggleButton
    {
        public ModData Mod { get; }
        public bool IsOwnMod { get; }
        
        /// <summary>
        /// The notOnHost flag becomes IsOwnMod. The branches below choose the row's reason text,
        /// preselection and whether it can be toggled.
        /// </summary>
        public ModItem(ModData mod, Dictionary<string, string> installedMods, bool notOnHost = false) : base(Style.CheckBox)
        {
            if (mod == null) throw new ArgumentNullException(nameof(mod));

            Mod = mod;
            IsOwnMod = notOnHost;

            // An InstallSource outside User, BuiltIn and Workshop throws.
            var installSource = mod.InstallSource switch
            {
                ModInstallSource.User => Strings.GetText("Mods/UserMod"),
                ModInstallSource.BuiltIn => Strings.GetText("Mods/BuiltInMod"),
                ModInstallSource.Workshop => Strings.FormatText("Mods/WorkshopModIDFmt", mod.SteamID),
                _ => throw new ArgumentOutOfRangeException(),
            };

            Height = 50f;
            // Name, version and ID are XML-escaped because the text is rendered as markup. A null
            // version shows as a bare "v".
            Text = $"{mod.Name.EscapeForXml()}  <fame_color>v{(mod.Version ?? "").EscapeForXml()}</fame_color>"
                + $"\n<gray><s14>{mod.ID.EscapeForXml()} ({installSource})</s14></gray>";
            StateNormalTextRenderer.XmlFormatting = true;
            StateHighlightedTextRenderer.XmlFormatting = true;
            StatePressedTextRenderer.XmlFormatting = true;
            // Disabled rows copy the normal text and nine-slice settings, so they look like normal
            // rows.
            StateDisabledTextRenderer.CopySettingsFrom(StateNormalTextRenderer);
            StateDisabledNineSlice.CopySettingsFrom(StateNormalNineSlice);
            ToggleRectController.BorderPadding = new(10f, 2f, 2f, 2f);

            // A second renderer shares the label's rect and draws the reason text right-aligned
            // over the same area.
            var reasonText = new WidgetTextRenderer(StateNormalTextRenderer.RectProvider);
            reasonText.CopySettingsFrom(StateNormalTextRenderer);
            reasonText.HAlignment = Halfling.Graphics.Text.HAlignment.Right;
            Components.Add(reasonText);

            if (notOnHost)
            {
                reasonText.TextProvider = Strings.KeyString("ModsSync/NotOnHost");
            }
            else if (installedMods.TryGetValue(mod.ID, out var installedVersion))
            {
                // Versions are compared as plain strings, so "1.0" and "1.00" count as different.
                // A matching installed mod only needs enabling, so its row is preselected.
                if (installedVersion == mod.Version)
                {
                    reasonText.TextProvider = Strings.KeyString("ModsSync/NotEnabled");
                    IsSelected = true;
                }
                else
                {
                    // Example: incoming "a" at version "2" with "a" at version "1" installed shows
                    // both versions, with "unknown" used for a null one, and the row is locked.
                    reasonText.TextProvider = Strings.KeyStringFmt("ModsSync/WrongVersion",
                        installedVersion ?? Strings.GetText("Misc/Unknown"), mod.Version ?? Strings.GetText("Misc/Unknown"));
                    SelfInputActive = false;
                }
            }
            else
            {
                // A mod that is not installed but has a SteamID is preselected. Without a SteamID
                // the row is locked, since the dialog offers no way to get the mod.
                if (mod.SteamID is not null)
                {
                    reasonText.TextProvider = Strings.KeyString("ModsSync/NotSubscribed");
                    IsSelected = true;
                }
                else
                {
                    reasonText.TextProvider = Strings.KeyString("ModsSync/NotInstalled");
                    SelfInputActive = false;
                }
            }
        }
    }
}
