namespace AldeVel
{
    /// <summary>One chat per peer as the helper reports it (Snapshot.chats, chat-* replies).</summary>
    public sealed class ChatConversation
    {
        public string peerId { get; set; }
        public string name { get; set; }
        public bool pending { get; set; }
        public bool declined { get; set; }
        public int received { get; set; }
        public ulong revision { get; set; }
        public ChatMessage[] messages { get; set; }
    }

    public sealed class ChatMessage
    {
        public bool incoming { get; set; }
        public string text { get; set; }
        public long at { get; set; }
    }

    /// <summary>Reply of chat-result: the state of the last chat-open / chat-send job.</summary>
    public sealed class ChatJob
    {
        public string id { get; set; }
        public bool done { get; set; }
        public string error { get; set; }
        public ChatConversation[] chats { get; set; }
    }
}
