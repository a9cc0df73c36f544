using System;
using System.Linq;
using Halfling;
using Halfling.Serialization;
using Microsoft.Scripting.Hosting;
using Garvetix.Localization;

namespace Garvetix.Codex
{
    /// <summary>Defines rules for a codex page in Rules.xml</summary>
    /// <remarks>XML load order: CodexPages/Page</remarks>
    [ReflectiveSerialization(Explicit = true)]
    class CodexPageRules
    {
        /// <summary>Unique ID for this page</summary>
        [Serialize] public string ID;

        /// <summary>Localizable title for this page. Appears in the title bar when this page is displayed.</summary>
        [Serialize] public KeyString TitleKey;

        /// <summary>Localizable name for this page in tabbed UI</summary>
        [Serialize] public KeyString TabNameKey;

        /// <summary>
        /// If non-null, gets executed whenever one of the game's conditions update
        /// if <see cref="IsShown"/> is currently false. If it evaluates to true, 
        /// <see cref="IsShown"/> will be set to true.
        /// </summary>
        [Serialize(Optional = true)] public CompiledCode ShowCondition;

        /// <summary>
        /// If non-null, similar to <see cref="ShowCondition"/> but only causes <see cref="IsTemporarilyShown"/>
        /// to be set to true. Useful for requesting that notification beacons be shown on gui elements
        /// when this page automatically shows/hides based on conditions.
        /// </summary>
        [Serialize(Optional = true)] public CompiledCode TempShowCondition;

        /// <summary>
        /// If non-null, gets executed when this page is "Seen" for the first time
        /// (See <see cref="IsSeen"/>)
        /// </summary>
        [Serialize(Optional = true)] public CompiledCode OnSeen;

        /// <summary>If true, the game will be automatically paused when the codex page is shown.</summary>
        [Serialize(Optional = true)] public bool AutoPause;

        /// <summary>Determines whether this page is interpreted by the tips system.</summary>
        [Serialize(Optional = true)] public bool IsTip;

        /// <summary>Entries in rendering order (bottom to top)</summary>
        [Serialize] public CodexPageEntryRules[] Entries;

        /// <summary>
        /// Property indicating whether this page is being shown to the player.
        /// Set by UI code, and may also be set via script.
        /// </summary>
        public bool IsShown
        {
            get
            {
                // A missing ID counts as not shown, and reading never adds an entry to the
                // settings.
                return Settings.CodexPageStates.TryGetValue(ID, out CodexPageState pageState) && (pageState & CodexPageState.Shown) != 0;
            }
            set
            {
                // When the ID has no entry yet, TryGetValue leaves pageState at zero, so the other
                // flags start cleared.
                Settings.CodexPageStates.TryGetValue(ID, out CodexPageState pageState);
                if (value) pageState |= CodexPageState.Shown;
                else pageState &= (~CodexPageState.Shown);
                // The whole flag set is written back under this ID, which keeps the Seen, Hidden
                // and OnSeenPlayed bits.
                Settings.CodexPageStates[ID] = pageState;
            }
        }

        /// <summary>
        /// Property indicating whether this page is being temporarily (without shifting settings)
        /// shown to the player. Set by game state, usually as controlled by <see cref="TempShowCondition"/>.
        /// </summary>
        public bool IsTemporarilyShown { get; private set; }

        /// <summary>
        /// Property inidicating whether the user has seen this page before. Usually set by UI code.
        /// </summary>
        public bool IsSeen
        {
            get
            {
                return Settings.CodexPageStates.TryGetValue(ID, out CodexPageState pageState) && (pageState & CodexPageState.Seen) != 0;
            }
            set
            {
                // This runs before the Seen bit is stored, because TryCallOnSeenScript only runs
                // the script while Seen is still clear.
                if (value)
                {
                    // Pages that are set as seen implicitly get their OnSeen callback invoked, if they haven't been
                    // invoked yet.
                    TryCallOnSeenScript();
                }
                // The state is read again after the callback, so the OnSeenPlayed bit it may have
                // stored is kept.
                Settings.CodexPageStates.TryGetValue(ID, out CodexPageState pageState);
                if (value) pageState |= CodexPageState.Seen;
                else pageState &= (~CodexPageState.Seen);
                Settings.CodexPageStates[ID] = pageState;
            }
        }

