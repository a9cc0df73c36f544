/*
 * Sets the game's destination map node as an MPValue. The local immediate path shows the new node
 * at once, optionally with the plot-course sound. Execute later sets the value from the node
 * alone.
 */
using Garvetix.GalaxyMap;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetDestinationMapNode")]
	class MPSetDestinationMapNodeInput : MPInput
	{

		[Serialize]
		public MapNode Node { get; private set; }

		/// <summary>
		/// Gets whether the "navigation beep" sound is triggered on the client that executes
		/// this input locally.
		/// </summary>
		public bool PlayLocalSound { get; }

		public MPSetDestinationMapNodeInput(MapNode node, bool playLocalSound = true)
		{
			Node = node;
			PlayLocalSound = playLocalSound;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			// The previous Confirmed value is passed along, so only the shown node changes until
			// Execute replaces the whole value.
			game.DestinationMapNode = new MPValue<MapNode>(Node, game.DestinationMapNode.Confirmed);
			if (PlayLocalSound)
			{
				Halfling.App.Audio.Play(GameApp.Rules.Game.GameGui.PlotCourseSound, AudioGroups.Interface);
			}
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			game.DestinationMapNode = new MPValue<MapNode>(Node);
		}

	}

}
