/*
 * A 64×64 slot widget for picking a ship. It stacks four child buttons: an empty placeholder, the
 * ship image, an add button, and a small remove button in the top-right corner. SetHasShip,
 * SetEmpty and SetEmptyAddable choose which children are active and record Mode. Clicks on the
 * children are re-raised as the three public events, with this widget as the sender. The ship icon
 * is decoded from bytes into a texture that this widget owns; it is replaced on each SetHasShip
 * and released by ClearShip or Dispose.
 */
using System;
using System.IO;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Input;
using Garvetix.Graphics;
using Garvetix.Localization;
using Garvetix.Game.Multiplayer;
using Garvetix.Input;
using Garvetix.Gui;

namespace Garvetix.Modes.Pvp
{
	class ShipButton : SimpleBox, IDisposable
	{
		public enum ShipButtonMode
		{
			Empty,
			EmptyAddable,
			HasShip
		}

		public enum ChangeStyle
		{
			None,
			LeftClick,
			RightClick,
			// Left click keeps ShipClicked and the alternate click changes the ship; empty slots
			// offer the add button.
			AddChange = RightClick
		}

		public event EventHandler<EventArgs> ShipClicked;
		public event EventHandler<EventArgs> AddOrChangeClicked;
		public event EventHandler<EventArgs> RemoveClicked;

		public ShipButtonMode Mode { get; private set; }
		/// <summary>
		/// Forwards only to the ship image button; the placeholder, add and remove buttons keep
		/// their own input state.
		/// </summary>
		public bool ShipInputActive
		{
			get { return _shipBtn.SelfInputActive; }
			set { _shipBtn.SelfInputActive = value; }
		}

		readonly ChangeStyle _changeStyle;
		readonly bool _showCost;
		readonly Button _emptyBtn;
		readonly ImageButton _shipBtn;
		readonly Button _addBtn;
		readonly Button _delBtn;

		/// <summary>
		/// Holds the texture behind the ship image; it is null whenever no ship is shown.
		/// </summary>
		Texture _iconTex;

		public ShipButton( ChangeStyle changeStyle, bool showCost )
		{
			_changeStyle = changeStyle;
			_showCost = showCost;

			this.NineSlice.Flags = NineSliceFlags.None;
			this.Size = new Vector2( 64, 64 );

			_emptyBtn = new Button();
			_emptyBtn.PercentileRect = new Rect( 0, 0, 100, 100 );
			// The placeholder takes no input, so a plain Empty slot cannot be clicked at all.
			_emptyBtn.SelfInputActive = false;
			this.AddChild( _emptyBtn );

			_shipBtn = new ImageButton();
			_shipBtn.SelfActive = false;
			_shipBtn.PercentileRect = new Rect( 0, 0, 100, 100 );
			_shipBtn.Clicked += OnShipClicked;
			this.AddChild( _shipBtn );

			// With LeftClick, one click raises ShipClicked and then AddOrChangeClicked, in the
			// order the handlers were attached. With None, only ShipClicked is raised.
			if( changeStyle == ChangeStyle.LeftClick )
			{
				_shipBtn.Clicked += OnAddOrChangeClicked;
			}
			else if( changeStyle == ChangeStyle.RightClick )
			{
				// RightClick routes the change action through the alt-click input binding instead
				// of the normal click.
				_shipBtn.ConfigureAltClick( Inputs.General.UIAltClick, OnAddOrChangeClicked,
					WidgetRules.Instance.RightClickCursor, true );
			}

			// Shows the cost text at the bottom-left in all four button states. Only the disabled
			// state uses the insufficient-money colour.
			if( showCost )
			{
				_shipBtn.StateNormalTextRenderer.Font = WidgetRules.Instance.ShadowFont;
				_shipBtn.StateNormalTextRenderer.Color = WidgetRules.Instance.MoneyTextColor;
				_shipBtn.StateNormalTextRenderer.FontSize = 14;
				_shipBtn.StateNormalTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
				_shipBtn.StateNormalTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
				_shipBtn.StateHighlightedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
				_shipBtn.StateHighlightedTextRenderer.Color = WidgetRules.Instance.MoneyTextColor;
				_shipBtn.StateHighlightedTextRenderer.FontSize = 14;
				_shipBtn.StateHighlightedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
				_shipBtn.StateHighlightedTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
				_shipBtn.StatePressedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
				_shipBtn.StatePressedTextRenderer.Color = WidgetRules.Instance.MoneyTextColor;
				_shipBtn.StatePressedTextRenderer.FontSize = 14;
				_shipBtn.StatePressedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
				_shipBtn.StatePressedTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
				_shipBtn.StateDisabledTextRenderer.Font = WidgetRules.Instance.ShadowFont;
				_shipBtn.StateDisabledTextRenderer.Color = WidgetRules.Instance.InsufficientMoneyTextColor;
				_shipBtn.StateDisabledTextRenderer.FontSize = 14;
				_shipBtn.StateDisabledTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
				_shipBtn.StateDisabledTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
			}

			_addBtn = new Button();
			_addBtn.SelfActive = false;
			_addBtn.PercentileRect = new Rect( 0, 0, 100, 100 );
			_addBtn.TextProvider = Strings.KeyString( "GameSetupScreen/AddShip" );
			_addBtn.ToolTips.TextProvider = Strings.KeyString( "GameSetupScreen/AddShipTip" );
			_addBtn.StateNormalTextRenderer.FontSize = 32;
			_addBtn.StateHighlightedTextRenderer.FontSize = 32;
			_addBtn.StatePressedTextRenderer.FontSize = 32;
			_addBtn.StateDisabledTextRenderer.FontSize = 32;
			_addBtn.Clicked += OnAddOrChangeClicked;
			this.AddChild( _addBtn );

			_delBtn = new Button( WidgetRules.Instance.BadButton );
			_delBtn.SelfActive = false;
			_delBtn.AnchorRect = AnchorPresets.TopRight;
			// The rect is relative to the top-right anchor: x −18 with width 16 ends at −2, giving
			// a 16×16 box inset 2 px from the top and right edges.
			_delBtn.Rect = new Rect( -18, 2, 16, 16 );
			_delBtn.TextProvider = Strings.KeyString( "GameSetupScreen/RemoveShip" );
			_delBtn.ToolTips.TextProvider = Strings.KeyString( "GameSetupScreen/RemoveShipTip" );
			_delBtn.StateNormalNineSlice.Flags = NineSliceFlags.None;
			_delBtn.StateDisabledNineSlice.Flags = NineSliceFlags.None;
			// The remove button's text is fully transparent while it is disabled.
			_delBtn.StateDisabledTextRenderer.Color = Color.TransparentWhite;
			_delBtn.Clicked += OnRemoveClicked;
			this.AddChild( _delBtn );

			// Every new slot starts in Empty mode with no texture.
			this.SetEmpty();
		}

