using System;

namespace AldeVel
{
    /// <summary>What a direct drag of copied files was started from, to check that the selection still matches.</summary>
    internal sealed class DirectSelectionRequest
    {
        public bool exact, previousIsDirectory;
        public ulong sequence;
        public uint currentSequence;
        public byte[] previous;
        public DeferredDestination destination;
        public FileNotice reply;
        public long minimum;
        public object pathAtOrAfter;
        public Delegate currentPath;
    }
}
