/*
 * Pairs a text string with a Time, both readonly fields assigned only in the constructor.
 */
using Halfling;
using Halfling.Timing;

namespace Garvetix.Gui.Multiplayer {
    struct ChatMessage {

        public readonly string Text;
        public readonly Time Time;

        public ChatMessage(string text, Time time) {
            Text = text;
            Time = time;
        }
    }
}
