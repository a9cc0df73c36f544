/*
 * A pop-up menu built on ScrollBox that stacks item widgets from top to bottom and is placed next
 * to a given screen rect. ShowNear registers the menu as a drop target on a GUI root and sets the
 * source rect its relative rect controller positions against. It then requests focus, and the
 * focus controller drives the menu's own toggle. When focus is lost, the menu removes itself from
 * the root, checking again each frame while its rendering must still be forced. The Add methods
 * create items, toggle items, sub-categories and separators as children.
 */
using System;
using Halfling.Events;
using Halfling.Gui.Components.Audio;
using Halfling.Gui.Components.Droppers;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Menus;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Quick.Components;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Timing;

namespace Halfling.Gui;

[ReflectiveSerialization(Explicit = true)]
public partial class ContextMenu : ScrollBox
{
	/// <summary>
	/// Built on first read from ScrollBox.Default's Widget-level settings. It is then made
	/// auto-sized in both directions and inactive until shown, lays out top to bottom and shows
	/// scroll bars only when needed. It may take up to float.MaxValue space within restricted
	/// auto-size bounds, and a click outside it removes its focus.
	/// </summary>
	public static Halfling.Gui.ContextMenu Default { get { if (p_default == null) { p_default = new Halfling.Gui.ContextMenu(null); p_default.CopySettingsFrom<Widget>(ScrollBox.Default); p_default.AutoSize.AutoWidthMode = AutoSizeMode.Enable; p_default.AutoSize.AutoHeightMode = AutoSizeMode.Enable; p_default.SelfActive = false; p_default.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom; p_default.ScrollBarController.ShowHorizontal = ScrollBarShowMode.WhenNeeded; p_default.ScrollBarController.ShowVertical = ScrollBarShowMode.WhenNeeded; p_default.HorizontalScrollBar.SelfActive = false; p_default.VerticalScrollBar.SelfActive = false; p_default.RectController.RestrictAutoSizeBounds = true; p_default.RectController.PreferredHorizontalSpace = float.MaxValue; p_default.RectController.PreferredVerticalSpace = float.MaxValue; p_default.FocusController.EnableClickOutsideToDefocus = true; p_default.FocusController.EnableChainedWidgetChecking = true; } return p_default; } set => p_default = value; }

	public ContextMenu(Halfling.Gui.ContextMenu copySettingsFrom) : base(null)
	{
		// The rect provider starts at Rect.Zero and is the object ShowNear later moves. The rect
		// controller places the menu relative to it.
		_sourceRectProvider = new SimpleRectProvider(Rect.Zero); RectController = new WidgetRelativeRectController(_sourceRectProvider); Components.Add(RectController);
		FocusController = new WidgetMenuFocusController(new FocusedWidgetManager(), Children); Components.Add(FocusController);
		ActiveStateAudio = new WidgetActiveStateAudio(); Components.Add(ActiveStateAudio);
		// The menu's own toggle follows FocusController, and OnDefocused handles removal once
		// focus is lost.
		ComponentToggles[this] = new FocusStateToggle(FocusController, true);
		FocusController.Defocused += OnDefocused;
		if (copySettingsFrom != null) { CopySettingsFrom(copySettingsFrom); }
	}
	public ContextMenu() : this(ContextMenu.Default) { }

	public void CopySettingsFrom(Halfling.Gui.ContextMenu other)
	{
		if (other == null) { throw new ArgumentNullException(nameof(other)); }
		this.DoCopySettingsFrom(this.CopySettingsFrom<Widget>, other, () =>
		{
			RectController.CopySettingsFrom(other.RectController);
			FocusController.CopySettingsFrom(other.FocusController);
			ActiveStateAudio.CopySettingsFrom(other.ActiveStateAudio);
		});
	}

	/// <summary>
	/// Null root throws. The menu is removed from any current root before it is added to the given
	/// one, so it is registered with only one root. The source rect is set before focus is
	/// requested, so the menu is placed from the new location.
	/// </summary>
	public void ShowNear(IGuiRoot root, Rect screenRect, Corner sourceCorner = Corner.BottomLeft, Corner targetCorner = Corner.TopLeft)
	{
		if (root == null) { throw new ArgumentNullException(nameof(root)); }
		RectController.SourceCorner = sourceCorner;
		RectController.TargetCorner = targetCorner;
		Root?.RemoveDropTarget(this);
		root.AddDropTarget(this);
		_sourceRectProvider.ScreenRect = screenRect;
		FocusController.RequestFocus();
	}
	/// <summary>
	/// A point becomes a 1x1 rect, and both corners are TopLeft, so the menu's top-left corner sits
	/// at the point.
	/// </summary>
	public void ShowNear(IGuiRoot root, Vector2 screenLoc) { ShowNear(root, new Rect(screenLoc, Vector2.One), Corner.TopLeft, Corner.TopLeft); }
	public void ShowNearCursor(IGuiRoot root) { ShowNear(root, root.UIMouseLocation); }

