/*
 * Chat payload carrying the player name, machine id, text and an optional team number. The
 * three-argument constructor takes MachineID from the local platform. The reader constructor
 * sanitizes the name and text after reading, while locally built messages keep their strings as
 * given.
 */
using Halfling;
using Halfling.Platforms;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Multiplayer {

    class ChatMessage {
        [Serialize] public string PlayerName;
        [Serialize] public MachineID MachineID;
        [Serialize] public string Text;
        [Serialize] public int? Team;

        public ChatMessage(string playerName, MachineID machineID, string text, int? team) {
            PlayerName = playerName;
            MachineID = machineID;
            Text = text;
            Team = team;
        }

        public ChatMessage(string playerName, string text, int? team) {
            PlayerName = playerName;
            MachineID = App.Platform.MachineID;
            Text = text;
            Team = team;
        }

        [GenericConstructor]
        public ChatMessage(GenericSerialReader reader) {
            reader.ReflectiveRead(this);
            PlayerName = TextUtils.SanitizePlayerName(PlayerName);
            Text = TextUtils.SanitizeChatText(Text);
        }
    }

}
