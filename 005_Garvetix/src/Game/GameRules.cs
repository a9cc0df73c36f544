/*
 * Top-level game rules read from data: the in-game GUI rules, backgrounds, map transition timing
 * and zoom factors, the FTL fuel purchase cap and the player paint schemes. Only GameGui and
 * MaxFtlFuelPurchase are marked for portable hashing.
 */
using Garvetix.Backgrounds;
using Garvetix.Data;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships.Paint;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Windows;
using Garvetix.Ships;

namespace Garvetix.Game;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class GameRules
{
	[Serialize]
	[PortableHash]
	public GameGuiRules GameGui;

	[Serialize]
	public BackgroundRules Backgrounds;

	[Serialize]
	public Time MapTransitionDuration;

	[Serialize]
	public float MapTransitionSimZoomFactor;

	[Serialize]
	public float MapTransitionMapZoomFactor;

	[Serialize]
	[PortableHash]
	public int MaxFtlFuelPurchase;

	/// <summary>
	/// An array of schemes, separate from the three single schemes below for local, friendly and
	/// enemy players.
	/// </summary>
	[Serialize]
	public PaintScheme[] PlayerColorSchemes;

	[Serialize]
	public PaintScheme LocalPlayerColorScheme;

	[Serialize]
	public PaintScheme FriendlyPlayerColorScheme;

	[Serialize]
	public PaintScheme EnemyPlayerColorScheme;
}
