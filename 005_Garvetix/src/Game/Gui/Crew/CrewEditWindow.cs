/*
 * Builds and runs an editor window for one crew member's name, favorite flag and look (skin color,
 * body type, hair color). A static registry keyed by game keeps at most one window per crew
 * member; opening again raises the existing one. The window never changes the crew directly. Each
 * edit is sent as a multiplayer input through the game's net manager, and the window's state is
 * reread from the crew before input on every update, so a change shows only once the crew itself
 * carries it. A static copied crew lets name and look be pasted between windows.
 */
#pragma warning disable CS1591 // Missing XML comment

using Garvetix.Crew;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Garvetix.Game.Gui.Crew;

internal partial class CrewEditWindow : WindowBox
{
	public const int MAX_OPEN_WINDOWS = 3;

	public GameRoot Game { get; }
	public SimRoot Sim => Game.Sim;
	public CrewGuiRules Rules => Game.Rules.GameGui.Crew;
	public CrewSoul Crew { get; }

	/// <summary>
	/// Each game maps crew members to their open editors; entries are added in OpenWindow and
	/// removed in OnUnparenting. The table holds its game keys weakly, so a discarded game does not
	/// keep its windows alive through this map.
	/// </summary>
	private static readonly ConditionalWeakTable<GameRoot, Dictionary<CrewSoul, CrewEditWindow>> s_openWindows = new();

	/// <summary>
	/// Holds one snapshot shared by every window in every game, so a copy made in one editor can be
	/// pasted into another. Copying again replaces it, and nothing here clears it.
	/// </summary>
	private static CopiedCrew? s_copiedCrew;

	private readonly TextEditField _name;
	private readonly Image _favorite;
	private readonly LayoutBox<ImageListItem, Widget> _skinColors;
	private readonly LayoutBox<ImageListItem, Widget> _bodyTypes;
	private readonly LayoutBox<ImageListItem, Widget> _hairColors;
	private readonly MenuToggleItem _randomizeName;
	private readonly MenuToggleItem _randomizeSkinColor;
	private readonly MenuToggleItem _randomizeBodyType;
	private readonly MenuToggleItem _randomizeHairColor;

