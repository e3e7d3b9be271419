/*
 * Derives a fixed 12-digit PC number from a peer identifier and maps a typed number back to one
 * online peer. Resolve normalizes the input, then recomputes each known peer's number with For and
 * compares, rather than looking numbers up in a table.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AldeVel {
  public static class DeviceNumbers {
    public static string For(string peerId) {
      if(string.IsNullOrEmpty(peerId)) return "Unavailable";
      // Hashes a fixed prefix plus the identifier, so one identifier always gets the same number.
      byte[] digest; using(SHA256 sha=SHA256.Create()) digest=sha.ComputeHash(Encoding.UTF8.GetBytes("mbremote-device-number-v1\n"+peerId));
      ulong numeric=0; for(int i=0;i<8;i++) numeric=(numeric<<8)|digest[i];
      // Takes the first eight digest bytes big-endian and keeps the low 12 decimal digits,
      // zero-padded: a remainder of 1234567 becomes 000 001 234 567.
      string text=(numeric%1000000000000UL).ToString("D12",CultureInfo.InvariantCulture);
      return text.Substring(0,3)+" "+text.Substring(3,3)+" "+text.Substring(6,3)+" "+text.Substring(9,3);
    }
    public static string Normalize(string text) {
      // Keeps ASCII digits, skips whitespace and hyphens, and throws on anything else, including
      // full-width digits; null counts as empty and then fails the length check.
      StringBuilder digits=new StringBuilder(); foreach(char c in text ?? "") { if(c>='0' && c<='9') digits.Append(c); else if(!char.IsWhiteSpace(c) && c!='-') throw new IOException("Enter the other PC's 12-digit number. Spaces and hyphens are optional."); }
      if(digits.Length!=12) throw new IOException("Enter all 12 digits of the other PC's number.");
      return digits.ToString();
    }
    public static Peer Resolve(string number,Snapshot snapshot) {
      string wanted=Normalize(number);
      if(snapshot==null || snapshot.state!="Running") throw new IOException("Connect to the AldeVel service first.");
      if(!string.IsNullOrEmpty(snapshot.peerId) && Normalize(For(snapshot.peerId))==wanted) throw new IOException("That is this PC's number. Enter the number shown on the other PC.");
      // Scans every peer so that two peers sharing a number raise an error instead of one being
      // picked silently.
      Peer match=null; foreach(Peer peer in snapshot.peers ?? new Peer[0]) if(!string.IsNullOrEmpty(peer.peerId) && Normalize(For(peer.peerId))==wanted) { if(match!=null) throw new IOException("More than one PC matches that number. Select the intended PC from the list instead."); match=peer; }
      if(match==null) throw new IOException("That PC is not available. Check its PC number and connection, then refresh AldeVel.");
      if(!match.online) throw new IOException("That PC is offline. Open AldeVel on it, then try again.");
      return match;
    }
  }
}
