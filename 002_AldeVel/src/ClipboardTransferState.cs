/*
 * Plain data holders for a clipboard exchange: ClipboardRequest carries the fields of one request,
 * and ClipboardState pairs one incoming with one outgoing request.
 */
using System.Windows.Forms;

namespace AldeVel {
    public sealed class ClipboardRequest {
        public string offer { get; set; }
        public bool stage { get; set; }
        public string id { get; set; }
        public string kind { get; set; }
        public string peerId { get; set; }
        public string session { get; set; }
        public string epoch { get; set; }
        public string state { get; set; }
        public string error { get; set; }
        public string until { get; set; }
        public int count { get; set; }
        public long durationCeiling { get; set; }
        public string conversation { get; set; }
    }
    public sealed class ClipboardState {
        /// <summary>
        /// Both sides start as null and are set separately; nothing in this class ties an incoming
        /// request to an outgoing one.
        /// </summary>
        public ClipboardRequest incoming { get; set; }
        public ClipboardRequest outgoing { get; set; }
    }
}
