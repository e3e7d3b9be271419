using System;
using System.Collections.Generic;

namespace AldeVel
{
    /// <summary>Unread counts per peer: messages received minus those seen in an open chat window.</summary>
    public sealed class ChatReadState
    {
        readonly Dictionary<string, ulong> received = new Dictionary<string, ulong>(), read = new Dictionary<string, ulong>();

        internal static ulong Received(ChatConversation chat)
        {
            ulong incoming = 0;
            foreach (ChatMessage message in chat.messages ?? new ChatMessage[0]) if (message.incoming) incoming++;
            return Math.Max(incoming, (ulong)Math.Max(0, chat.received));
        }

        public void Observe(ChatConversation chat) { received[chat.peerId] = Received(chat); }

        public void Read(ChatConversation chat) { Observe(chat); read[chat.peerId] = received[chat.peerId]; }

        public ulong Unread(string peerId)
        {
            ulong total, seen;
            if (peerId == null || !received.TryGetValue(peerId, out total)) return 0;
            read.TryGetValue(peerId, out seen);
            return total > seen ? total - seen : 0;
        }
    }

    /// <summary>Tells whether a conversation brought new incoming messages that nobody is looking at.</summary>
    public sealed class ChatArrivalTracker
    {
        readonly Dictionary<string, ulong> seen = new Dictionary<string, ulong>();

        public bool Observe(ChatConversation chat, bool visible)
        {
            ulong before, now = ChatReadState.Received(chat);
            seen.TryGetValue(chat.peerId, out before);
            seen[chat.peerId] = now;
            return now > before && !visible;
        }
    }
}