	private CrewEditWindow(GameRoot game, CrewSoul crew)
	{
		if (game is null)
			throw new ArgumentNullException(nameof(game));
		if (crew is null)
			throw new ArgumentNullException(nameof(crew));

		Game = game;
		Crew = crew;

		TitleText = crew.Name;
		Size = new(500, 500);
		// The window cannot be resized below its starting 500 by 500.
		ResizeController.MinSize = Size;
		Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		Children.BorderPadding = new(10, 0, 10, 10);
		var topLayout = new LayoutBox();
		topLayout.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
		topLayout.DockMode = DockMode.Top;
		topLayout.NineSlice.Flags = NineSliceFlags.CenterVertical;
		topLayout.AutoSize.AutoHeightMode = AutoSizeMode.Children;
		topLayout.DockedChildren.BorderPadding = new(10);
		topLayout.DockedChildren.RemainderPadding = new(10, 0, 10, 0);
		topLayout.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		// Puts the icon, name and randomize row in a strip docked just above the title box,
		// outside the stretched column of color and body type lists.
		DockedChildren.InsertAbove(TitleBox, topLayout);

		var icon = new Button()
		{
			DockMode = DockMode.Left,
			Width = 56,
			ToolTips = { TextProvider = Strings.KeyString("CrewEditor/IconTip") },
			StateNormalNineSlice = { Flags = NineSliceFlags.Ignore },
			StateHighlightedNineSlice = { Flags = NineSliceFlags.Center },
			StatePressedNineSlice = { Flags = NineSliceFlags.Center },
			StateDisabledNineSlice = { Flags = NineSliceFlags.Ignore },
		};
		// The button paints the crew portrait through OnDrawIcon, and the favorite image below
		// rides on it as a child.
		icon.Components.Add(new WidgetDelegatedRenderer(OnDrawIcon, icon));
		icon.Clicked += OnIconClicked;
		topLayout.DockedChildren.Add(icon);

		_favorite = new Image(Rules.FavoriteSprite)
		{
			Rect = new(Vector2.Zero, Rules.FavoriteSprite.Size),
		};
		icon.Components.Add(new WidgetSingleChild<Image>(icon, _favorite));

		var randomize = new ImageButton(Rules.RandomizeCrewIcon)
		{
			DockMode = DockMode.Right,
			Width = 56,
			ToolTips = { TextProvider = Strings.KeyString("CrewEditor/RandomizeTip") },
		};
		randomize.Clicked += OnRandomize;
		topLayout.DockedChildren.Add(randomize);

		var randomizeMenu = new ContextMenu();
		_randomizeName = randomizeMenu.AddToggleItem(ToggleButton.Style.Checkbox, Strings.KeyString("CrewEditor/Name"), true);
		_randomizeSkinColor = randomizeMenu.AddToggleItem(ToggleButton.Style.Checkbox, Strings.KeyString("CrewEditor/SkinColor"), true);
		_randomizeBodyType = randomizeMenu.AddToggleItem(ToggleButton.Style.Checkbox, Strings.KeyString("CrewEditor/BodyType"), true);
		_randomizeHairColor = randomizeMenu.AddToggleItem(ToggleButton.Style.Checkbox, Strings.KeyString("CrewEditor/HairColor"), true);
		// Keeping the menu open after a click lets several checkboxes be toggled in one visit.
		_randomizeName.CloseWhenClicked = false;
		_randomizeSkinColor.CloseWhenClicked = false;
		_randomizeBodyType.CloseWhenClicked = false;
		_randomizeHairColor.CloseWhenClicked = false;
		// A plain click randomizes right away; the alt click opens the menu that picks which
		// traits OnRandomize will change.
		randomize.ConfigureAltClick(Inputs.General.UIAltClick, (_, _) =>
		{
			randomizeMenu.ShowNear(Root, randomize.ScreenRect, Corner.TopRight, Corner.TopLeft);
		}, WidgetRules.Instance.RightClickCursor);

		var nameLabel = new Label()
		{
			TextProvider = Strings.KeyString("CrewEditor/Name"),
			Height = 28,
			TextRenderer = { HAlignment = Halfling.Graphics.Text.HAlignment.Left, },
		};
		topLayout.AddChild(nameLabel);

		_name = new TextEditField(default(TextEditField.Style))
		{
			Text = Crew.Name,
			BlockOtherInputWhileFocused = true,
			MaxTextLength = 30,
		};
		// The typed name is sent only when the field loses focus, and Enter is set to defocus it,
		// so typing sends nothing per key.
		_name.FocusController.Defocused += OnNameDefocused;
		topLayout.AddChild(_name);
		_name.ConfigureEnterDefocus();

		var skinColorLabel = new Label()
		{
			TextProvider = Strings.KeyString("CrewEditor/SkinColor"),
			Height = 28,
			TextRenderer = { HAlignment = Halfling.Graphics.Text.HAlignment.Left, },
		};
		AddChild(skinColorLabel);

		_skinColors = new()
		{
			NineSlice = { Flags = NineSliceFlags.Ignore },
			AutoSize = { AutoHeightMode = AutoSizeMode.Children },
			Children = { LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap, WidgetPadding = new(5) },
		};
		// The skin color list starts empty. UpdateSkinColors fills it on the first update, because
		// its length depends on the current body type.
		AddChild(_skinColors);

		AddChild(new Widget { Height = 10, });

		var bodyTypeLabel = new Label()
		{
			TextProvider = Strings.KeyString("CrewEditor/BodyType"),
			Height = 28,
			TextRenderer = { HAlignment = Halfling.Graphics.Text.HAlignment.Left, },
		};
		AddChild(bodyTypeLabel);

		_bodyTypes = new()
		{
			NineSlice = { Flags = NineSliceFlags.Ignore },
			AutoSize = { AutoHeightMode = AutoSizeMode.Children },
			Children = { LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap, WidgetPadding = new(5) },
		};
		AddChild(_bodyTypes);
		// Body types do not depend on the crew, so their buttons are built once here. Each keeps
		// its body type in UserData so UpdateBodyTypes can mark the current one.
		foreach (var bodyType in GameApp.Rules.Crew.BodyTypes)
		{
			var item = new ImageListItem(bodyType.IconSprite, WidgetRules.Instance.ToolButton)
			{
				Size = new(50, 50),
				StateNormalNineSlice = { Flags = StandardNineSlices.All },
				StateHighlightedNineSlice = { Flags = StandardNineSlices.All },
				StatePressedNineSlice = { Flags = StandardNineSlices.All },
				StateDisabledNineSlice = { Flags = StandardNineSlices.All },
				SelectedNineSlice = { Flags = StandardNineSlices.All },
				SelectionController = { EnableSelect = false, EnableDeselect = false, },
				UserData = bodyType,
			};
			item.ImageSprite.DesiredSize = new(72);
			item.ImageSprite.ScaleMode = SpriteScaleMode.Fit;
			_bodyTypes.AddChild(item);
			item.Clicked += (_, _) =>
			{
				// The index is looked up by reference in the body type array at click time and
				// sent as the body type index.
				uint animIndex = (uint)Array.IndexOf(GameApp.Rules.Crew.BodyTypes, bodyType);
				Game.NetManager.EnqueueInput(new MPSetCrewBodyTypeInput(Crew, animIndex));
			};
		}

		AddChild(new Widget { Height = 10, });

		var hairColorLabel = new Label()
		{
			TextProvider = Strings.KeyString("CrewEditor/HairColor"),
			Height = 28,
			TextRenderer = { HAlignment = Halfling.Graphics.Text.HAlignment.Left, },
		};
		AddChild(hairColorLabel);

		_hairColors = new()
		{
			NineSlice = { Flags = NineSliceFlags.Ignore },
			AutoSize = { AutoHeightMode = AutoSizeMode.Children },
			Children = { LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap, WidgetPadding = new(5) },
		};
		// Like the skin list, the hair list is filled later by UpdateHairColors.
		AddChild(_hairColors);

		var hamburger = new MenuCategory(WidgetRules.Instance.HamburgerMenuDown) { DockMode = DockMode.Right, };
		hamburger.AddItem(Strings.KeyString("CrewEditor/Copy"), onClick: OnCopyClicked);
		var paste = hamburger.AddItem(Strings.KeyString("CrewEditor/Paste"), onClick: OnPasteClicked);
		// The paste item is enabled or disabled each time the menu opens, based on whether
		// anything has been copied yet.
		hamburger.MenuBox.Activated += (_, _) =>
		{
			paste.SelfInputActive = s_copiedCrew is not null;
		};
		TitleBox.DockedChildren.Add(hamburger);

		Parented += OnParented;
		Unparenting += OnUnparenting;

		// OnUpdateState runs before input on each update while the window is active, keeping every
		// control in step with the crew.
		this.BeforeInputWhileActive(OnUpdateState);

		WidgetRules.AddDialogTweens(this);
		WidgetRules.AddBlur(this);
	}

