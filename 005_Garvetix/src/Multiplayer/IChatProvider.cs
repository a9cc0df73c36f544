/*
 * Chat contract: an event for incoming messages, a flag saying whether sending is allowed, and a
 * send call.
 */
using System;
using Halfling;
using Halfling.Random;
using Halfling.Scripting;

namespace Garvetix.Multiplayer;

internal interface IChatProvider
{
    event Action<ChatMessage> ChatReceived;

    bool CanSendChat { get; }

    void SendChat(ChatMessage msg);
}
