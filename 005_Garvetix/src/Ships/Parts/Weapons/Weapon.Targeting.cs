/*
 * Declares the attach and detach hooks Weapon calls on its target manager; TargetManager
 * implements them explicitly, so other callers cannot reach them.
 */
using Garvetix.Data;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Halfling.Diagnostics;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Logic;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Weapons;

partial class Weapon
{
	internal interface ITargetManagerMembers
	{
		void OnPartAttaching(Ship ship);
		void OnPartDetached(Ship ship);
	}
}
