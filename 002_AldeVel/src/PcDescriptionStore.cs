using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace AldeVel
{
    /// <summary>Per-PC text kept on this PC only (pc-descriptions.json; removed-pcs.json holds "removed").
    /// A null path keeps the values in memory.</summary>
    public sealed class PcDescriptionStore
    {
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);

        public PcDescriptionStore(string path, string label)
        {
            this.path = path;
            if (path == null || !File.Exists(path)) return;
            try
            {
                if (new FileInfo(path).Length > 1024 * 1024) throw new IOException("The file is too large.");
                foreach (var item in new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>())
                    if (!string.IsNullOrEmpty(item.Value)) values[item.Key] = item.Value;
            }
            catch (Exception ex) { values.Clear(); LoadError = "Could not load " + label + ": " + ex.Message; }
        }

        public string LoadError { get; private set; }

        public string Get(string id)
        {
            string value;
            return id != null && values.TryGetValue(id, out value) ? value : "";
        }

        public void Set(string id, string text)
        {
            text = (text ?? "").Trim();
            var next = new Dictionary<string, string>(values, StringComparer.Ordinal);
            if (text.Length == 0) next.Remove(id); else next[id] = text;
            if (path != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(next));
            }
            values.Clear();
            foreach (var item in next) values[item.Key] = item.Value;
            LoadError = null;
        }
    }
}
