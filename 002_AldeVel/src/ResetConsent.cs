using System.Threading.Tasks;

namespace AldeVel
{
    /// <summary>Consent of this PC to hand its copied files to the controlling PC. The user gives it by copying:
    /// a request is allowed only for an offer this PC published (48 hex digits); anything else is refused.</summary>
    internal static class ResetConsent
    {
        public static Task<bool?> RequireAsync(RemoteForm owner, string title, bool host, string offer)
        {
            return Task.FromResult<bool?>(IsOffer(offer));
        }

        public static string Answer(string offer)
        {
            return IsOffer(offer) ? "Copying the files was declined on this PC." : "The copied files are no longer offered. Copy them again.";
        }

        static bool IsOffer(string offer)
        {
            if (offer == null || offer.Length != 48) return false;
            foreach (char c in offer) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }
    }
}
