using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;

namespace AldeVel
{
    // Applies a viewer's input batches through an IInputSink while control is granted; tracks
    // held keys and buttons so revocation, faults and a stalled input stream release them.
    public sealed class InputInjector : IDisposable
    {
        const long StallMilliseconds = 2000;
        readonly object gate = new object();
        readonly IInputSink sink;
        readonly Action timedOut;
        readonly Func<long> clock;
        readonly Action<string> failed;
        readonly Timer watchdog;
        readonly HashSet<int> keys = new HashSet<int>(), buttons = new HashSet<int>();
        string epoch;
        Rectangle display, desktop;
        long lastInput;

        public InputInjector(IInputSink sink, Action timedOut, Func<long> clock, bool watchdog, Action<string> failed)
        {
            this.sink = sink; this.timedOut = timedOut; this.failed = failed;
            this.clock = clock ?? delegate { return Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency; };
            if (watchdog) this.watchdog = new Timer(delegate { CheckTimeout(); }, null, 500, 500);
        }

        public bool Active { get { lock (gate) return epoch != null; } }
        public int HeldCount { get { lock (gate) return keys.Count + buttons.Count; } }

        public void Activate(string epoch, Rectangle display, Rectangle desktop)
        {
            lock (gate)
            {
                if (this.epoch != null && this.epoch != epoch) ReleaseHeld();
                this.epoch = epoch; this.display = display; this.desktop = desktop; lastInput = clock();
            }
        }

        public void Apply(string epoch, InputEvent[] events)
        {
            lock (gate)
            {
                if (this.epoch == null || epoch != this.epoch) throw new IOException("Control is not allowed for this input.");
                lastInput = clock();
                try
                {
                    if (!sink.Available) throw new IOException("Control stopped because the normal Windows desktop is unavailable.");
                    foreach (InputEvent e in events ?? new InputEvent[0])
                    {
                        if (!InputRules.Valid(e)) throw new IOException("Control stopped because invalid input was received.");
                        switch (e.kind)
                        {
                            case "move": sink.Move(InputRules.MapHost(new Point(e.x, e.y), display, desktop)); break;
                            case "button":
                                sink.Move(InputRules.MapHost(new Point(e.x, e.y), display, desktop));
                                sink.Button(e.button, e.down);
                                if (e.down) buttons.Add(e.button); else buttons.Remove(e.button);
                                break;
                            case "wheel": sink.Move(InputRules.MapHost(new Point(e.x, e.y), display, desktop)); sink.Wheel(e.delta); break;
                            case "key":
                                sink.Key(e.key, e.down);
                                if (e.down) keys.Add(e.key); else keys.Remove(e.key);
                                break;
                            case "release": ReleaseHeld(); break;
                        }
                    }
                }
                catch (Exception failure)
                {
                    ReleaseHeld(); this.epoch = null;
                    throw failure as IOException ?? new IOException("Control stopped because input could not be delivered.", failure);
                }
            }
        }

        public void Deactivate() { lock (gate) { ReleaseHeld(); epoch = null; } }

        // Input arrives with every poll of the pump; a stream that stops while control is granted releases it.
        public void CheckTimeout()
        {
            string stalled;
            lock (gate)
            {
                if (epoch == null || clock() - lastInput <= StallMilliseconds) return;
                stalled = epoch; ReleaseHeld(); epoch = null;
            }
            if (timedOut != null) timedOut();
            if (failed != null) failed(stalled);
        }

        // Best effort: every held key and button is released even when one release fails.
        void ReleaseHeld()
        {
            foreach (int key in keys) try { sink.Key(key, false); } catch (Exception e) { SessionLog.Write("input release failed", e.Message); }
            foreach (int button in buttons) try { sink.Button(button, false); } catch (Exception e) { SessionLog.Write("input release failed", e.Message); }
            keys.Clear(); buttons.Clear();
        }

        public void Dispose()
        {
            if (watchdog != null) watchdog.Dispose();
            Deactivate();
        }
    }
}
