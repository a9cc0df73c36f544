/*
 * Holds the build screen's settings as plain serialized fields: sprites, nine-slices, cursors,
 * colors, sounds, timings and numeric thresholds, with no logic. BuildGuiRules is the root and
 * reaches EditorGroupRules through a dictionary keyed by their IDs, and StatBarRules through an
 * array. Every type carries ReflectiveSerialization with Explicit set and every field carries
 * Serialize. Some fields marked Optional also have initializers that supply their starting values.
 */
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Gui.Data;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Timing;
using Halfling.Windows;

namespace Garvetix.Game.Gui.Build
{
    /// <summary>
    /// No field has an initializer or is set by a constructor, so reference-typed fields stay null
    /// and numeric fields stay zero until they are filled.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    internal class BuildGuiRules
    {
        [Serialize]
        public ISprite EditShipToolIcon;

        /// <summary>
        /// Keys are unique, so each group ID maps to exactly one EditorGroupRules.
        /// </summary>
        [Serialize]
        public Dictionary<ID<EditorGroupRules>, EditorGroupRules> EditorGroups;
        
        [Serialize]
        public StatBarRules[] StatBars;
        
        [Serialize]
        public MirrorLineRules MirrorLine;
        
        /// <summary>
        /// This count is paired with ErrorFlashInterval below.
        /// </summary>
        [Serialize]
        public int ErrorFlashCount;
        
        [Serialize]
        public Time ErrorFlashInterval;
        
        [Serialize]
        public Color BlueprintUnderlayColor;
        
        [Serialize]
        public Color AutoDoorValidColor;
        
        [Serialize]
        public Color AutoDoorInvalidColor;

        [Serialize]
        public Color AutoDoorInvalidCursorColor;

        /// <summary>
        /// There are two colors here and a Time interval in LegalDoorLocationInterval.
        /// </summary>
        [Serialize]
        public Color LegalDoorLocationColor1;
        
        [Serialize]
        public Color LegalDoorLocationColor2;
        
        [Serialize]
        public Time LegalDoorLocationInterval;
        
        [Serialize]
        public ISprite BlueprintsOffSprite;
        
        [Serialize]
        public ISprite BlueprintsOnSprite;
        
        [Serialize]
        public ISprite RemovePartSprite;
        
        [Serialize]
        public ISprite GrabPartSprite;
        
        [Serialize]
        public ISprite SelectPartsSprite;

        [Serialize]
        public ISprite RepairToolSprite;
        
        [Serialize]
        public ISprite ConstructionInProgressSprite;
        
        [Serialize]
        public ISprite MirrorOffSprite;
        
        [Serialize]
        public ISprite MirrorOnSprite;
        
        [Serialize]
        public NineSlice RemovePartNineSlice;
        
        [Serialize]
        public CappedLine RemovePartXLine;
        
        /// <summary>
        /// This is a float amount used alongside RemovePartXLine.
        /// </summary>
        [Serialize]
        public float RemovePartXLineRectDeflate;

        [Serialize]
        public NineSlice UnRemovePartNineSlice;
        
        [Serialize]
        public NineSlice GrabPartNineSlice;
        
        [Serialize]
        public Cursor GrabPartCursor;
        
        [Serialize]
        public Cursor RemovePartCursor;

        [Serialize]
        public Cursor SelectPartsCursor;

        [Serialize]
        public Cursor RepairCursor;
        
        [Serialize]
        public NineSlice SelectedPartNineSlice;
        
        [Serialize]
        public NineSlice SelectedMirroredPartNineSlice;
        
        [Serialize]
        public NineSlice TentativeSelectedPartNineSlice;
        
        [Serialize]
        public NineSlice TentativeSelectedMirroredPartNineSlice;
        
        [Serialize]
        public NineSlice RepairPartNineSlice;
        
        [Serialize]
        public ISprite PartSelectionOutlineSprite;
        
        [Serialize]
        public ISprite PartSelectionFillSprite;
        
        [Serialize]
        public ISprite ProhibitedZoneSprite;
        
        [Serialize]
        public ISprite DeletedTileSprite;
        
        /// <summary>
        /// Horizontal and vertical doors each get a separate Vector2 size.
        /// </summary>
        [Serialize]
        public Vector2 DeletedHorizontalDoorSpriteSize;
        
        [Serialize]
        public Vector2 DeletedVerticalDoorSpriteSize;
        
        [Serialize]
        public ISprite ConstructionBlockedSprite;
        
        [Serialize]
        public ISprite RotateLeftSprite;
        
        [Serialize]
        public ISprite RotateRightSprite;
        
        [Serialize]
        public ISprite FlipHorizontalSprite;
        
        [Serialize]
        public ISprite FlipVerticalSprite;
        
        [Serialize]
        public ISprite TrashcanSprite;
        
        [Serialize]
        public ISprite CopyPartsSprite;
        
        [Serialize]
        public ISprite CutPartsSprite;
        
        [Serialize]
        public ISprite PastePartsSprite;
        
        [Serialize]
        public ISprite DeletePartsSprite;
        
        [Serialize]
        public ISprite CancelPastePartsSprite;

        [Serialize]
        public ISoundEffect BuildSound;
        
        [Serialize]
        public ISoundEffect MakeItSoSound;
        
        [Serialize]
        public ISoundEffect BlueprintAddSound;
        
        [Serialize]
        public ISoundEffect BlueprintDeleteSound;
        
        [Serialize]
        public ISoundEffect BlueprintMakeItSoSound;
        
        [Serialize]
        public ISoundEffect RepairSound;
        
        [Serialize]
        public ISoundEffect RepairAllSound;
    
        [Serialize]
        public ISprite CommandPointsSprite;
        
        [Serialize]
        public ISprite FtlStatSprite;
        
        [Serialize]
        public ISprite StatBlockSprite;
        
        /// <summary>
        /// A Range of two colors for stat blocks, separate from the fixed command-point colors
        /// below.
        /// </summary>
        [Serialize]
        public Range<Color> StatBlockColorLerp;
        
        [Serialize]
        public Color CommandPointsSufficientColor;
        
        [Serialize]
        public Color CommandPointsInsufficientColor;
        
        [Serialize]
        public float FtlOverlayAlpha;
        
        /// <summary>
        /// The hue is given as a float range, while alpha is a single value.
        /// </summary>
        [Serialize]
        public Range<float> FtlOverlayHueRange;
        
        /// <summary>
        /// These are three line styles matched by the two int distances CrewPathLineWarningDist and
        /// CrewPathLineStrongWarningDist.
        /// </summary>
        [Serialize]
        public CappedLine CrewPathLine;
        
        [Serialize]
        public CappedLine CrewPathWarningLine;
        
        [Serialize]
        public CappedLine CrewPathStrongWarningLine;
        
        [Serialize]
        public int CrewPathLineWarningDist;
        
        [Serialize]
        public int CrewPathLineStrongWarningDist;

        /// <summary>
        /// This is a float speed for the crew path line.
        /// </summary>
        [Serialize]
        public float CrewPathLineUSpeed;
        
        /// <summary>
        /// This is a two-axis offset, stored as a Vector2.
        /// </summary>
        [Serialize]
        public Vector2 CrewPathOverlapSeparation;
    }
    
