using Garvetix.Data;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts.Graphics
{
	/// <summary>
	/// Rules for <see cref="PartIndicatorSprites"/>.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "IndicatorSprites")]
	[ReflectivePortableHashing(Explicit = true)]
	class PartIndicatorSpritesRules : ChainablePartComponentRules
	{
		/// <summary>
		/// One indicator: its toggle, the toggle state that shows it, build-mode visibility, an
		/// optional show delay and its image.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		public class IndicatorRules
		{
			/// <summary>
			/// The toggle that controls when this indicator is visible.
			/// </summary>
			[Serialize]
			public ID<PartComponentRules> Toggle;

			/// <summary>
			/// If true, then this indicator is visible when the <see cref="Toggle"/> is on; if false,
			/// this indicator is visible when the <see cref="Toggle"/> is off.
			/// </summary>
			[Serialize(Optional = true)]
			public bool ShowWhenToggleOn;

			/// <summary>
			/// Whether to show the indicator when in ship building mode.
			/// </summary>
			[Serialize(Optional = true)]
			public bool ShowInBuildMode;

			/// <summary>
			/// How long to wait before showing this indicator after its <see cref="Toggle"/> has changed to the state that shows it.
			/// </summary>
			[Serialize(Optional = true)]
			public Time Delay;

			/// <summary>
			/// The <see cref="AtlasSprite"/> to draw when this indicator is on.
			/// </summary>
			[Serialize]
			public AtlasSprite AtlasSprite;
		}

		/// <summary>
		/// Controls how to display the indicators.
		/// </summary>
		[Serialize]
		public IndicatorRules[] Indicators;

		/// <summary>
		/// Which render layer to draw the indicators on.
		/// </summary>
		[Serialize]
		public ID<ShipRenderLayerRules> Layer;

		public override PartComponent CreateComponent()
			=> new PartIndicatorSprites(this);

		public override IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
		{
			// Indicators share one layer, so either all of their images are yielded or none are.
			if (Layer == layerID)
				foreach (var indicatorRules in Indicators)
					yield return indicatorRules.AtlasSprite;
		}
	}

	/// <summary>
	/// Displays the sprite of the first indicator whose toggle is in its showing state, optionally
	/// delaying the showing of an indicator.
	/// </summary>
	class PartIndicatorSprites : ChainablePartComponent
	{
		/// <summary>
		/// Parallel to Rules.Indicators; entry i is the toggle for indicator i, resolved when the
		/// component is added to a part.
		/// </summary>
		private readonly IPartComponentToggle[] _indicatorToggles;
		private ManagedShipQuad _quad;

		public PartIndicatorSpritesRules Rules { get; }

		public PartIndicatorSprites(PartIndicatorSpritesRules rules)
			: base(rules)
		{
			Rules = rules;
			// Sized up front so it stays parallel to Rules.Indicators; filled in OnAddedToPart2.
			_indicatorToggles = new IPartComponentToggle[rules.Indicators.Length];
		}

		public override void DoExpandedDebugGui(QuickGui gui)
		{
			base.DoExpandedDebugGui(gui);
			if (_indicatorToggles != null)
				for (int i = 0; i < _indicatorToggles.Length; i++)
					PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_indicatorToggles[i], "#" + i);
		}

		// Registry of the PartIndicatorSprites belonging to each ship.
		private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Ship, List<PartIndicatorSprites>>
			s_buildModeIndicatorSprites = new System.Runtime.CompilerServices.ConditionalWeakTable<Ship, List<PartIndicatorSprites>>();

		/// <summary>
		/// Updates the sprites of all indicator sprites attached to the ship such as to match the
		/// current build mode.
		/// </summary>
		public static void OnBuildModeToggled(Ship ship)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));
			// A ship with no registered indicator components has no entry, and nothing is updated.
			if (s_buildModeIndicatorSprites.TryGetValue(ship, out List<PartIndicatorSprites> indicatorSpriteList))
				foreach (PartIndicatorSprites indicatorSprite in indicatorSpriteList)
					indicatorSprite.UpdateSprite();
		}

		protected sealed override void OnAddedToPart2(Part part)
		{
			for (int i = 0; i < Rules.Indicators.Length; i++)
			{
				PartIndicatorSpritesRules.IndicatorRules indicatorRules = Rules.Indicators[i];
				_indicatorToggles[i] = part.GetComponent<IPartComponentToggle>(indicatorRules.Toggle);
				// Subscribing here is undone in OnRemovedFromPart2, which clears every slot.
				_indicatorToggles[i].ToggleChanged += OnIndicatorToggleChanged;
			}
		}

		protected sealed override void OnRemovedFromPart2(Part part)
		{
			for (int i = 0; i < _indicatorToggles.Length; i++)
			{
				_indicatorToggles[i].ToggleChanged -= OnIndicatorToggleChanged;
				_indicatorToggles[i] = null;
			}
		}

		/// <summary>
		/// Async void: after an awaited delay the part may have been detached or the ship disposed,
		/// so both are checked before updating.
		/// </summary>
		private async void OnIndicatorToggleChanged(object sender, EventArgs e)
		{
			if (Sim != null)
			{
				var toggle = (IPartComponentToggle)sender;
				// The sender is mapped back to its indicator by position in the parallel toggle
				// array.
				int index = Array.IndexOf(_indicatorToggles, toggle);
				Time delay = Rules.Indicators[index].Delay;
				// Only the transition into the showing state is delayed; hiding happens at once.
				if (delay > (Time)0f && toggle.IsToggleOn == Rules.Indicators[index].ShowWhenToggleOn)
					await Sim.UntilLogicalTimeElapsed(delay);
			}
			if (Ship != null && !Ship.IsDisposed)
				UpdateSprite();
		}

		protected sealed override void OnPartAttaching(Ship ship)
		{
			// The per-ship list is created lazily on first attach; the weak table lets the list go
			// once the ship is unreachable.
			if (!s_buildModeIndicatorSprites.TryGetValue(ship, out List<PartIndicatorSprites> indicatorSpriteList))
				s_buildModeIndicatorSprites.Add(ship, indicatorSpriteList = new List<PartIndicatorSprites>());
			indicatorSpriteList.Add(this);
		}

		protected sealed override void OnPartDetached(Ship ship)
		{
			// Detaching a component that was never registered is treated as an error.
			if (!s_buildModeIndicatorSprites.TryGetValue(ship, out List<PartIndicatorSprites> indicatorSpriteList) || !indicatorSpriteList.Remove(this))
				throw new Exception("Wasn't registered to the ship.");
		}

		protected override void OnPartAttached()
		{
			// The quad starts without a sprite; UpdateSprite then picks the current one.
			_quad = new ManagedShipQuad(
				Ship.Renderer.GetLayerQuads(Rules.Layer), null, false, Location, Vector2.Zero, Direction.Zero,
				Color.White, Ship.Rules.RenderLayers[Rules.Layer].Inflate, 1, Part.RootNode?.Clock);
			UpdateSprite();
		}

		protected override void OnPartDetaching()
		{
			_quad.Sprite = null;
			_quad = null;
		}

		/// <summary>
		/// The first indicator in rule order whose toggle is in its showing state wins; if none
		/// match, the sprite is cleared.
		/// </summary>
		private void UpdateSprite()
		{
			// No quad exists while the part is detached, so toggle changes are ignored then.
			if (_quad == null)
				return;
			for (int i = 0; i < Rules.Indicators.Length; i++)
			{
				// Without a game, build-mode visibility is not checked; otherwise indicators not
				// meant for build mode are hidden while the build toolbox is active.
				if (_indicatorToggles[i].IsToggleOn == Rules.Indicators[i].ShowWhenToggleOn
					&& (Game == null
						|| Rules.Indicators[i].ShowInBuildMode
						|| !Game.Gui.ShipGui.BuildToolbox.SelfActive))
				{
					_quad.SetSprite(Rules.Indicators[i].AtlasSprite, Part.RootNode?.Clock);
					return;
				}
			}
			_quad.Sprite = null;
		}

		protected override void OnLocationChanged()
			=> _quad.Location = Location;

		protected override void OnRotationChanged()
			=> _quad.Rotation = Rotation;
	}
}
