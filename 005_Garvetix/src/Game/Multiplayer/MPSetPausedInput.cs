/*
 * Input that pauses or resumes the simulation: it shows the state locally at once, then sets both
 * halves when it executes in tick order.
 */
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetPaused")]
	internal class MPSetPausedInput : MPInput
	{
		[Serialize]
		public bool Paused { get; private set; }

		public MPSetPausedInput(bool paused)
		{
			Paused = paused;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			var v = game.Sim.IsPaused;
			// Confirmed keeps the agreed state until Execute runs.
			v.Displayed = Paused;
			game.Sim.IsPaused = v;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			game.Sim.IsPaused = new MPValue<bool>(Paused);
		}
	}
}
