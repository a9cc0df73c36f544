/*
 * Input that changes the simulation clock speed: it shows the new speed locally at once, then sets
 * both halves when it executes in tick order.
 */
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetClockScale")]
	internal class MPSetClockScaleInput : MPInput
	{
		[Serialize]
		public float ClockScale { get; private set; }

		public MPSetClockScaleInput(float clockScale)
		{
			ClockScale = clockScale;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			var v = game.Sim.ClockScale;
			// Only the displayed half changes; Confirmed keeps the agreed speed until Execute.
			v.Displayed = ClockScale;
			game.Sim.ClockScale = v;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			game.Sim.ClockScale = new MPValue<float>(ClockScale);
		}
	}
}