	public override string ToString() => "CrewEditWindow: " + Crew.Name;

	public static void OpenWindow(GameRoot game, CrewSoul crew)
	{
		if (game is null)
			throw new ArgumentNullException(nameof(game));
		if (crew is null)
			throw new ArgumentNullException(nameof(crew));

		// At most one window per crew member: a second request brings the open one to the front
		// rather than building another.
		var openWindows = s_openWindows.GetOrCreateValue(game);
		if (openWindows.TryGetValue(crew, out var existing))
		{
			game.Gui.RootWidget.Children.RaiseToFront(existing);
			return;
		}

		var window = new CrewEditWindow(game, crew);
		game.Gui.RootWidget.AddChild(window);
		// When the window stops rendering, for example after its close or deactivation finishes,
		// it takes itself out of the root widget. Leaving the root fires OnUnparenting, which
		// clears its registry entry.
		window.SelfRenderingDeactivated += (_, _) =>
		{
			game.Gui.RootWidget.Children.Remove(window);
		};
		openWindows.Add(crew, window);
	}

	public static void CloseAll(GameRoot game)
	{
		if (game is null)
			throw new ArgumentNullException(nameof(game));

		if (s_openWindows.TryGetValue(game, out var openWindows))
		{
			// The values are copied first, so the loop does not walk the dictionary itself while
			// deactivation goes on to remove entries from it.
			using var windows = TempList<CrewEditWindow>.Alloc(openWindows.Values);
			foreach (var window in windows)
			{
				window.SelfActive = false;
			}
		}
	}

