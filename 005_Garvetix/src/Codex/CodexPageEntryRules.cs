using System;
using System.Diagnostics.CodeAnalysis;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Codex
{
    /// <summary>A rules entry for a codex page entry.</summary>
    /// <remarks>XML load order: CodexPages/Page/Entry</remarks>
    [ReflectiveSerialization(Explicit = true)]
    class CodexPageEntryRules
    {
        /// <summary>Optional image to be shown in this entry</summary>
        [Serialize(Optional = true)] public ISprite Image;

        /// <summary>Optional localization string to be shown in this entry</summary>
        [Serialize(Optional = true)] public Localization.KeyString TextKey;
    }

    /// <summary>
    /// Values are combined with OR and stored per page ID in Settings.CodexPageStates, so every
    /// member has to stay a separate bit.
    /// </summary>
    [Flags]
    enum CodexPageState
    {
        /// <summary>
        /// The codex page is not shown. This is the default value.
        /// </summary>
        NotShown = 0,

        /// <summary>
        /// <see cref="CodexPageRules.IsShown"/>==true
        /// </summary>
        Shown = 1 << 0,

        /// <summary>
        /// <see cref="CodexPageRules.IsSeen"/>==true
        /// </summary>
        Seen = 1 << 1,

        /// <summary>
        /// <see cref="CodexPageRules.IsHidden"/>==true
        /// </summary>
        Hidden = 1 << 2,

        /// <summary>
        /// <see cref="CodexPageRules.OnSeen"/> script was played
        /// </summary>
        OnSeenPlayed = 1 << 3,
    }

}