	/// <summary>
	/// An icon switches the item's icon sprite on and copies the sprite into it, and onClick is
	/// subscribed to Clicked. The item is returned so callers can adjust it further.
	/// </summary>
	public MenuItem AddItem(string name, ISprite? icon = null, EventHandler<EventArgs>? onClick = null)
	{
		var item = new MenuItem();
		item.Text = name;
		if (icon != null) { item.IconSprite.SelfActive = true; item.IconSprite.CopySpriteFrom(icon); }
		if (onClick != null) { item.Clicked += onClick; }
		AddChild(item);
		return item;
	}
	public MenuItem AddItem(ITextProvider name, ISprite? icon = null, EventHandler<EventArgs>? onClick = null)
	{
		var item = new MenuItem();
		item.TextProvider = name;
		if (icon != null) { item.IconSprite.SelfActive = true; item.IconSprite.CopySpriteFrom(icon); }
		if (onClick != null) { item.Clicked += onClick; }
		AddChild(item);
		return item;
	}
	public MenuToggleItem AddToggleItem(ToggleButton.Style style, string name, bool selected = false, ISprite? icon = null, EventHandler<EventArgs>? onSelectedChanged = null)
	{
		var item = new MenuToggleItem(style);
		item.Text = name;
		item.IsSelected = selected;
		if (icon != null) { item.IconSprite.SelfActive = true; item.IconSprite.CopySpriteFrom(icon); }
		// The same handler is attached to both Selected and Deselected, so it runs on every change
		// of selection state.
		if (onSelectedChanged != null) { item.SelectionController.Selected += onSelectedChanged; item.SelectionController.Deselected += onSelectedChanged; }
		AddChild(item);
		return item;
	}
	public MenuToggleItem AddToggleItem(ToggleButton.Style style, ITextProvider name, bool selected = false, ISprite? icon = null, EventHandler<EventArgs>? onSelectedChanged = null)
	{
		var item = new MenuToggleItem(style);
		item.TextProvider = name;
		item.IsSelected = selected;
		if (icon != null) { item.IconSprite.SelfActive = true; item.IconSprite.CopySpriteFrom(icon); }
		if (onSelectedChanged != null) { item.SelectionController.Selected += onSelectedChanged; item.SelectionController.Deselected += onSelectedChanged; }
		AddChild(item);
		return item;
	}
	public MenuSubCategory AddSubCategory(string name, ISprite? icon = null)
	{
		var subCategory = new MenuSubCategory();
		subCategory.Text = name;
		if (icon != null) { subCategory.IconSprite.SelfActive = true; subCategory.IconSprite.CopySpriteFrom(icon); }
		AddChild(subCategory);
		return subCategory;
	}
	public MenuSubCategory AddSubCategory(ITextProvider name, ISprite? icon = null)
	{
		var subCategory = new MenuSubCategory();
		subCategory.TextProvider = name;
		if (icon != null) { subCategory.IconSprite.SelfActive = true; subCategory.IconSprite.CopySpriteFrom(icon); }
		AddChild(subCategory);
		return subCategory;
	}
	/// <summary>
	/// The quick manager fills the sub-category's MenuBox from the callback. The sub-category
	/// itself is not returned.
	/// </summary>
	public void AddQuickSubCategory(string name, QuickGuiCallback onQuickGui, ISprite? icon = null)
	{
		var subCategory = AddSubCategory(name, icon);
		var quickManager = new QuickWidgetManager(onQuickGui, subCategory.MenuBox);
		subCategory.Components.Add(quickManager);
	}
	public void AddQuickSubCategory(ITextProvider name, QuickGuiCallback onQuickGui, ISprite? icon = null)
	{
		var subCategory = AddSubCategory(name, icon);
		var quickManager = new QuickWidgetManager(onQuickGui, subCategory.MenuBox);
		subCategory.Components.Add(quickManager);
	}
	public MenuSeparator AddSeparator()
	{
		var separator = new MenuSeparator();
		AddChild(separator);
		return separator;
	}

	/// <summary>
	/// Only a menu still attached to a root tries to remove itself.
	/// </summary>
	private void OnDefocused(object? sender, EventArgs e)
	{
		if (Root != null)
		{
			AttemptToRemoveFromRoot();
		}
	}
	/// <summary>
	/// Stays if the menu is active again. While rendering must still be forced, it retries before
	/// the next frame draw. The handler unsubscribes itself before retrying, so retries never pile
	/// up.
	/// </summary>
	private void AttemptToRemoveFromRoot()
	{
		if (SelfActive) { return; }
		if (ShouldForceWidgetRenderingWhenInactive(recurseToChainedWidgets: true)) { BeforeFrameDraw += _BeforeNextDraw; return; }
		Root?.RemoveDropTarget(this);

		void _BeforeNextDraw(object? sender, EventArgs e)
		{
			BeforeFrameDraw -= _BeforeNextDraw;
			AttemptToRemoveFromRoot();
		}
	}
}
