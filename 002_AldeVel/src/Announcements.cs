using System;
using System.IO;
using System.Web.Script.Serialization;

namespace AldeVel
{
    /// <summary>Local notices of this PC (file tips, transfer and control outcomes): kept in
    /// <c>announcements.log</c> beside the session log, one JSON object a line.</summary>
    internal static class Announcements
    {
        static readonly object sync = new object();
        public static string PathName { get { return Path.Combine(Engine.Root, "announcements.log"); } }

        public static void Local(object notice)
        {
            string line = new JavaScriptSerializer().Serialize(notice);
            lock (sync)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(PathName));
                    if (File.Exists(PathName) && new FileInfo(PathName).Length > 262144) File.Delete(PathName);
                    File.AppendAllText(PathName, line + Environment.NewLine);
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            var textProperty = notice.GetType().GetProperty("text");
            SessionLog.Write("announcement", textProperty == null ? line : Convert.ToString(textProperty.GetValue(notice, null)));
        }
    }
}
