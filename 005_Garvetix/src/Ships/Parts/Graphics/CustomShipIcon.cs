/*
 * Lets parts replace a ship's indicator with a custom icon. While it is operational, each
 * CustomShipIcon adds its rules' Weight to a manager that the whole ship shares, and it subtracts
 * the same Weight when it stops operating. The manager installs itself as the ship's special
 * indicator when the first weight arrives. It picks the icon with the highest weight only when
 * ShipRadius is read after a change.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Special;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Graphics;

partial class CustomShipIcon : OperationalPartComponent
{
	public CustomShipIconRules Rules
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => Unsafe.As<CustomShipIconRules>(base.Rules);
	}


	public CustomShipIcon(CustomShipIconRules rules) : base(rules)
	{
	}

	protected sealed override void OnOperational()
	{
		GetManager().IncreaseIconWeight(Rules, Rules.Weight);
	}

	protected sealed override void OnNonOperational()
	{
		GetManager().DecreaseIconWeight(Rules, Rules.Weight);
	}

	private CustomShipIconManager GetManager()
	{
		// Creates the ship's manager on first use, and later components on the same ship reuse it.
		// The ConditionalWeakTable does not keep the ship alive.
		if (!s_managers.TryGetValue(Ship!, out var man))
		{
			man = new CustomShipIconManager(Ship!);
			s_managers.Add(Ship!, man);
		}

		return man;
	}

	private static readonly ConditionalWeakTable<Ship, CustomShipIconManager> s_managers = new();

	private partial class CustomShipIconManager : ISpecialShipIndicator
	{
		bool? ISpecialShipIndicator.IsVisible => _ship.IsWithinSightOfLocalPlayer ? true : null;

		bool? ISpecialShipIndicator.AllowOffScreen => !_ship.IsSignificant ? false : null;

		bool? ISpecialShipIndicator.ShowDefaultIcon => false;

		bool? ISpecialShipIndicator.ShowGhost => false;

		bool ISpecialShipIndicator.HasSpecialIndicator => true;

		float? ISpecialShipIndicator.ShipRadius {
			get
			{
				RefreshIcon();
				// Null when the ship is selected or the chosen icon has no ShowAtZoom. For
				// example, ShowAtZoom 0.5 with a threshold maximum of 40 gives a radius of 20.
				return !_ship.IsSelected && _icon.ShowAtZoom is { } showAtZoom
					? showAtZoom * GameApp.Rules.Game.GameGui.ObjectIndicators.ShipSizeThresholdRange.Max
					: null;
			}
		}

		public CustomShipIconManager(Ship ship)
		{
			_ship = ship;
		}

		public void IncreaseIconWeight(CustomShipIconRules icon, int weight)
		{
			// Only a manager with no recorded weights claims the slot, and ??= leaves an indicator
			// that something else already set in place.
			if (_iconWeights.Count == 0) _ship.SpecialShipIndicator ??= this;

			_iconWeights.AddCount(icon, weight);
			_needsRefresh = true;
		}

		public void DecreaseIconWeight(CustomShipIconRules icon, int weight)
		{
			var iconCount = _iconWeights.AddCount(icon, -weight);
			_needsRefresh = true;
			// Clears the ship's slot only if this manager holds it, so another indicator is never
			// removed.
			if (_iconWeights.Count == 0 && _ship.SpecialShipIndicator == this)
				_ship.SpecialShipIndicator = null;
		}

		[MemberNotNull(nameof(_icon))]
		private void RefreshIcon()
		{
			if (!_needsRefresh && _icon is not null) return;
			var highestIcon = _icon;
			var highestIconWeight = _icon is null ? int.MinValue : _iconWeights.GetCount(_icon);
			foreach (var (icon, weight) in _iconWeights)
			{
				// The search starts from the current icon's weight and only a strictly greater
				// weight wins, so ties keep the current icon. If the current icon has 2 and
				// another has 2, nothing changes; if the other has 3, it switches.
				if (weight <= highestIconWeight) continue;
				highestIcon = icon;
				highestIconWeight = weight;
			}

			_icon = highestIcon;

			_needsRefresh = false;
		}

		private readonly Dictionary<CustomShipIconRules, int> _iconWeights = new();
		private bool _needsRefresh = true;
		private readonly Ship _ship;
		private CustomShipIconRules? _icon;
	}
}