        /// <summary>
        /// Property that indicates whether this page has been hidden by the user.
        /// Usually set by UI code.
        /// </summary>
        public bool IsHidden
        {
            get
            {
                return Settings.CodexPageStates.TryGetValue(ID, out CodexPageState pageState) && (pageState & CodexPageState.Hidden) != 0;
            }
            set
            {
                Settings.CodexPageStates.TryGetValue(ID, out CodexPageState pageState);
                if (value) pageState |= CodexPageState.Hidden;
                else pageState &= (~CodexPageState.Hidden);
                // Unlike IsSeen, this stores Hidden first; the OnSeen call below still runs the
                // script because Seen is unaffected.
                Settings.CodexPageStates[ID] = pageState;

                // If this page is being hidden implicitly, invoke the OnSeen handler
                if (value) TryCallOnSeenScript();
            }
        }

        /// <summary>
        /// Returns true if this codex page is visible. A page is considered visible
        /// if <see cref="IsShown"/> || <see cref="IsTemporarilyShown"/> is true && the
        /// user has NOT chosen to hide the page. Calculated from <see cref="IsShown"/>,
        /// <see cref="IsTemporarilyShown"/> and <see cref="IsHidden"/>.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                // Hidden outranks both kinds of showing; a temporarily shown page that is also
                // hidden stays invisible.
                return (IsShown || IsTemporarilyShown) && !IsHidden;
            }
        }

        /// <summary>
        /// Executes scripts to update the make-up of the codex UI
        /// </summary>
        public void UpdateState(Game.GameRoot game)
        {
            // Once IsShown is set, neither condition runs again, so IsTemporarilyShown keeps its
            // last value.
            if (game != null && !IsShown)
            {
                if (ShowCondition != null || TempShowCondition != null)
                {
                    // The temp scope is built from whichever script exists, and both conditions
                    // then run in that one scope with the same variables.
                    using var scope = Halfling.App.Scripts.CreateTempScope(ShowCondition ?? TempShowCondition, out var scriptScope);
                    scriptScope.SetVariable("game", game.ScriptAccess);
                    scriptScope.SetVariable("stats", game.Stats);
                    scriptScope.SetVariable("sim", game.Sim.ScriptAccess);
                    // The pause input is only queued on the update that first sets IsShown,
                    // because the outer check skips later updates.
                    if (ShowCondition != null)
                        if (ShowCondition.Execute(scriptScope))
                        {
                            // Condition was met. Set state...
                            IsShown = true;

                            // Auto-pause as indicated
                            if (AutoPause)
                                game.NetManager.EnqueueInput(new Game.Multiplayer.MPSetPausedInput(true));
                        }
                    // Unlike ShowCondition, this is written on every run, so the page can become
                    // temporarily hidden again.
                    if (TempShowCondition != null)
                        IsTemporarilyShown = TempShowCondition.Execute(scriptScope);
                }
            }
        }

        /// <summary>
        /// Attempts to call the OnSeen script for this page. No-op if the script has already
        /// been called.
        /// </summary>
        public void TryCallOnSeenScript()
        {
            Settings.CodexPageStates.TryGetValue(ID, out CodexPageState pageState);
            // The flag is checked without regard to Seen, so hiding and then seeing a page still
            // runs OnSeen at most once.
            if ((pageState & CodexPageState.OnSeenPlayed) == 0) // Only do this one time per-page
            {
                // When OnSeen is null, OnSeenPlayed is never set, so this check passes again on
                // every call at no cost.
                if (OnSeen != null)
                {
                    // When Seen is already set, the script is skipped but still marked as played
                    // below.
                    if ((pageState & CodexPageState.Seen) == 0) // Only if this page *hasn't* been seen before
                    {
                        using var scope = Halfling.App.Scripts.CreateTempScope(OnSeen, out var scriptScope);
                        scriptScope.SetVariable("SetSetting", (Action<string, object>)_SetSetting);
                        OnSeen.Execute(scriptScope);

                        // The script can set any public static property on Settings by name; an
                        // unknown name makes prop null and SetValue throws.
                        static void _SetSetting(string settingName, object settingValue)
                        {
                            var prop = typeof(Settings).GetProperty(settingName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                            prop.SetValue(null, settingValue);
                        }
                    }

                    // Mark OnSeenPlayed, even if it wasn't played, so that it isn't played
                    // when the page is later set as seen.
                    pageState |= CodexPageState.OnSeenPlayed;
                    // This is only reached when OnSeen is non-null.
                    Settings.CodexPageStates[ID] = pageState;
                }
            }
        }
    }
}
