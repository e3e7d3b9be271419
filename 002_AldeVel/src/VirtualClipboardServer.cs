using System;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>One local drag of files the remote PC prepared: the data object handed to the local drop,
    /// the action that ends the drag, and whether the drag still runs.</summary>
    internal sealed class VirtualClipboardServer
    {
        readonly string epoch, kind;
        readonly Func<long, bool> current;
        public bool Active { get; private set; }

        public VirtualClipboardServer(string epoch, string kind, Func<long, bool> current)
        {
            this.epoch = epoch; this.kind = kind; this.current = current; Active = true;
        }

        /// <summary>The end-of-drag action factory and the data object for the drop.</summary>
        public Tuple<Func<Action>, object> PrepareDragCopy()
        {
            var data = new DataObject();
            data.SetData(ClipboardNative.ReceivedFormat, kind + "|" + epoch);
            return Tuple.Create<Func<Action>, object>(() => () => { Active = false; }, data);
        }

        /// <summary>The status shown while the drop waits for the files; empty once the selection no longer matches.</summary>
        public object ShowTransfer(string text) { return Active && current(0) ? text : ""; }
    }
}
