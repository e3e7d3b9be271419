using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AldeVel {
public static class InputPumpTests {
  sealed class Sink : IInputSink {
    public readonly List<string> events = new List<string>();
    public bool Available { get { return true; } }
    public void Move(Point p) { lock(events) events.Add("move:" + p.X + "," + p.Y); }
    public void Button(int button, bool down) { lock(events) events.Add("button:" + button + ":" + down); }
    public void Wheel(int delta) { lock(events) events.Add("wheel:" + delta); }
    public void Key(int key, bool down) { lock(events) events.Add("key:" + key + ":" + down); }
  }

  public static int Run(string output) {
    int checks = 0; List<string> names = new List<string>();
    Action<bool,string> check = delegate(bool ok, string name) {
      if(!ok) throw new Exception(name); checks++; names.Add("PASS: "+name);
    };
    Rectangle screen = new Rectangle(0, 0, 1000, 800);

    // Polled input reaches the desktop in order and asks for a fresh screen image.
    Sink sink = new Sink(); int interactions = 0, polls = 0; string failedEpoch = null, failure = null;
    Queue<HostInput> replies = new Queue<HostInput>();
    replies.Enqueue(new HostInput { allowed = true, epoch = "one", events = new[] { new InputEvent { kind = "key", key = 16, down = true }, new InputEvent { kind = "key", key = 65, down = true } } });
    Func<string,string,Task<HostInput>> poll = delegate(string id, string epoch) {
      Interlocked.Increment(ref polls);
      lock(replies) if(replies.Count > 0) return Task.FromResult(replies.Dequeue());
      return Task.FromResult(new HostInput { allowed = true, epoch = epoch, events = new InputEvent[0] });
    };
    using(InputInjector injector = new InputInjector(sink, null, null, false, null)) {
      InputPump pump = new InputPump(injector, poll, delegate { return true; }, delegate(string e, string m) { failedEpoch = e; failure = m; }, delegate(string e) { Interlocked.Increment(ref interactions); });
      pump.Start("session", "one", screen, screen);
      SpinWait.SpinUntil(delegate { return injector.HeldCount == 2 && interactions > 0; }, 2000);
      check(InputPump.Enabled && injector.Active && injector.HeldCount == 2 && interactions == 1 && sink.events.Contains("key:65:True"), "Polled input is applied and requests an interaction capture");

      // The helper revoking control (its epoch cleared, as after a stop on either side) ends the pump quietly and releases what the viewer still held.
      lock(replies) replies.Enqueue(new HostInput { allowed = false, epoch = "" });
      SpinWait.SpinUntil(delegate { return !injector.Active; }, 2000); SpinWait.SpinUntil(delegate { return failure != null; }, 300);
      check(!injector.Active && injector.HeldCount == 0 && sink.events.Contains("key:16:False") && failure == null, "Revoked control stops input and releases held keys");
    }

    // A failed poll stops control and reports the error for that grant.
    using(InputInjector injector = new InputInjector(sink, null, null, false, null)) {
      InputPump pump = new InputPump(injector, delegate { return Task.FromException<HostInput>(new IOException("helper gone")); }, delegate { return true; },
        delegate(string e, string m) { failedEpoch = e; failure = m; }, null);
      pump.Start("session", "two", screen, screen);
      SpinWait.SpinUntil(delegate { return failure != null; }, 2000);
      check(failedEpoch == "two" && failure == "helper gone" && !injector.Active, "Lost helper connection stops control and reports it");

      // The local stop check (Ctrl+Shift+F12, locked session, changed layout) ends control before any input.
      failure = null; int before = polls;
      pump = new InputPump(injector, poll, delegate { return false; }, delegate(string e, string m) { failedEpoch = e; failure = m; }, null);
      pump.Start("session", "three", screen, screen);
      SpinWait.SpinUntil(delegate { return failure != null; }, 2000);
      check(failedEpoch == "three" && failure != null && polls == before && !injector.Active, "Local stop check ends control without polling input");
    }
    File.WriteAllText(Path.Combine(output, "INPUT-PUMP-CHECKS.txt"), checks + " input pump checks passed.\r\n" + string.Join("\r\n", names) + "\r\n");
    return checks;
  }
}
}
