/*
 * Menu settings loaded by serialization and read through GameApp.Rules.Menus. They hold the
 * background IDs, lens size and planet, the logo ship file, the sounds for volume adjustment, and
 * the paint-scheme sprites.
 */
using System;
using Garvetix.Backgrounds;
using Garvetix.Localization;
using Garvetix.Ships;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Menus
{
	[SerializeContent(Explicit = true)]
	class MenuRules
	{
		[Serialize]
		public String MainMenuBackgroundID;
		[Serialize]
		public BackgroundPlanetObjectInfo MainMenuPlanet;
		[Serialize]
		public String CreditsBackgroundID;
		[Serialize]
		public Vector2D MenuBackgroundLensSize;
		/// <summary>
		/// MainMenu clones its logo ship from this file as a wreck.
		/// </summary>
		[Serialize]
		public ShipFile LogoShip;
		[Serialize]
		public Vector2D LogoShipOffset;
		[Serialize]
		public Sound MasterVolumeAdjustSound;
		[Serialize]
		public Sound EffectsVolumeAdjustSound;
		[Serialize]
		public Sound InterfaceVolumeAdjustSound;
		[Serialize]
		public ISprite PaintSchemeIcon;
		[Serialize]
		public ISprite PaintSchemeCrewIcon;
		[Serialize]
		public ISprite ShipColorSprite;
	}
}
