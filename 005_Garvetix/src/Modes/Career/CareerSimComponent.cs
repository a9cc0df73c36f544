/*
 * Base for career simulation components: each instance adds itself to the sim's components and
 * exposes career-typed modes and rules.
 */
using Garvetix.Simulation;

namespace Garvetix.Modes.Career;

internal abstract class CareerSimComponent : SimComponent
{
	public new CareerSimModeManager SimMode => (CareerSimModeManager)base.Sim.Mode;

	public new CareerGameModeManager GameMode => (CareerGameModeManager)base.Game.Mode;

	public CareerModeRules Rules => GameApp.Rules.CareerMode;

	protected CareerSimComponent(SimRoot sim)
		: base(sim)
	{
		base.Sim.Components.Add(this);
	}
}
