using System;
using System.Media;

namespace AldeVel
{
    /// <summary>The chat notification sound (Options → Chat notification sound).</summary>
    public sealed class ChatDing : IDisposable
    {
        bool disposed;

        public void Play()
        {
            if (disposed) return;
            try { SystemSounds.Asterisk.Play(); } catch (Exception ex) { SessionLog.Write("Chat sound", ex.Message); }
        }

        public void Dispose() { disposed = true; }
    }
}