	/// <summary>
	/// Returns 0 for a game that has never had an editor opened.
	/// </summary>
	public static int GetOpenWindowCount(GameRoot game)
	{
		if (game is null)
			throw new ArgumentNullException(nameof(game));

		if (s_openWindows.TryGetValue(game, out var openWindows))
		{
			return openWindows.Count;
		}
		return 0;
	}

	private void OnUpdateState(object sender, EventArgs e)
	{
		// A crew member whose simulation is no longer this game's simulation has nothing to edit
		// here, so the window closes itself.
		if (Crew.Sim != Sim)
		{
			OnCloseClicked(null, null);
			return;
		}

		TitleText = Crew.Name;
		// While the name field has focus its text is left alone, or the crew's stored name would
		// overwrite what is being typed.
		if (!_name.FocusController.IsFocused)
		{
			_name.Text = Crew.Name;
		}
		_favorite.SelfActive = Crew.IsFavorite;

		var bodyType = GameApp.Rules.Crew.BodyTypes[Crew.BodyTypeIndex];
		// Crew members with no role are previewed in a white shirt.
		var shirtColor = Crew.Role?.Color.Displayed ?? Color.White;
		var skinColor = bodyType.SkinColors[Crew.SkinColorIndex];
		var hairColor = bodyType.HairColors[Crew.HairColorIndex];

		// Each list previews its choices on the crew's current look and swaps in only its own
		// trait. For example, with skin color 1 selected, skin button 3 shows skin color 3 with
		// the current shirt and hair colors.
		UpdateSkinColors(bodyType, shirtColor, hairColor);
		UpdateBodyTypes(bodyType, shirtColor, skinColor, hairColor);
		UpdateHairColors(bodyType, shirtColor, skinColor);
	}

	/// <summary>
	/// Reuses the existing buttons, adds buttons when the body type has more skin colors than there
	/// are buttons, and drops the extras when it has fewer.
	/// </summary>
	private void UpdateSkinColors(CrewRules.BodyType bodyType, Color shirtColor, Color hairColor)
	{
		for (int i = 0; i < bodyType.SkinColors.Length; i++)
		{
			ImageListItem item;
			if (i >= _skinColors.Children.Count)
			{
				item = new ImageListItem(bodyType.IconSprite, WidgetRules.Instance.ToolButton)
				{
					Size = new(50, 50),
					StateNormalNineSlice = { Flags = StandardNineSlices.All },
					StateHighlightedNineSlice = { Flags = StandardNineSlices.All },
					StatePressedNineSlice = { Flags = StandardNineSlices.All },
					StateDisabledNineSlice = { Flags = StandardNineSlices.All },
					SelectedNineSlice = { Flags = StandardNineSlices.All },
					SelectionController = { EnableSelect = false, EnableDeselect = false, },
				};
				item.ImageSprite.DesiredSize = new(72);
				item.ImageSprite.ScaleMode = SpriteScaleMode.Fit;
				_skinColors.AddChild(item);
				// Each button captures its own copy of the index. A C# for loop shares one
				// variable across iterations, so capturing i would make every button send the
				// value i has after the loop.
				uint skinColorIndex = (uint)i;
				item.Clicked += (_, _) =>
				{
					Game.NetManager.EnqueueInput(new MPSetCrewSkinColorInput(Crew, skinColorIndex));
				};
			}
			else
			{
				item = _skinColors.Children[i];
				// A reused button may have been drawn for another body type, so it takes the
				// current body type's icon region again.
				item.ImageSprite.UVRect = bodyType.IconSprite.UVRect;
			}
			item.IsSelected = i == Crew.SkinColorIndex;

			item.ImageSprite.ShaderConstants ??= new();
			item.ImageSprite.ShaderConstants[ShaderConstantIDs.ShirtColor, ShaderConstantType.Vector4] = shirtColor;
			item.ImageSprite.ShaderConstants[ShaderConstantIDs.SkinColor, ShaderConstantType.Vector4] = bodyType.SkinColors[i];
			item.ImageSprite.ShaderConstants[ShaderConstantIDs.HairColor, ShaderConstantType.Vector4] = hairColor;
		}
		// Trims from the end backward so earlier indexes stay valid. Going from 6 skin colors to 4
		// removes child 5 and then child 4.
		for (int i = _skinColors.Children.Count - 1; i >= bodyType.SkinColors.Length; i--)
		{
			_skinColors.Children.RemoveAt(i);
		}
	}

