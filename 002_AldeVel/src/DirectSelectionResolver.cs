namespace AldeVel
{
    /// <summary>Whether a direct drag still refers to the selection it was started from.</summary>
    internal static class DirectSelectionResolver
    {
        public static bool Matches(DirectSelectionRequest r)
        {
            if (r.destination == null || r.reply == null || r.reply.offer != r.destination.Notice.offer) return false;
            if (r.exact && r.currentSequence != r.sequence) return false;
            return r.reply.total >= r.minimum;
        }
    }
}
