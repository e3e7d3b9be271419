using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace AldeVel
{
    /// <summary>Small file-transfer helpers of the main window: error text, the first-use marker,
    /// the paused-queue marker, transfer secrets and partial downloads.</summary>
    internal static class Filer
    {
        /// <summary>Marker kept by the helper while the whole transfer queue is paused.</summary>
        public static FileInfo Pause { get { return new FileInfo(Path.Combine(Engine.Root, "state", "files.paused")); } }

        /// <summary>Reads the message out of a helper error that carries JSON (<c>{"error":"..."}</c> or <c>{"message":"..."}</c>).</summary>
        public static string ExtractJavaScriptMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "";
            string text = message.Trim();
            int brace = text.IndexOf('{');
            if (brace >= 0 && text.EndsWith("}"))
            {
                try
                {
                    var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text.Substring(brace));
                    object value;
                    if (values != null && (values.TryGetValue("message", out value) || values.TryGetValue("error", out value)) && value != null) return Convert.ToString(value).Trim();
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
            return text.StartsWith("Error: ", StringComparison.Ordinal) ? text.Substring(7) : text;
        }

        /// <summary>The user-facing sentence: what failed, then why.</summary>
        public static string Friendly(string message, string fallback)
        {
            return string.IsNullOrWhiteSpace(message) ? fallback : fallback + " " + message.Trim();
        }

        /// <summary>Records the first use in <paramref name="marker"/>; true when it had been recorded before.</summary>
        public static bool FirstUse(string marker)
        {
            if (File.Exists(marker)) return true;
            try { Directory.CreateDirectory(Path.GetDirectoryName(marker)); File.WriteAllText(marker, DateTime.UtcNow.ToString("o")); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            return false;
        }

        /// <summary>A random secret that binds a queued send to this app session.</summary>
        public static string NewSecret()
        {
            return ServiceSecurity.Hex(SecureBytes.New(32));
        }

        /// <summary>Removes the unfinished copy of a declined download (the helper writes <c>destination.aldevel-part</c> until the file is verified).</summary>
        public static void RejectPartial(string destination, long size)
        {
            if (string.IsNullOrEmpty(destination)) return;
            string partial = destination + ".aldevel-part";
            if (File.Exists(partial) && new FileInfo(partial).Length <= size) File.Delete(partial);
        }
    }
}
