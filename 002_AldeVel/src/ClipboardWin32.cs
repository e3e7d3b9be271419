/*
 * Wraps the Windows clipboard for reading text and file lists and for writing text or file drops.
 * Every write made here also stores ReceivedFormat, so Received can later tell that this code
 * placed the content. MarkPending and IsPending work as a pair: MarkPending stores an id and
 * returns the clipboard sequence number, and the caller passes that number back to IsPending. Any
 * later clipboard change alters the number and makes IsPending false.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AldeVel {
    /// <summary>Only this framework class can locally decode/apply received Text or Files.</summary>
    public static class ClipboardNative {
        public const string PendingFormat = "AldeVel.PendingFileCopy.v1";
        public const string ReceivedFormat = "AldeVel.ReceivedFiles.v1";
        [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetWindowText(IntPtr window, System.Text.StringBuilder text, int length);
        /// <summary>
        /// The third argument caps the copy at the builder's 1024-character capacity, so longer
        /// titles come back cut short; the return value is ignored, so a failed call yields an
        /// empty string.
        /// </summary>
        public static string WindowTitle(IntPtr window) { var text=new System.Text.StringBuilder(1024); GetWindowText(window, text, text.Capacity); return text.ToString(); }
        public static string[] Files() {
            if (!Clipboard.ContainsFileDropList()) return null;
            // Mono mend: its GetFileDropList can be null while ContainsFileDropList is true (never on Windows).
            var list=Clipboard.GetFileDropList(); if (list==null || list.Count==0) return null;
            // Callers get null, never an empty array, when the clipboard holds no usable file
            // list.
            var paths=new string[list.Count]; list.CopyTo(paths,0); return paths;
        }
        public static bool Received() { return Clipboard.ContainsData(ReceivedFormat); }
        public static string Text() { return Clipboard.ContainsText(TextDataFormat.UnicodeText) ? Clipboard.GetText(TextDataFormat.UnicodeText) : null; }
        public static DataObject TextData(string text) {
            // Validation runs before any DataObject is built, so text that TextClipboardRules
            // rejects never reaches the clipboard.
            TextClipboardRules.Validate(text);
            var data=new DataObject(); data.SetText(text, TextDataFormat.UnicodeText); data.SetData(ReceivedFormat,"text"); return data;
        }
        /// <summary>
        /// Passing true keeps the data on the clipboard after the process exits, and 5 retries 50
        /// ms apart cover the case where another process has the clipboard open.
        /// </summary>
        public static void SetText(string text) { Clipboard.SetDataObject(TextData(text), true, 5, 50); }
        public static void SetFiles(string[] paths) {
            var files=new System.Collections.Specialized.StringCollection(); files.AddRange(paths);
            // The file list, the ReceivedFormat tag and a "Preferred DropEffect" stream go into
            // one DataObject, so they are placed on the clipboard in a single call.
            var data=new DataObject(); data.SetFileDropList(files); data.SetData(ReceivedFormat,"copy"); data.SetData("Preferred DropEffect", new System.IO.MemoryStream(new byte[]{1,0,0,0}));
            Clipboard.SetDataObject(data, true, 5, 50);
        }
        /// <summary>
        /// SetData replaces the whole clipboard content with the id alone; the sequence number read
        /// right afterwards identifies that write.
        /// </summary>
        public static uint MarkPending(string id) { Clipboard.SetData(PendingFormat, id); return GetClipboardSequenceNumber(); }
        /// <summary>
        /// The sequence check comes first, so any later write fails the test, even one that puts
        /// back the same id. A payload that is not a string becomes null through the cast and never
        /// matches.
        /// </summary>
        public static bool IsPending(string id, uint sequence) { return GetClipboardSequenceNumber()==sequence && Clipboard.ContainsData(PendingFormat) && string.Equals(Clipboard.GetData(PendingFormat) as string, id, StringComparison.Ordinal); }
    }
}
