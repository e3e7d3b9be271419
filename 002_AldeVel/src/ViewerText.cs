namespace AldeVel
{
    /// <summary>The viewer's user-facing sentences.</summary>
    internal static class ViewerText
    {
        internal sealed class Strings
        {
            public string TransferLookingForFiles = "Looking for the dragged files on the remote PC…";
        }
        static readonly Strings english = new Strings();
        public static Strings CurrentStrings() { return english; }
    }
}
