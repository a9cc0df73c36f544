/*
 * Defines three ordered phases: tick start, fixed update and micro update.
 */
namespace Garvetix.Game.Multiplayer {

    enum GameHashPhase {

        TickStart,
        FixedUpdate,
        MicroUpdate,
    }
}