	private void UpdateBodyTypes(CrewRules.BodyType bodyType, Color shirtColor, Color skinColor, Color hairColor)
	{
		foreach (var item in _bodyTypes.Children)
		{
			// This comparison of the body type with the item's UserData marks the button of the
			// crew's current body type.
			item.IsSelected = bodyType == item.UserData;

			item.ImageSprite.ShaderConstants ??= new();
			item.ImageSprite.ShaderConstants[ShaderConstantIDs.ShirtColor, ShaderConstantType.Vector4] = shirtColor;
			item.ImageSprite.ShaderConstants[ShaderConstantIDs.SkinColor, ShaderConstantType.Vector4] = skinColor;
			item.ImageSprite.ShaderConstants[ShaderConstantIDs.HairColor, ShaderConstantType.Vector4] = hairColor;
		}
	}

	/// <summary>
	/// Works the same way as UpdateSkinColors, over the body type's hair colors and the crew's hair
	/// color index.
	/// </summary>
	private void UpdateHairColors(CrewRules.BodyType bodyType, Color shirtColor, Color skinColor)
	{
		for (int i = 0; i < bodyType.HairColors.Length; i++)
		{
			ImageListItem item;
			if (i >= _hairColors.Children.Count)
			{
				item = new ImageListItem(bodyType.IconSprite, WidgetRules.Instance.ToolButton)
				{
					Size = new(50, 50),
					StateNormalNineSlice = { Flags = StandardNineSlices.All },
					StateHighlightedNineSlice = { Flags = StandardNineSlices.All },
					StatePressedNineSlice = { Flags = StandardNineSlices.All },
					StateDisabledNineSlice = { Flags = StandardNineSlices.All },
					SelectedNineSlice = { Flags = StandardNineSlices.All },
					SelectionController = { EnableSelect = false, EnableDeselect = false, },
				};
				item.ImageSprite.DesiredSize = new(72);
				item.ImageSprite.ScaleMode = SpriteScaleMode.Fit;
				_hairColors.AddChild(item);
				// Copied per button for the same reason as the skin color index.
				uint hairColorIndex = (uint)i;
				item.Clicked += (_, _) =>
				{
					Game.NetManager.EnqueueInput(new MPSetCrewHairColorInput(Crew, hairColorIndex));
				};
			}
			else
			{
				item = _hairColors.Children[i];
				item.ImageSprite.UVRect = bodyType.IconSprite.UVRect;
			}
			item.IsSelected = i == Crew.HairColorIndex;

			item.ImageSprite.ShaderConstants ??= new();
			item.ImageSprite.ShaderConstants[ShaderConstantIDs.ShirtColor, ShaderConstantType.Vector4] = shirtColor;
			item.ImageSprite.ShaderConstants[ShaderConstantIDs.SkinColor, ShaderConstantType.Vector4] = skinColor;
			item.ImageSprite.ShaderConstants[ShaderConstantIDs.HairColor, ShaderConstantType.Vector4] = bodyType.HairColors[i];
		}
		for (int i = _hairColors.Children.Count - 1; i >= bodyType.HairColors.Length; i--)
		{
			_hairColors.Children.RemoveAt(i);
		}
	}

	/// <summary>
	/// While parented, the window is kept within its parent's rect.
	/// </summary>
	private void OnParented(object sender, ParentEventArgs e)
	{
		BoundsProvider = e.Parent.RectProvider;
	}

	private void OnUnparenting(object sender, ParentEventArgs e)
	{
		BoundsProvider = null;
		// Dropping the entry lets the next OpenWindow for this crew member build a fresh window.
		s_openWindows.GetOrCreateValue(Game).Remove(Crew);
	}

