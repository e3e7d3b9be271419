using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace AldeVel
{
    // Host side of control: polls the helper for the viewer's input and hands it to the injector
    // until control is stopped, revoked, or the local checks no longer allow it.
    public sealed class InputPump
    {
        static int running;
        readonly InputInjector injector;
        readonly Func<string, string, Task<HostInput>> poll;
        readonly Func<bool> allowed;
        readonly Action<string, string> failed;
        readonly Action<string> interaction;
        int generation;

        // True while a pump is delivering a viewer's input on this PC.
        public static bool Enabled { get { return Volatile.Read(ref running) > 0; } }

        public InputPump(InputInjector injector, Func<string, string, Task<HostInput>> poll, Func<bool> allowed, Action<string, string> failed, Action<string> interaction)
        {
            this.injector = injector; this.poll = poll; this.allowed = allowed; this.failed = failed; this.interaction = interaction;
        }

        public void Start(string id, string epoch, Rectangle display, Rectangle desktop)
        {
            Stop();
            int current = Interlocked.Increment(ref generation);
            injector.Activate(epoch, display, desktop);
            Interlocked.Increment(ref running);
            Task.Run(() => Run(current, id, epoch, display, desktop));
        }

        public void Stop()
        {
            Interlocked.Increment(ref generation);
            injector.Deactivate();
        }

        async Task Run(int current, string id, string epoch, Rectangle display, Rectangle desktop)
        {
            string error = null;
            bool paused = false;
            try
            {
                while (current == Volatile.Read(ref generation))
                {
                    if (!allowed()) { error = "Control stopped on this PC."; break; }
                    HostInput input = await poll(id, epoch).ConfigureAwait(false);
                    if (current != Volatile.Read(ref generation)) break;
                    if (input != null && !input.switching && !input.allowed) break;
                    if (input == null || input.epoch != epoch) { error = "Control stopped because the control session changed."; break; }
                    if (input.switching) { injector.Deactivate(); paused = true; await Task.Delay(50).ConfigureAwait(false); continue; }
                    if (paused) { injector.Activate(epoch, display, desktop); paused = false; }
                    InputEvent[] events = input.events ?? new InputEvent[0];
                    injector.Apply(epoch, events);
                    if (events.Length > 0) { if (interaction != null) interaction(epoch); }
                    else await Task.Delay(10).ConfigureAwait(false);
                }
            }
            catch (Exception e) { error = e.Message; }
            finally { Interlocked.Decrement(ref running); }
            if (current != Volatile.Read(ref generation)) return;
            injector.Deactivate();
            if (error != null && failed != null) failed(epoch, error);
        }
    }
}
