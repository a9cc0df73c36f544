/*
 * Simulation rules for creative games, which read the creative game mode's current settings
 * whenever they are asked: construction mode, friendly fire and fog of war. Ships held in
 * CullLocks are never culled, and a leaving player's lock is removed. Self-destruct is unlimited,
 * and a ship's last part may be deleted. The camera and auto builder settings are optional in
 * serialization, so saves without them still load.
 */
namespace Garvetix.Modes.Creative
{
	using Garvetix.Game;
	using Garvetix.Simulation;
	using Garvetix.Ships;
	using Garvetix.Ships.Parts;
	using Garvetix.Modes.Creative.Gui;
	
	using Halfling.Network;
	using Halfling.Serialization;
	using Halfling.Serialization.Generic;
	
	using System;
	using System.Collections.Generic;
	using System.Linq;
	
	
	[Halfling.Serialization.SerialDerivedTypeAttribute(TypeName="CreativeMode")]
	internal class CreativeSimModeManager : SimModeManager
	{
		public CreativeModeRules Rules { get => GameApp.Rules.CreativeMode; }
		
		public CreativeGameModeManager GameMode { get => ((CreativeGameModeManager)(this.Game.Mode)); }
		
		public override bool AllowLastPartDeletion { get => true; }

		/// <summary>
		/// Creative games use the construction mode the players picked.
		/// </summary>
		public override ConstructionMode GetConstructionMode(Ship ship) => this.GameMode.ConstructionMode;
		
		[Serialize(Optional=true)]
		public CameraHelper.ConfigState CameraHelperConfig { get; set; }

		/// <summary>
		/// The auto builder's settings for this simulation; null until the auto builder first
		/// asks for them.
		/// </summary>
		[Serialize(Optional=true)]
		public AutoBuilder.ConfigState AutoBuilderConfig { get; set; }
		
		public CreativeSimModeManager(SimRoot sim) : 
				base(sim)
		{
		}
		
		/// <summary>
		/// The SimRoot comes from the running serial operation. A nested operation then publishes
		/// this manager, so objects read inside it can reach it through GetCustomObject.
		/// </summary>
		[GenericConstructor]
		protected CreativeSimModeManager(GenericSerialReader reader) : 
				base(SerialState.CurrentOperation.GetCustomObject<SimRoot>())
		{
			using (SerialState state = SerialState.BeginOperation())
			{
				state.SetCustomObject<CreativeSimModeManager>(this);
				reader.ReflectiveRead(this, false, null, null);
			}
		}
		
		public override bool AllowCullShip(Ship ship)
		{
			if ((ship == null))
				throw new ArgumentNullException(nameof(ship));
			// CullLocks is keyed by player id, as the Remove in OnPlayerLeft shows, so a ship
			// locked by any player is kept.
			return !this.CullLocks.Values.Contains(ship);
		}
		
		public override bool CanDamage(int sourcePlayer, int targetPlayer, HealthType? healthType, bool isExplicitlyTargeted, bool isSameShip)
		{
			// With friendly fire on, all non-structural damage is allowed whoever the players are,
			// while structural damage still follows the base rules.
			if ((this.GameMode.FriendlyFire && (healthType != HealthType.Structural)))
			{
				return true;
			}
			return base.CanDamage(sourcePlayer, targetPlayer, healthType, isExplicitlyTargeted, isSameShip);
		}
		
		public override bool TeamHasUnlimitedSight(int team)
		{
			return !this.GameMode.FogOfWar;
		}
		
		public override bool AllowUnlimitedSelfDestruct()
		{
			return true;
		}
		
		public override void OnPlayerLeft(int playerIndex, MessengerID playerID)
		{
			base.OnPlayerLeft(playerIndex, playerID);
			// Removing the departed player's lock lets that ship be culled again.
			this.CullLocks.Remove(playerID);
		}
	}
}
