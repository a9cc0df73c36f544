/*
 * Provides the build-mode tool for placing one kind of ship part, holding that part's quarter-turn
 * rotation, horizontal mirror flag and mouse offset. GetContextButtons builds the toggle, color,
 * rotate and flip buttons on first request and reuses the same instances afterwards.
 * SetPartMetadata loads stored toggle modes and colors into those buttons, filling gaps with
 * component defaults. The rotate and flip click handlers change the orientation and reset
 * _prevPartLoc. Many base-state overrides depend on IsBrushCompatible, and the
 * TileBrush.IBrushable members let a tile brush ask which tiles are out of bounds or prohibited
 * and which part rules sit on a tile.
 */
namespace Garvetix.Game.Gui.Build
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Garvetix.Data;
    using Garvetix.Game.Gui.Brushes;
    using Garvetix.Gui;
    using Garvetix.Input;
    using Garvetix.Localization;
    using Garvetix.Ships;
    using Garvetix.Ships.Parts;
    using Garvetix.Ships.Parts.UI;
    using Halfling.Geometry;
    using Halfling.Graphics;
    using Halfling.Gui;
    using Halfling.Pooling;

    #endregion

    /// <summary>
    /// Implements TileBrush.IBrushable explicitly, so those two queries are reachable only through
    /// the interface.
    /// </summary>
    internal class PartBrushState : BaseAddPartsState, TileBrush.IBrushable
    {
        #region Fields

        /// <summary>
        /// Offset between the mouse and the part, turned a quarter step with Perp on each rotation
        /// so it follows the part.
        /// </summary>
        private Vector2 _mouseLocOffset;
        private readonly bool _allowBrushes;
        private IntVector2? _grabbedPartLoc;

        /// <summary>
        /// Quarter turns in the range 0..3, wrapped by the rotate handlers; also used as an index
        /// into Part.FlipHRotate and Part.FlipVRotate.
        /// </summary>
        private int _partRot;
        private bool _partFlipX;

        private IntVector2 _startPartLoc;
        private IntVector2? _appendStartPartLoc;
        private IntVector2? _prevPartLoc;
        private IntVector2? _prevStartPartLoc;
        private TileBrush _prevBrush;
        private bool _prevRestrictShapeMode;

        private string _cursorText;

        private ImageButton _rotateLeftBtn;
        private ImageButton _rotateRightBtn;
        private ImageButton _flipXBtn;
        private ImageButton _flipYBtn;
        private List<BasePartBuildToggleButton> _toggleButtons;
        private List<PartBuildColorPickerButton> _colorButtons;
        private PartMetadata _metadata;

        #endregion

        #region Constructors

        /// <summary>
        /// Only part is required; the defaults give an unrotated, unmirrored part with zero offset,
        /// and allowBrushes false turns IsBrushCompatible off whatever the part allows.
        /// </summary>
        public PartBrushState(GameRoot game, GameGui gameGui, IBuildModeProvider buildModeProvider,
            PartRules part, int rotation = 0, bool flipX = false, Vector2 mouseLocOffset = default(Vector2),
            bool allowBrushes = true, IntVector2? grabbedPartLoc = null) :
            base(game, buildModeProvider)
        {
            if (part == null)
            {
                throw new ArgumentNullException("part");
            }

            Part = part;
            _partRot = rotation;
            _partFlipX = flipX;
            _mouseLocOffset = mouseLocOffset;
            _allowBrushes = allowBrushes;
            _grabbedPartLoc = grabbedPartLoc;
        }

        #endregion

        #region Methods

        public override void OnSelected()
        {
            base.OnSelected();
            // Drops metadata from an earlier selection; the cached buttons are kept with their
            // current modes and colors.
            _metadata = null;
        }

        // Overridden to add toggle/tuning buttons
        public override void GetContextButtons(List<Widget> btns)
        {
            base.GetContextButtons(btns);

            // Buttons are created once and reused, so every call adds the same widget instances to
            // btns.
            if (_toggleButtons == null)
            {
                _toggleButtons = CreateToggleButtons();
            }

            btns.AddRange(_toggleButtons);
            // Runs after the buttons are added, so each call revalidates modes against locks for
            // the ship selected now.
            for (int i = 0; i < _toggleButtons.Count; i++)
            {
                // The available choices depend on the currently-selected ship,
                // so recompute them each time the buttons are requested
                SetAvailableChoices(_toggleButtons[i]);
            }

            if (_colorButtons == null)
            {
                _colorButtons = CreateColorButtons();
            }

            btns.AddRange(_colorButtons);

            // Rotate buttons appear only for rotateable parts, so their hotkeys are live only
            // then.
            if (Part.IsRotateable)
            {
                btns.Add(_rotateLeftBtn ?? (_rotateLeftBtn = CreateRotateLeftButton()));
                btns.Add(_rotateRightBtn ?? (_rotateRightBtn = CreateRotateRightButton()));
            }

            // Offered when the part can mirror, or when a horizontal flip maps the current
            // rotation to a different one. For example, if FlipHRotate[1] is 3, the button shows
            // at rotation 1 even for a non-flippable part. Because this depends on _partRot, the
            // button can come and go as the part turns.
            if (Part.IsFlippable || (Part.IsRotateable && Part.FlipHRotate[_partRot] != _partRot))
            {
                btns.Add(_flipXBtn ?? (_flipXBtn = CreateFlipXButton()));
            }

            if (Part.IsFlippable || (Part.IsRotateable && Part.FlipVRotate[_partRot] != _partRot))
            {
                btns.Add(_flipYBtn ?? (_flipYBtn = CreateFlipYButton()));
            }
        }

        /// <summary>
        /// Copies stored toggle modes and colors onto the buttons, creating the buttons if
        /// GetContextButtons has not run yet. Modes set here are checked against locked choices
        /// only when SetAvailableChoices next runs. A null metadata throws.
        /// </summary>
        public void SetPartMetadata(PartMetadata metadata)
        {
            if (metadata == null)
            {
                throw new ArgumentNullException("metadata");
            }

            _metadata = metadata;
            if (_toggleButtons == null)
            {
                _toggleButtons = CreateToggleButtons();
            }

            foreach (BasePartBuildToggleButton toggleButton in _toggleButtons)
            {
                int mode;
                // An ID absent from the metadata falls back to the part component's Default value.
                if (!metadata.UIToggles.TryGetValue(toggleButton.Rules.ToggleID, out mode))
                {
                    mode = Part.UIToggleComponentsByID[toggleButton.Rules.ToggleID].Default;
                }

                toggleButton.Mode = mode;
            }

            if (_colorButtons == null)
            {
                _colorButtons = CreateColorButtons();
            }

            foreach (PartBuildColorPickerButton colorButton in _colorButtons)
            {
                Color color;
                if (!metadata.UIColors.TryGetValue(colorButton.Rules.ColorID, out color))
                {
                    color = Part.UIColorComponentsByID[colorButton.Rules.ColorID].Default;
                }

                colorButton.Color = color;
            }
        }

        /// <summary>
        /// Builds one button per toggle component of the part, in component order, skipping those
        /// whose GUI rules have ShowInEditor off. Each new button's choices are filtered at once.
        /// </summary>
        private List<BasePartBuildToggleButton> CreateToggleButtons()
        {
            List<BasePartBuildToggleButton> toggleButtons = new List<BasePartBuildToggleButton>();
            foreach (PartUIToggleRules uiComp in Part.Components.OfType<PartUIToggleRules>())
            {
                PartToggleGuiRules buttonRules = Game.Rules.GameGui.ToggleGuisByID[uiComp.ToggleID];
                if (!buttonRules.ShowInEditor)
                {
                    continue;
                }

                BasePartBuildToggleButton toggleBtn = BasePartBuildToggleButton.Create(Game.Gui, buttonRules);
                SetAvailableChoices(toggleBtn);
                toggleButtons.Add(toggleBtn);
            }

            return toggleButtons;
        }

        /// <summary>
        /// Collects the choices not locked by the game mode for the selected ship. It uses the
        /// component's AvailableChoices list when present, otherwise every ModeNum in the button
        /// rules. For example, choices 0, 1 and 2 with 2 locked give {0, 1}. If the part has no
        /// component with this ToggleID, the set stays empty. The current Mode is then replaced by
        /// the game mode's valid choice. The pooled set is returned when the using block ends.
        /// </summary>
        private void SetAvailableChoices(BasePartBuildToggleButton btn)
        {
            using (var availableChoices = TempHashSet<int>.Alloc())
            {
                var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
                if (Part.UIToggleComponentsByID.TryGetValue(btn.Rules.ToggleID, out var uiComp))
                {
                    if (uiComp.AvailableChoices != null)
                    {
                        for (var i = 0; i < uiComp.AvailableChoices.Count; i++)
                        {
                            var choice = uiComp.AvailableChoices[i];
                            if (!Game.Mode.IsToggleChoiceLocked(Part, uiComp.ToggleID, choice, ship))
                            {
                                availableChoices.Add(choice);
                            }
                        }
                    }
                    else
                    {
                        for (var i = 0; i < btn.Rules.Choices.Length; i++)
                        {
                            var choice = btn.Rules.Choices[i].ModeNum;
                            if (!Game.Mode.IsToggleChoiceLocked(Part, uiComp.ToggleID, choice, ship))
                            {
                                availableChoices.Add(choice);
                            }
                        }
                    }
                }

                btn.SetAvailableChoices(availableChoices);
                btn.Mode = Game.Mode.GetValidToggleChoice(Part, btn.Rules.ToggleID, btn.Mode, ship);
            }
        }

        /// <summary>
        /// Same filtering as CreateToggleButtons but for color components; no availability step
        /// applies to colors.
        /// </summary>
        private List<PartBuildColorPickerButton> CreateColorButtons()
        {
            List<PartBuildColorPickerButton> colorButtons = new List<PartBuildColorPickerButton>();
            foreach (PartUIColorRules uiComp in Part.Components.OfType<PartUIColorRules>())
            {
                PartColorGuiRules buttonRules = Game.Rules.GameGui.ColorGuisByID[uiComp.ColorID];
                if (!buttonRules.ShowInEditor)
                {
                    continue;
                }

                colorButtons.Add(new PartBuildColorPickerButton(Game.Gui, buttonRules));
            }

            return colorButtons;
        }

        /// <summary>
        /// An edit target must use the same ship rules as the part; HudInfo applies the same test.
        /// </summary>
        protected override bool CanEdit(Ship ship)
        {
            return ship.Rules == Part.ShipRules;
        }

        #region Events

        /// <summary>
        /// Counter-rotates with wrap, for example 0 becomes 3 and 2 becomes 1. The offset takes the
        /// negated Perp, the inverse turn of the right-rotate handler.
        /// </summary>
        private void OnRotateLeftClicked(object sender, EventArgs e)
        {
            if (_partRot > 0)
            {
                _partRot--;
            }
            else
            {
                _partRot = 3;
            }

            _prevPartLoc = null;
            _mouseLocOffset = -_mouseLocOffset.Perp();
        }

        private void OnRotateRightClicked(object sender, EventArgs e)
        {
            if (_partRot < 3)
            {
                _partRot++;
            }
            else
            {
                _partRot = 0;
            }

            _prevPartLoc = null;
            _mouseLocOffset = _mouseLocOffset.Perp();
        }

        /// <summary>
        /// With a single mirror flag, a horizontal flip toggles it and swaps quarter turns 1 and 3,
        /// leaving 0 and 2. For example, rotation 1 unmirrored becomes rotation 3 mirrored. Parts
        /// that cannot mirror instead take a replacement rotation from FlipHRotate.
        /// </summary>
        private void OnFlipXClicked(object sender, EventArgs e)
        {
            if (Part.IsFlippable)
            {
                _partFlipX = !_partFlipX;
                switch (_partRot)
                {
                    case 1:
                        _partRot = 3;
                        break;
                    case 3:
                        _partRot = 1;
                        break;
                }
            }
            else
            {
                _partRot = Part.FlipHRotate[_partRot];
            }

            _prevPartLoc = null;
        }

        /// <summary>
        /// A vertical flip is stored as the horizontal mirror plus a half turn, so it toggles the
        /// same flag but swaps 0 and 2 and leaves 1 and 3. Non-mirroring parts use FlipVRotate.
        /// </summary>
        private void OnFlipYClicked(object sender, EventArgs e)
        {
            if (Part.IsFlippable)
            {
                _partFlipX = !_partFlipX;
                switch (_partRot)
                {
                    case 0:
                        _partRot = 2;
                        break;
                    case 2:
                        _partRot = 0;
                        break;
                }
            }
            else
            {
                _partRot = Part.FlipVRotate[_partRot];
            }

            _prevPartLoc = null;
        }

        /// <summary>
        /// When brush compatible, these settings come from the current brush. Otherwise overwrite
        /// is not forced, expensive algorithms run, and crew paths and buffs are shown.
        /// </summary>
        protected override bool ForceAllowOverwrite()
        {
            return IsBrushCompatible && _buildModeProvider.Brush.AlwaysAllowOverwrite;
        }

        protected override bool SuppressExpensiveAlgorithms()
        {
            return IsBrushCompatible && _buildModeProvider.Brush.SuppressExpensiveAlgorithms;
        }

        protected override bool ShowCrewPaths()
        {
            return !IsBrushCompatible || _buildModeProvider.Brush.ShowCrewPaths;
        }

        protected override bool ShowBuffs()
        {
            return !IsBrushCompatible || _buildModeProvider.Brush.ShowBuffs;
        }

        /// <summary>
        /// These two follow IsBrushCompatible directly: same-click overwrite is prevented only
        /// without brushes, and overlapping mirrors are allowed only with them.
        /// </summary>
        protected override bool PreventSameClickOverwrite()
        {
            return !IsBrushCompatible;
        }

        protected override bool AllowOverlappingMirrors()
        {
            return IsBrushCompatible;
        }

        protected override bool ExecuteOnPressOnly()
        {
            return IsBrushCompatible && _buildModeProvider.Brush.ExecuteOnPressOnly;
        }

        /// <summary>
        /// Tiles outside the ship rules' MaxBorders count as prohibited and report inBounds false.
        /// An in-bounds tile is prohibited when the existing blueprint parts prohibit any category
        /// in Part.ProhibitedBy there. With an empty ProhibitedBy, no in-bounds tile is prohibited.
        /// </summary>
        bool TileBrush.IBrushable.IsProhibitedTile(Ship ship, IntVector2 tile, out bool inBounds)
        {
            inBounds = ship.Rules.MaxBorders.Contains(tile);
            if (!inBounds)
            {
                return true;
            }

            foreach (ID<ProhibitCategory> category in Part.ProhibitedBy)
            {
                if (ship.BlueprintParts.IsProhibitedAt(category, tile))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the rules of the Normal-rect part on the tile, or null for an empty tile, so
        /// tiles holding the same part kind yield the same object.
        /// </summary>
        object TileBrush.IBrushable.GetTileType(Ship ship, IntVector2 tile)
        {
            return ship.BlueprintParts[tile, PartRectType.Normal]?.Rules;
        }

        #endregion
        #region Build Buttons
        /// <summary>
        /// The four button builders share the square style and 50x50 size; only the two rotate
        /// buttons set a tooltip for the input-disabled state.
        /// </summary>
        private ImageButton CreateRotateLeftButton()
        {
            ImageButton btn = new ImageButton(Rules.RotateLeftSprite);
            btn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
            btn.Size = new IntVector2(50, 50);
            btn.ToolTips.TextProvider = Strings.KeyString("BuildBox/RotateLeftTip");
            btn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/CantRotateTip");
            btn.Hotkey = Inputs.Design.RotateLeft;
            btn.Clicked += OnRotateLeftClicked;
            return btn;
        }
        private ImageButton CreateRotateRightButton()
        {
            ImageButton btn = new ImageButton(Rules.RotateRightSprite);
            btn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
            btn.Size = new IntVector2(50, 50);
            btn.ToolTips.TextProvider = Strings.KeyString("BuildBox/RotateRightTip");
            btn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/CantRotateTip");
            btn.Hotkey = Inputs.Design.RotateRight;
            btn.Clicked += OnRotateRightClicked;
            return btn;
        }
        private ImageButton CreateFlipXButton()
        {
            ImageButton btn = new ImageButton(Rules.FlipHorizontalSprite);
            btn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
            btn.Size = new IntVector2(50, 50);
            btn.ToolTips.TextProvider = Strings.KeyString("BuildBox/FlipXTip");
            btn.Hotkey = Inputs.Design.FlipX;
            btn.Clicked += OnFlipXClicked;
            return btn;
        }
        private ImageButton CreateFlipYButton()
        {
            ImageButton btn = new ImageButton(Rules.FlipVerticalSprite);
            btn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
            btn.Size = new IntVector2(50, 50);
            btn.ToolTips.TextProvider = Strings.KeyString("BuildBox/FlipYTip");
            btn.Hotkey = Inputs.Design.FlipY;
            btn.Clicked += OnFlipYClicked;
            return btn;
        }
        #endregion

        #endregion

        #region Nested Types

        public PartRules Part { get; }

        /// <summary>
        /// Lists one line per type category with a finite cap, as count/max. For example, 3 of 4
        /// gives "noun: &lt;b&gt;3/4&lt;/b&gt;", and 4 of 4 is wrapped in bad tags. Returns null
        /// with no single editable ship selected, and an empty string when every category is
        /// uncapped.
        /// </summary>
        public override string HudInfo
        {
            get
            {
                var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
                if (ship == null || !CanEdit(ship))
                {
                    return null;
                }
                // The pooled builder is released at the end of the getter, after ToString has
                // copied its text.
                using var tsb = Halfling.Pooling.TempStringBuilder.Alloc(out var sb);
                foreach (var category in Part.TypeCategories)
                {
                    var max = Part.ShipRules.GetCategoryMax(category);
                    // A max of int.MaxValue is treated as no cap, and that category gets no line.
                    if (max >= int.MaxValue) continue;
                    if (sb.Length > 0)
                    {
                        sb.AppendLine();
                    }
                    var count = ship.BlueprintParts.GetPartsInCategory(category).Count;
                    if (count < max)
                    {
                        sb.Append($"{Part.ShipRules.GetCategoryPluralNoun(category)}: <b>{count}/{max}</b>");
                    }
                    else
                    {
                        sb.Append($"<bad>{Part.ShipRules.GetCategoryPluralNoun(category)}: <b>{count}/{max}</b></bad>");
                    }
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Both this state's constructor flag and the part's own flag must allow brushes.
        /// </summary>
        public override bool IsBrushCompatible => _allowBrushes && Part.IsBrushCompatible;

        #endregion
    }
}
