/*
 * Collects a snapshot of game or menu state and publishes it as variables in a script scope, so
 * music scripts can read zoom, pause, battle, wanted, interior, menu and first-boot flags. Update
 * derives the values from the current app state and then copies them into the scope, so scripts
 * only see new values after each Update or UpdateScriptScope call. The scope also exposes
 * CalculateZoomVolume, which scripts can call to fade volume by camera zoom.
 */
using System;
using Microsoft.Scripting.Hosting;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Application;
using Garvetix.Game;
using Garvetix.Ships.Commands;
using Garvetix.Ships;
using Garvetix.Modes.Career;
using Halfling.Geometry;

namespace Garvetix.Music
{
	public class MusicParameters
	{
		public ScriptScope ScriptScope { get; } = App.Scripts.CreateScope();


		public bool Interior { get; set; }
		public bool Paused { get; set; }
		public bool Battle { get; set; }
		public bool Wanted { get; set; }
		public bool Menu { get; set; }


		public float Zoom { get; set; } = 1;
		public object? CurSimRoot { get; set; }


		public MusicParameters()
		{
			UpdateScriptScope();
			// Registered as a callable function; scripts pass only the two zoom and volume anchor
			// pairs, because the current zoom is taken from the Zoom property.
			ScriptScope.SetVariable("CalculateZoomVolume", new Func<float, float, float, float, float>(CalculateZoomVolume));
		}


		public void Update(IAppState state)
		{
			if(state is null) throw new ArgumentNullException(nameof(state));

			// Any state that is not a GameRoot counts as a menu and gets fixed values, including
			// the configured menu zoom.
			if(state is GameRoot game)
			{
				// When none of the player's ships can be seen, use the maximum camera scale
				// instead of the actual camera zoom.
				if(game.Sim.Ships.LocalPlayerSightCirclesIntersectWith(game.Sim.Viewport.GetWorldViewRect()))
					Zoom = Mathx.Lerp(game.Sim.Camera.WorldUniformScale, game.Sim.Rules.Camera.MaxScale, game.MapDisplayFactor);
				else
					Zoom = game.Sim.Rules.Camera.MaxScale;
				Interior = IsShowingInteriors(game);
				Paused = game.Sim.IsPaused.Displayed;
				Battle = IsInBattle(game);
				Wanted = IsWanted(game);
				Menu = false;
				// Stays null outside a game, so scripts or tracks can tell sims apart or see that
				// none is active.
				CurSimRoot = game.Sim.MusicParamsKey;
			}
			else
			{
				Zoom = GameApp.Rules.Music.MenuZoom;
				Interior = false;
				Paused = false;
				Battle = false;
				Wanted = false;
				Menu = true;
				CurSimRoot = null;
			}
			UpdateScriptScope();
		}
		public void UpdateScriptScope()
		{
			ScriptScope.SetVariable("zoom", Zoom);
			ScriptScope.SetVariable("interior", Interior);
			ScriptScope.SetVariable("paused", Paused);
			ScriptScope.SetVariable("battle", Battle);
			ScriptScope.SetVariable("wanted", Wanted);
			ScriptScope.SetVariable("menu", Menu);
			// Read straight from Settings on every refresh rather than stored in a property.
			ScriptScope.SetVariable("first_boot", Settings.IsFirstBoot);
		}

		public void DoDebuggerGui(QuickGui gui)
		{
			foreach(var name in ScriptScope.GetVariableNames())
			{
				// Skips the scripting runtime's builtins entry and any delegate, such as
				// CalculateZoomVolume, so only plain parameter values are listed.
				if(name == "__builtins__") continue;

				var val = ScriptScope.GetVariable(name);
				if(val is Delegate) continue;

				gui.Label($"{name}: <good>{val}</good>",
					QuickWidgetModifiers.TextAlignLeft,
					QuickWidgetModifiers.XmlFormatting);
			}
		}


		static bool IsShowingInteriors(GameRoot game) => game.Sim.Ships.HasOnScreen((Ship s) => s.Renderer.RoofOpacity < 1);
		/// <summary>
		/// True if any significant local player ship shows an attack command or explicit weapon
		/// targets, or if any significant enemy of the local player is in sight; insignificant
		/// ships are ignored.
		/// </summary>
		static bool IsInBattle(GameRoot game)
		{
			foreach(var ship in game.Sim.Ships)
			{
				if(ship.IsSignificant)
					if(ship.IsLocalPlayerShip)
					{
						if(ship.Commands.CurDisplayedCommand is AttackCommand) return true;
						if(ship.Weapons.HasExplicitTargetsDisplayed) return true;
					}
					else if(ship.IsEnemiesWithLocalPlayer && ship.IsWithinSightOfLocalPlayer)
						return true;
			}
			return false;
		}

		static bool IsWanted(GameRoot game)
		{
			// Only career mode tracks wanted status; every other sim mode reports not wanted.
			if(game.Sim.Mode is not CareerSimModeManager careerMode) return false;

			return careerMode.Wanted.IsLocalPlayerWanted;
		}


		/// <summary>
		/// Interpolates in log2 space, so each doubling of zoom counts the same; with zoom1 = 1,
		/// zoom2 = 4 and Zoom = 2, the logs are 0, 2 and 1, the factor is 0.5, and the result lies
		/// halfway between volume1 and volume2.
		/// </summary>
		float CalculateZoomVolume(float zoom1, float volume1, float zoom2, float volume2)
		{
			float x     = Mathx.Log2(Zoom);
			float zoom1_x = Mathx.Log2(zoom1);
			float zoom2_x = Mathx.Log2(zoom2);

			float inBetweenFac = Mathx.InverseLerp(zoom1_x, zoom2_x, x);

			return Mathx.Lerp(volume1, volume2, inBetweenFac);
		}
	}
}