		/// <summary>
		/// Releases only the icon texture; the child buttons are not disposed here.
		/// </summary>
		public void Dispose()
		{
			_iconTex?.Dispose();
		}

		public void SetHasShip( MPShipInit shipInit )
		{
			if( shipInit == null ) throw new ArgumentNullException( nameof(shipInit) );
			// Releases the previous ship's texture first, so repeated SetHasShip calls replace the
			// icon instead of piling up textures.
			_iconTex?.Dispose();
			// The stream and the decoded TextureData are disposed when this block ends; only the
			// created texture outlives it.
			using( var imgStream = new MemoryStream( shipInit.IconData ) )
			using( var texData = TextureData.LoadFrom( imgStream ) )
			{
				_iconTex = App.Graphics.Textures.Create( texData,
					TextureSampleMode.Linear, TextureUVMode.Repeat, TextureUVMode.Repeat );
				_shipBtn.ImageSprite.CopySpriteFrom( _iconTex );
				// The ship name is XML-escaped because the tooltip text is markup that wraps it in
				// bold tags.
				_shipBtn.ToolTips.Text = "<b>" + StringTools.EscapeForXml( shipInit.ShipName ) + "</b>\n" + 
					shipInit.ShipCost.ToXmlMoneyString();
				if( _changeStyle == ChangeStyle.RightClick )
				{
					// Only the right-click style appends usage hints, since only there do the two
					// clicks do different things.
					_shipBtn.ToolTips.Text += "\n\n" + Strings.GetText( "Multiplayer/LeftClickBuyShip" ) + "\n" +
						Strings.GetText( "Multiplayer/RightClickChangeShip" );
				}
				// Mirrors the tooltip so the same details show while ship input is turned off
				// through ShipInputActive.
				_shipBtn.ToolTips.InputDisabledText = _shipBtn.ToolTips.Text;
				if( _showCost )
				{
					_shipBtn.Text = shipInit.ShipCost.ToShortMoneyString();
				}
				_emptyBtn.SelfActive = false;
				_shipBtn.SelfActive = true;
				_addBtn.SelfActive = false;
				// The remove button is active only in HasShip mode.
				_delBtn.SelfActive = true;
				Mode = ShipButtonMode.HasShip;
			}
		}

		public void SetEmpty()
		{
			this.ClearShip();
			_emptyBtn.SelfActive = true;
			_shipBtn.SelfActive = false;
			_addBtn.SelfActive = false;
			_delBtn.SelfActive = false;
			Mode = ShipButtonMode.Empty;
		}

		public void SetEmptyAddable()
		{
			this.ClearShip();
			_emptyBtn.SelfActive = false;
			_shipBtn.SelfActive = false;
			_addBtn.SelfActive = true;
			_delBtn.SelfActive = false;
			Mode = ShipButtonMode.EmptyAddable;
		}

		void ClearShip()
		{
			// Detaches the sprite before the texture is released, so the image button never points
			// at a disposed texture.
			_shipBtn.ImageSprite.CopySpriteFrom( null );
			_iconTex?.Dispose();
			_iconTex = null;
			_shipBtn.ToolTips.Text = "";
			_shipBtn.ToolTips.InputDisabledText = "";
		}

		void OnShipClicked( object sender, EventArgs e )
		{
			// Re-raised with this slot as the sender, so a handler shared by many slots can tell
			// which one was clicked.
			this.ShipClicked?.Invoke( this, EventArgs.Empty );
		}

		void OnAddOrChangeClicked( object sender, EventArgs e )
		{
			this.AddOrChangeClicked?.Invoke( this, EventArgs.Empty );
		}

		void OnRemoveClicked( object sender, EventArgs e )
		{
			this.RemoveClicked?.Invoke( this, EventArgs.Empty);
		}
	}
}
