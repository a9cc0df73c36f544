/*
 * Defines one tutorial page loaded from rules data and tracks its per-player state. The Shown,
 * Seen and Hidden flags live in Settings.TutorialPageStates under the page ID rather than on this
 * object, while the temporary show flag is held here. UpdateState runs the page's scripted
 * conditions against the game to set the show flags, and IsVisible combines all of them for the
 * in-game list.
 */
using System;
using System.Reflection;
using Microsoft.Scripting.Hosting;
using Garvetix.Game;
using Garvetix.Localization;
using Halfling;
using Halfling.Scripting;
using Halfling.Serialization;

namespace Garvetix.Tutorials
{
    [ReflectiveSerialization(Explicit = true)]
    class TutorialPageRules
    {
        [Serialize]
        public string ID;

        [Serialize]
        public KeyString TitleKey;

        [Serialize(Optional = true)]
        public CompiledCode ShowCondition;

        [Serialize(Optional = true)]
        public CompiledCode TempShowCondition;

        [Serialize(Optional = true)]
        public CompiledCode OnSeen;

        [Serialize]
        public TutorialPageEntryRules[] Entries;

        public bool IsShown
        {
            get
            {
                Settings.TutorialPageStates.TryGetValue(ID, out TutorialPageState pageState);
                return (pageState & TutorialPageState.Shown) != 0;
            }

            set
            {
                // Each flag setter reads the current flags, changes only its own bit and writes
                // the result back under ID, so the other flags are preserved.
                Settings.TutorialPageStates.TryGetValue(ID, out TutorialPageState pageState);

                if (value)
                    pageState |= TutorialPageState.Shown;
                else
                    pageState &= ~TutorialPageState.Shown;

                Settings.TutorialPageStates[ID] = pageState;
            }
        }

        public bool IsTemporarilyShown { get; private set; }

        /// <summary>
        /// True if the player has seen this tutorial page.
        /// </summary>
        public bool IsSeen
        {
            get
            {
                Settings.TutorialPageStates.TryGetValue(ID, out TutorialPageState pageState);
                return (pageState & TutorialPageState.Seen) != 0;
            }

            set
            {
                //Lamba for set setting via script
                void _SetSetting(string settingName, object settingValue)
                {
                    var prop = typeof(Settings).GetProperty(settingName, BindingFlags.Public | BindingFlags.Static);
                    prop.SetValue(null, settingValue);
                }

                // Captured before writing so the OnSeen script runs only on the change from unseen
                // to seen, not on repeated assignments of true.
                bool wasSeen = IsSeen;
                Settings.TutorialPageStates.TryGetValue(ID, out TutorialPageState pageState);

                if (value)
                    pageState |= TutorialPageState.Seen;
                else
                    pageState &= ~TutorialPageState.Seen;

                Settings.TutorialPageStates[ID] = pageState;

                //Execute OnSeen-Script
                if (!wasSeen && value && OnSeen != null)
                {
                    using (App.Scripts.CreateTempScope(OnSeen, out ScriptScope scope))
                    {
                        scope.SetVariable("SetSetting", (Action<string, object>)_SetSetting);
                        OnSeen.Execute(scope);
                    }
                }
            }
        }

        /// <summary>
        /// True if this tutorial page should never be shown, even if it's otherwise supposed to be visible.
        /// </summary>
        public bool IsHidden
        {
            get
            {
                Settings.TutorialPageStates.TryGetValue(ID, out TutorialPageState pageState);
                return (pageState & TutorialPageState.Hidden) != 0;
            }

            set
            {
                Settings.TutorialPageStates.TryGetValue(ID, out TutorialPageState pageState);

                if (value)
                    pageState |= TutorialPageState.Hidden;
                else
                    pageState &= ~TutorialPageState.Hidden;

                Settings.TutorialPageStates[ID] = pageState;
            }
        }

        /// <summary>
        /// Hidden wins over both show flags, e.g. a page shown by its condition and then hidden
        /// from its window's okay button stays out of the list.
        /// </summary>
        public bool IsVisible => (IsShown || IsTemporarilyShown) && !IsHidden;

        public void UpdateState(GameRoot game)
        {
            // Nothing is evaluated without a game, and once a page is permanently shown its
            // conditions no longer run, so TempShowCondition stops updating too.
            if (game == null || IsShown)
                return;

            if (ShowCondition != null || TempShowCondition != null)
            {
                // One scope is created from whichever condition exists, and both conditions run in
                // it with the same game, stats and sim variables.
                using (App.Scripts.CreateTempScope(ShowCondition ?? TempShowCondition, out ScriptScope scope))
                {
                    scope.SetVariable("game", game.ScriptAccess);
                    scope.SetVariable("stats", game.Stats);
                    scope.SetVariable("sim", game.Sim.ScriptAccess);

                    if (ShowCondition != null)
                    {
                        // A true result marks the page shown for good; a false result never clears
                        // it.
                        if (ShowCondition.Execute(scope))
                            IsShown = true;
                    }

                    if (TempShowCondition != null)
                    {
                        // Unlike ShowCondition, this result overwrites the flag on every call, so
                        // the page drops out of the list as soon as the condition turns false.
                        IsTemporarilyShown = TempShowCondition.Execute(scope);
                    }
                }
            }
        }
    }
}
