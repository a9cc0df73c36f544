/*
 * Runs the simulation side of creative mode and loosens the normal rules: it allows deleting a
 * ship's last part, gives every ship sight and allows unlimited self-destruct. When the game mode
 * enables friendly fire, it also forces non-structural damage through. The type is stored under
 * the name "CreativeMode". When it is read back, it takes its SimRoot from the serialization
 * operation in progress.
 */
using System;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Game;
using Garvetix.Simulation;
using Garvetix.Localization;
using Garvetix.Modes.SinglePlayer.Creative.Gui;

namespace Garvetix.Modes.SinglePlayer.Creative
{
	[SerialDerivedType(TypeName = "CreativeMode")]
	class CreativeSimModeManager : SimModeManager
	{
		public CreativeModeRules Rules => GameApp.Rules.CreativeMode;
		public override bool AllowLastPartDeletion => true;

		[Serialize(Optional = true)] public CameraHelper.ConfigState CameraHelperConfig { get; set; }

		public CreativeSimModeManager(SimRoot sim) :
			base(sim)
		{ }

		/// <summary>
		/// Before reading, it opens a nested operation that exposes this instance as the custom
		/// object, so that nested reads can reach it.
		/// </summary>
		[GenericConstructor]
		protected CreativeSimModeManager(GenericSerialReader reader) :
			base(SerialState.CurrentOperation.GetCustomObject<SimRoot>())
		{
			using (var ss = SerialState.BeginOperation())
			{
				ss.SetCustomObject(this);
				reader.ReflectiveRead(this);
			}
		}

		public override bool AllowCullShip(Ship ship)
		{
			if (ship == null) throw new ArgumentNullException("ship");
			// The only ship kept from culling is one in a game that is selected while the toolbox
			// is open, which is the ship being edited.
			return ship.Game == null || !ship.IsSelected || !Game.Gui.ShipGui.HasOpenToolbox;
		}

		public override bool CanDamage(int sourcePlayer, int targetPlayer, HealthType? healthType, bool isExplicitlyTargeted, bool isSameShip)
		{
			// With friendly fire on, every health type except structural is always damageable,
			// while structural damage still follows the base rules. The cast requires the game
			// mode to be a CreativeGameModeManager.
			if (((CreativeGameModeManager)Game.Mode).FriendlyFire && healthType != HealthType.Structural)
				return true;

			return base.CanDamage(sourcePlayer, targetPlayer, healthType, isExplicitlyTargeted, isSameShip);
		}

		public override bool TeamHasUnlimitedSight(int team)
		{
			// Unlimited sight is given only when there is no local player (index -1).
			return Game.LocalPlayerIndex == -1;
		}
		
		public override bool DoesShipHaveSight(Ship ship)
		{
			return true;
		}
		
		public override bool AllowUnlimitedSelfDestruct()
		{
			return true;
		}
	}
}
