namespace AldeVel
{
    /// <summary>The result envelope returned by service methods.</summary>
    public sealed class Reply<T>
    {
        /// <summary>Whether the request was carried out.</summary>
        public bool ok { get; set; }

        /// <summary>A human-readable reason, present when ok is false.</summary>
        public string error { get; set; }

        /// <summary>The value itself, when ok is true.</summary>
        public T data { get; set; }
    }

    /// <summary>One machine the application has heard of, reachable or not.</summary>
    public sealed class Peer
    {
        /// <summary>The peer's ID.</summary>
        public string peerId { get; set; }

        /// <summary>The peer's own computer name.</summary>
        public string name { get; set; }

        /// <summary>The address the application should open a connection to.</summary>
        public string ip { get; set; }

        /// <summary>Whether the peer is online.</summary>
        public bool online { get; set; }

        /// <summary>What the peer is doing.</summary>
        public string presence { get; set; }

        /// <summary>The peer's operating system.</summary>
        public string os { get; set; }
    }

    /// <summary>Everything the interface needs to draw one moment.</summary>
    public sealed class Snapshot
    {
        /// <summary>Every conversation so far.</summary>
        public ChatConversation[] chats { get; set; }

        /// <summary>Clipboard transfer mode.</summary>
        public string mode { get; set; }

        /// <summary>What is on the clipboard and how it arrived.</summary>
        public ClipboardState clipboard { get; set; }

        /// <summary>Every file transfer so far.</summary>
        public FileTransfers files { get; set; }

        /// <summary>This machine's own ID.</summary>
        public string peerId { get; set; }

        /// <summary>Whether incoming requests are paused.</summary>
        public bool requestsPaused { get; set; }

        /// <summary>The application version.</summary>
        public string version { get; set; }

        /// <summary>The current state of this machine.</summary>
        public string state { get; set; }

        /// <summary>The name this machine shows peers.</summary>
        public string name { get; set; }

        /// <summary>The address peers connect to.</summary>
        public string address { get; set; }

        /// <summary>The address used for authorization.</summary>
        public string authUrl { get; set; }

        /// <summary>Every peer heard of.</summary>
        public Peer[] peers { get; set; }

        /// <summary>The readiness checks.</summary>
        public string[] health { get; set; }

        /// <summary>The offer awaiting an answer, when there is one.</summary>
        public ScreenInfo pending { get; set; }

        /// <summary>What this machine is sharing, when sharing.</summary>
        public ScreenInfo sharing { get; set; }

        /// <summary>What this machine is viewing, when viewing.</summary>
        public ViewInfo viewing { get; set; }

        /// <summary>Whether the remote mouse and keyboard are usable.</summary>
        public bool receiving { get; set; }

        /// <summary>The access code.</summary>
        public string code { get; set; }

        /// <summary>When the access code expires.</summary>
        public string expires { get; set; }

        /// <summary>The most recent measurement, as a sentence.</summary>
        public string lastTest { get; set; }

        /// <summary>The most recent listener failure, or empty.</summary>
        public string listenerError { get; set; }

        /// <summary>Whether the file hash asked for with file-hash is ready.</summary>
        public bool fileHashReady { get; set; }
    }

    /// <summary>The outcome of measuring a connection.</summary>
    public sealed class TestResult
    {
        /// <summary>The machine's name.</summary>
        public string name { get; set; }

        /// <summary>Which address was reachable.</summary>
        public string ip { get; set; }

        /// <summary>Elapsed time in milliseconds.</summary>
        public long milliseconds { get; set; }

        /// <summary>Bytes that were verified.</summary>
        public int verifiedBytes { get; set; }

        /// <summary>A plain-language verdict.</summary>
        public string message { get; set; }
    }
}
