/*
 * Builds one collapsible tutorial entry. A header holds a TutorialButton and, optionally, a close
 * button. Below it sits the page body, tied to the button's selection state and faded and scaled
 * in over 0.2 seconds. Selecting the button marks the page seen and shown. Either close button
 * marks it hidden, and removal from its parent plays the deselect sound.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Gui.Widgets;
using System;
using Garvetix.Game.Gui;
using Garvetix.Localization;

using Halfling.Graphics;

namespace Garvetix.Tutorials
{
    internal class ToggledTutorialPage : LayoutBox
    {
        /// <summary>
        /// Kept only so OnHideClicked can flag the page as hidden.
        /// </summary>
        private readonly TutorialPageRules _page;

        public ToggledTutorialPage(
            TutorialPageRules page,
            SelectionManager selectionManager,
            bool enableHideButton)
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            if (selectionManager == null) throw new ArgumentNullException(nameof(selectionManager));
            _page = page;

            // Sizes itself to its children in both directions and stacks them vertically.
            AutoSize.AutoWidthMode = AutoSizeMode.Always;
            AutoSize.AutoHeightMode = AutoSizeMode.Always;

            Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

            // All nine-slice parts are disabled, so the header draws no frame of its own.
            var headerLayout = new LayoutBox
            {
                NineSlice = { Flags = NineSliceFlags.DisableAll },
                AutoSize =
                {
                    AutoWidthMode = AutoSizeMode.Always,
                    AutoHeightMode = AutoSizeMode.Always
                },
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom
                }
            };
            Children.Add(headerLayout);

            // Uses the caller's selection manager, so it shares selection with the other buttons
            // on that manager.
            var pageBtn = new TutorialButton(page)
            {
                SelectionController =
                {
                    SelectionManager = selectionManager
                }
            };
            // IsSeen is set on every selection. IsShown and IsHidden change only the first time
            // the page is not yet shown.
            pageBtn.Selected += delegate
            {
                page.IsSeen = true;
                if (!page.IsShown)
                {
                    page.IsShown = true;
                    page.IsHidden = false;
                }
            };
            headerLayout.AddChild(pageBtn);

            if (enableHideButton)
            {
                // Docked to the right of the header, next to the page button.
                var closeButton = new Button(WidgetRules.Instance.WindowBox.CloseButton)
                {
                    DockMode = DockMode.Right
                };
                closeButton.Clicked += OnHideClicked;
                headerLayout.DockedChildren.Add(closeButton);
            }

            var tutorialBox = new TutorialPageBox(page);
            Children.Add(tutorialBox);

            // Ties the body box and this entry's own nine-slice to the button's selection state.
            pageBtn.ComponentToggles[tutorialBox] = new SelectionStateToggle(pageBtn.SelectionController, true);
            pageBtn.ComponentToggles[NineSlice] = new SelectionStateToggle(pageBtn.SelectionController, true);

            // Scaling is anchored at the box's (0,0) corner.
            tutorialBox.RenderSettings.TransformAnchor = new Vector2D(0, 0);

            // Both influencers return null whenever the trigger's weight is null, passing on no
            // weight.
            tutorialBox.Triggers.Add(new WidgetSelfActiveTweenTrigger(
                delegate(Widget widget, InfluencerWeightFunc weightFunc)
                {
                    widget.Animator.AddActiveInfluencer(new ColorInfluencer(
                        Color.TransparentWhite,
                        delegate
                        {
                            const float targetWeight = 1.0f;
                            float? tmp = weightFunc();
                            if (!tmp.HasValue)
                                return null;
                            // The transparent tint is weighted by 1 minus the trigger weight, e.g.
                            // 0.25 gives 0.75.
                            return targetWeight - tmp;
                        }, true));
                    // Scales towards half size, weighted by an eased value of the trigger weight.
                    widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Vector2D(0.5f, 0.5f),
                        delegate
                        {
                            float? tmp = weightFunc();
                            if (!tmp.HasValue)
                                return null;

                            const float endValue = 1.0f;
                            const float startValue = 0.0f;
                            return Mathx.EaseOut(endValue, startValue, weightFunc().Value);
                        }));
                })
            {
                // Takes 0.2 seconds to appear, while hiding is instant.
                InTime = 0.2f,
                OutTime = 0,
                DontAnimateAtFull = true
            });

            Unparented += delegate
            {
                // Plays the page button's deselect sound whenever this entry leaves its parent.
                App.Audio.Play(pageBtn.SelectionStateAudio.DeselectedSound, AudioGroups.Interface, false);
            };

            if (enableHideButton)
            {
                // A full-width row inside the body that holds the "Okay" button, with its
                // nine-slice disabled.
                var buttonLayout = new SimpleBox
                {
                    AutoSize =
                    {
                        AutoHeightMode = AutoSizeMode.Always
                    },
                    NineSlice =
                    {
                        Flags = NineSliceFlags.DisableAll
                    },
                    Children =
                    {
                        BorderPadding = new Borders(0, 10, 0, 0)
                    }
                };
                tutorialBox.AddChild(buttonLayout);

                // Anchored top-right and as wide as its text plus 50 of padding.
                var closeBtn = new Button
                {
                    AnchorRect = AnchorPresets.TopRight,
                    Height = 40,
                    AutoSize =
                    {
                        AutoWidthMode = AutoSizeMode.Always,
                        Anchor = new Vector2D(1, 0),
                        WidthPadding = 50
                    },
                    TextProvider = Strings.KeyString("Tutorials/Okay")
                };
                closeBtn.Clicked += OnHideClicked;
                buttonLayout.AddChild(closeBtn);
            }
        }

        /// <summary>
        /// Shared by both close buttons; it only sets the page's flag.
        /// </summary>
        private void OnHideClicked(object sender, EventArgs e)
        {
            _page.IsHidden = true;
        }
    }
}
