/*
 * Holds one support invitation as plain get/set properties. DialogDesignTests fills id, code, link
 * and active, then sets online, guest and active and passes the ticket to
 * SupportInvitationWindow.UpdateTicket, which enables or disables connect.
 */
using System.Security;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Net.Http;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace AldeVel
{
    public sealed class SupportTicket
    {
        public string id { get; set; }
        public string code { get; set; }
        public string link { get; set; }
        public string guest { get; set; }
        public string token { get; set; }
        public string owner { get; set; }
        public string ownerKey { get; set; }
        public string ownerName { get; set; }
        public long expires { get; set; }
        public long ends { get; set; }
        public bool active { get; set; }
        public bool online { get; set; }
    }
}