	private void OnNameDefocused(object sender, EventArgs e)
	{
		// Skips sending an input when leaving the field left the name unchanged.
		if (_name.Text != Crew.Name)
		{
			Game.NetManager.EnqueueInput(new MPSetCrewNameInput(Crew, _name.Text));
		}
	}

	private void OnRandomize(object sender, EventArgs e)
	{
		if (_randomizeName.IsSelected)
		{
			// The limit of 30 matches the name field's MaxTextLength.
			string name = Crew.Rules.NameGenerator.GenerateName(App.Rand, 30);
			Game.NetManager.EnqueueInput(new MPSetCrewNameInput(Crew, name));
		}

		CrewRules.BodyType bodyType;
		if (_randomizeBodyType.IsSelected)
		{
			// The random index is drawn from 0 to Length - 1 of the body type array and sent with
			// the input.
			uint bodyTypeIndex = App.Rand.UInt32(0, (uint)(Crew.Rules.BodyTypes.Length - 1));
			bodyType = Crew.Rules.BodyTypes[bodyTypeIndex];
			Game.NetManager.EnqueueInput(new MPSetCrewBodyTypeInput(Crew, bodyTypeIndex));
		}
		else
		{
			// The current body type is still needed so that hair and skin indexes are drawn from
			// its color arrays.
			bodyType = Crew.Rules.BodyTypes[Crew.BodyTypeIndex];
		}

		if (_randomizeHairColor.IsSelected)
		{
			// The draw uses the body type chosen above. The new body type's input is still queued
			// and not yet applied, so the crew's stored index would point at the old arrays.
			uint appearanceSeed = App.Rand.UInt32(0, (uint)(bodyType.HairColors.Length - 1));
			Game.NetManager.EnqueueInput(new MPSetCrewHairColorInput(Crew, appearanceSeed));
		}

		if (_randomizeSkinColor.IsSelected)
		{
			uint appearanceSeed = App.Rand.UInt32(0, (uint)(bodyType.SkinColors.Length - 1));
			Game.NetManager.EnqueueInput(new MPSetCrewSkinColorInput(Crew, appearanceSeed));
		}
	}

	/// <summary>
	/// Draws the crew member's portrait over the icon button, with the crew atlas material the
	/// roster uses.
	/// </summary>
	private void OnDrawIcon(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
	{
		RosterWindow.GetCrewIconQuad(Crew, pixelRect, out Ships.Rendering.CrewQuadCombined quad);
		gfx.SetToMaterial(GameApp.Rules.Crew.ShipCrewAtlasMaterial);
		gfx.Draw(ref quad);
	}

	private void OnIconClicked(object sender, EventArgs e)
	{
		// Sends the inverse of the flag as it is now; the favorite image follows once the crew's
		// flag changes.
		Game.NetManager.EnqueueInput(new MPSetCrewFavoriteInput(Crew, !Crew.IsFavorite));
	}

	private void OnCopyClicked(object sender, EventArgs e)
	{
		// Stores a snapshot built from this crew member, replacing any earlier copy.
		s_copiedCrew = new(Crew);
	}

	private async void OnPasteClicked(object sender, EventArgs e)
	{
		var result = await ThreeButtonDialog.Show(Strings.GetText("CrewEditor/PasteMsg"), Strings.GetText("CrewEditor/PasteBoth"),
												  Strings.GetText("CrewEditor/PasteAppearance"));

		// The snapshot is checked after the dialog closes, right before its Value is read.
		if (s_copiedCrew is null)
		{
			return;
		}
		// The first button pastes name and appearance, and the second pastes appearance only. Any
		// other response sends nothing.
		if (result is ThreeButtonDialog.DialogResponse.Option1)
		{
			Game.NetManager.EnqueueInput(new MPSetCrewNameInput(Crew, s_copiedCrew.Value.Name));
		}
		if (result is ThreeButtonDialog.DialogResponse.Option1 || result is ThreeButtonDialog.DialogResponse.Option2)
		{
			// Only the appearance seed is pasted for the look, in one input, rather than separate
			// skin, body and hair indexes.
			Game.NetManager.EnqueueInput(new MPSetCrewAppearanceSeedInput(Crew, s_copiedCrew.Value.AppearanceSeed));
		}
	}
}
