// Stand-in for the embedded AldeVel helper (the real one is a separate Go program that cannot be had here).
// Engine starts it as `AldeVelHelper.exe --state "<folder>" --parent <pid>`; it listens on 127.0.0.1 (any free port),
// prints `READY <port>`, and serves one request per line: `{"command":...}` in, `{"ok":...,"error":...,"data":...}` out.
// `view-frame-binary` answers with one binary packet; `screen-frame-binary` is followed by one. It exits when its
// standard input closes or the parent process is gone.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AldeVelHelper
{
    static class Program
    {
        static Helper helper;
        static TcpListener listener;
        static int exiting;

        static int Main(string[] args)
        {
            string state = null; int parent = 0;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--state") state = args[++i];
                else if (args[i] == "--parent") int.TryParse(args[++i], out parent);
            }
            if (string.IsNullOrEmpty(state)) state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldeVel", "state");
            helper = new Helper(Path.GetFullPath(state), AppDomain.CurrentDomain.BaseDirectory);
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Console.Out.WriteLine("READY " + ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();
            new Thread(WatchInput) { IsBackground = true, Name = "stdin" }.Start();
            if (parent > 0) new Thread(() => WatchParent(parent)) { IsBackground = true, Name = "parent" }.Start();
            Conn.AcceptEach(listener, () => exiting != 0, Serve);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static void WatchInput()
        {
            Stream input = Console.OpenStandardInput();
            byte[] buffer = new byte[256];
            try { while (input.Read(buffer, 0, buffer.Length) > 0) { } }
            catch (IOException) { }
            Exit();
        }

        static void WatchParent(int pid)
        {
            while (true)
            {
                Thread.Sleep(1000);
                bool alive;
                try { using (Process p = Process.GetProcessById(pid)) alive = !p.HasExited; }
                catch (Exception) { alive = false; }
                if (!alive) Exit();
            }
        }

        static void Exit()
        {
            if (Interlocked.Exchange(ref exiting, 1) != 0) return;
            try { helper.Shutdown(); } catch (Exception) { }
            try { listener.Stop(); } catch (Exception) { }
            Environment.Exit(0);
        }

        /// <summary>One Engine connection: requests are answered in order, one at a time.</summary>
        static void Serve(TcpClient client)
        {
            using (Conn conn = new Conn(client))
            {
                try
                {
                    while (true)
                    {
                        string line = conn.ReadLine();
                        if (line == null) return;
                        if (line.Trim() == "") continue;
                        Req request = null; string parseError = null;
                        try { request = Helper.Normalize(Json.Read(line)); }
                        catch (Exception e) { parseError = e is IOException ? e.Message : "The request could not be read."; }
                        if (request != null && request.Command == "view-frame-binary")
                        {
                            try
                            {
                                byte[] image;
                                Dictionary<string, object> info = helper.ReadViewFrame(request.Long("since") ?? 0, out image);
                                conn.WritePacket(new Dictionary<string, object> { { "ok", true }, { "info", info } }, image);
                            }
                            catch (Exception e) when (!(e is SocketException))
                            {
                                conn.WritePacket(new Dictionary<string, object> { { "ok", false }, { "error", Message(e) } }, null);
                            }
                            continue;
                        }
                        Packet frame = null;
                        if (request != null && request.Command == "screen-frame-binary") frame = conn.ReadPacket();
                        Dictionary<string, object> reply = new Dictionary<string, object>();
                        try
                        {
                            if (parseError != null) throw new IOException(parseError);
                            object data = frame != null ? helper.PublishFrame(request, frame) : helper.Handle(request);
                            reply["ok"] = true; reply["error"] = ""; reply["data"] = data;
                        }
                        catch (Exception e)
                        {
                            reply["ok"] = false; reply["error"] = Message(e); reply["data"] = null;
                            if (!(e is IOException) && !(e is InvalidOperationException)) Console.Error.WriteLine(e);
                        }
                        conn.WriteLine(Json.Write(reply));
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
            }
        }

        static string Message(Exception e)
        {
            if (e is IOException || e is InvalidOperationException) return e.Message;
            return "The helper failed: " + e.Message;
        }
    }
}
