/*
 * Holds one editable row of per-PC permissions. Copy duplicates the row and its TrustedPc, so
 * changes to the copy leave the original untouched.
 */
using System.Web.Script.Serialization;

namespace AldeVel
{
    public sealed class PcAccess
    {
        public TrustedPc Pc;
        public int Mode;
        public int Files;
        public int Chat;
        public int Hours;
        public bool Removed;
        public PcAccess Copy() { return new PcAccess { Pc = new TrustedPc { peerId = Pc.peerId, name = Pc.name, display = Pc.display, sessionHours = Pc.sessionHours }, Mode = Mode, Files = Files, Chat = Chat, Hours = Hours, Removed = Removed }; }
    }
}