    [ReflectiveSerialization(Explicit = true)]
    internal class EditorGroupRules
    {
        [Serialize]
        public KeyString NameKey;
            
        [Serialize]
        public ISprite Icon;
        
        /// <summary>
        /// The default is int.MaxValue, the largest int, so a group without a value compares above
        /// any group that has one.
        /// </summary>
        [Serialize(Optional = true)]
        public int SortOrder = int.MaxValue;
    }
    
    [ReflectiveSerialization(Explicit = true)]
    internal class StatBarRules
    {
        [Serialize]
        public KeyString NameKey;

        [Serialize]
        public ISprite Icon;

        /// <summary>
        /// The three strings are nullable and Optional, so null stands for the absent case.
        /// </summary>
        [Serialize(Optional = true)]
        public string? NumberFormat;

        [Serialize(Optional = true)]
        public string? CustomValueTextKey;

        [Serialize(Optional = true)]
        public string? CustomTooltipTextKey;

        /// <summary>
        /// These are nullable IDs of PartStatRules, and a bar may set either one, both or neither.
        /// </summary>
        [Serialize(Optional = true)]
        public ID<PartStatRules>? RecommendedStat;

        [Serialize(Optional = true)]
        public ID<PartStatRules>? ProvidedStat;

        /// <summary>
        /// This is false when not given.
        /// </summary>
        [Serialize(Optional = true)]
        public bool AddCrewToProvidedStat;
        
        [Serialize(Optional = true)]
        public bool RoundUp;

        /// <summary>
        /// When not given, the defaults are 1.2 for this factor and 1.0 for BlocksPerValue.
        /// </summary>
        [Serialize(Optional = true)]
        public float IdealExtraSpaceFactor = 1.2f;

        [Serialize(Optional = true)]
        public float BlocksPerValue = 1.0f;
    }
}
