using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AldeVel.Transport;

namespace AldeVel
{
    /// <summary>The client of the embedded helper process (bin/AldeVelHelper.exe): every job talks to the helper through it.
    /// Each call is one JSON line on its own loopback connection (pooled), answered by one {ok, error, data} line;
    /// frames travel as binary packets (WriteImagePacket / ReadImageReply).</summary>
    public sealed class Engine : IDisposable, IClipboardCommands
    {
        /// <summary>FileNotice.action of a push-style file offer.</summary>
        public const string FilePushStart = "push-start";

        const int MaxHeader = 1 << 20, MaxImage = 64 << 20, MaxReply = 64 << 20, CallTimeout = 60000, FrameTimeout = 30000;

        /// <summary>Overrides Root (a portable, isolated or quick-support profile).</summary>
        public static string InstalledRoot { get; set; }

        /// <summary>The per-user data folder.</summary>
        public static string Root
        {
            get { return InstalledRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldeVel"); }
        }

        /// <summary>Whether this is the installed (MSI) copy, running from the installation folder.</summary>
        public static bool IsInstalled
        {
            get
            {
                return string.Equals(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\', '/'),
                    Path.GetFullPath(InstalledHost.Folder).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Creates the folder when missing and gives only the current user access to it.</summary>
        public static void Protect(string path)
        {
            Directory.CreateDirectory(path);
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return; // no Windows ACLs here: the folder keeps its owner's mode
            DirectorySecurity security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(path, security);
        }

        /// <summary>Writes one frame packet: header length and image length (4-byte big-endian each), header JSON, image bytes.</summary>
        public static async Task WriteImagePacket(Stream stream, byte[] header, byte[] image)
        {
            image = image ?? new byte[0];
            byte[] lengths = new byte[8];
            BigEndian(lengths, 0, header.Length);
            BigEndian(lengths, 4, image.Length);
            await stream.WriteAsync(lengths, 0, 8).ConfigureAwait(false);
            await stream.WriteAsync(header, 0, header.Length).ConfigureAwait(false);
            await stream.WriteAsync(image, 0, image.Length).ConfigureAwait(false);
        }

        /// <summary>Reads one frame packet; its header is {ok:true, info} or {ok:false, error}.</summary>
        public static async Task<BinaryViewFrame> ReadImageReply(Stream stream)
        {
            byte[] lengths = await ReadExactly(stream, 8).ConfigureAwait(false);
            int headerLength = BigEndian(lengths, 0), imageLength = BigEndian(lengths, 4);
            if (headerLength < 0 || headerLength > MaxHeader || imageLength < 0 || imageLength > MaxImage)
                throw new IOException("The frame packet is too large.");
            string header = Encoding.UTF8.GetString(await ReadExactly(stream, headerLength).ConfigureAwait(false));
            byte[] image = await ReadExactly(stream, imageLength).ConfigureAwait(false);
            FrameHeader reply = Serializer().Deserialize<FrameHeader>(header);
            if (reply == null || !reply.ok) throw new IOException(Refusal(reply == null ? null : reply.error));
            return new BinaryViewFrame { Info = reply.info, Bytes = image };
        }

        readonly IClipboardCommands commands;
        readonly Process helper;
        readonly int port;
        readonly ConcurrentBag<HelperChannel> idle = new ConcurrentBag<HelperChannel>();
        bool disposed;

        /// <summary>The helper for this user, with its state in Root\state.</summary>
        public Engine() : this((string)null) { }

        /// <summary>Starts a helper with its own state folder (null = Root\state).</summary>
        public Engine(string stateFolder)
        {
            stateFolder = Path.GetFullPath(stateFolder ?? Path.Combine(Root, "state")).TrimEnd('\\', '/');
            Protect(stateFolder);
            string exe = Path.Combine(Path.GetDirectoryName(typeof(Engine).Assembly.Location), "AldeVelHelper.exe");
            helper = Process.Start(new ProcessStartInfo(exe, "--state \"" + stateFolder + "\" --parent " + Process.GetCurrentProcess().Id)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            Task<string> ready = helper.StandardOutput.ReadLineAsync();
            string line = ready.Wait(30000) ? ready.Result : null;
            if (line == null || !line.StartsWith("READY ") || !int.TryParse(line.Substring(6).Trim(), out port))
            {
                try { helper.Kill(); } catch (InvalidOperationException) { }
                helper.Dispose();
                throw new IOException("The AldeVel helper did not start.");
            }
            helper.StandardOutput.ReadToEndAsync();
        }

        /// <summary>Sends every call to the given commands (the clipboard broker, a test double); starts no helper.</summary>
        internal Engine(IClipboardCommands commands) { this.commands = commands; }

        /// <summary>Sends one command object (it carries its name under "command") and returns the reply's data.</summary>
        public Task<T> Call<T>(object command) { return Send<T>(command, CallTimeout); }

        /// <summary>Sends {command: op, args: [...]}.</summary>
        public Task<T> Call<T>(string op, params object[] args) { return Call<T>(new { command = op, args = args ?? new object[0] }); }

        /// <summary>A latency-sensitive call (input, control); it fails when the helper does not answer in time.</summary>
        public Task<T> InputCall<T>(object command, int timeoutMs = 10000) { return Send<T>(command, timeoutMs); }

        /// <summary>Publishes one captured frame of an approved sharing session.</summary>
        public async Task PublishFrame(string session, CapturedFrame frame)
        {
            object command = new { command = "screen-frame-binary", session };
            if (commands != null) { await commands.Call<object>(command).ConfigureAwait(false); return; }
            byte[] header = Encoding.UTF8.GetBytes(Serializer().Serialize(new
            {
                width = frame.Width, height = frame.Height, tiles = frame.Tiles, cursor = frame.Cursor, textInput = frame.TextInput
            }));
            Unwrap<object>(await Use(async channel =>
            {
                await channel.WriteLine(Serializer().Serialize(command)).ConfigureAwait(false);
                await WriteImagePacket(channel.Stream, header, frame.Bytes).ConfigureAwait(false);
                return await channel.ReadLine(MaxReply).ConfigureAwait(false);
            }, FrameTimeout).ConfigureAwait(false));
        }

        /// <summary>Reads the viewed session's newest frame after sequence `since` (no bytes when nothing is newer).</summary>
        public Task<BinaryViewFrame> ReadViewFrame(long since)
        {
            object command = new { command = "view-frame-binary", since };
            if (commands != null) return commands.Call<BinaryViewFrame>(command);
            return Use(async channel =>
            {
                await channel.WriteLine(Serializer().Serialize(command)).ConfigureAwait(false);
                return await ReadImageReply(channel.Reader).ConfigureAwait(false);
            }, FrameTimeout);
        }

        public Snapshot ReadStatus() { return Call<Snapshot>(new { command = "status" }).GetAwaiter().GetResult(); }

        /// <summary>Opens (text empty) or sends to the chat with a peer ("node:" prefix allowed); returns every conversation.</summary>
        public ChatConversation[] ChatExchange(string target, string description, string text, bool open)
        {
            string peerId = target != null && target.StartsWith("node:") ? target.Substring(5) : target;
            return Call<ChatConversation[]>(new { command = "chat-exchange", peerId, description, text, open }).GetAwaiter().GetResult();
        }

        public void MarkChatRead(string description, ChatConversation chat)
        {
            Call<object>(new { command = "chat-read", peerId = chat.peerId, revision = chat.revision }).GetAwaiter().GetResult();
        }

        /// <summary>Closes the helper's stdin (it exits) and the pooled connections.</summary>
        public void Dispose()
        {
            if (disposed || helper == null) return;
            disposed = true;
            HelperChannel channel;
            while (idle.TryTake(out channel)) channel.Dispose();
            try { helper.StandardInput.Close(); } catch (IOException) { }
            if (!helper.WaitForExit(5000)) try { helper.Kill(); } catch (InvalidOperationException) { }
            helper.Dispose();
        }

        async Task<T> Send<T>(object command, int timeoutMs)
        {
            if (commands != null) return await commands.Call<T>(command).ConfigureAwait(false);
            string line = Serializer().Serialize(command);
            return Unwrap<T>(await Use(async channel =>
            {
                await channel.WriteLine(line).ConfigureAwait(false);
                return await channel.ReadLine(MaxReply).ConfigureAwait(false);
            }, timeoutMs).ConfigureAwait(false));
        }

        /// <summary>Runs one exchange on an idle or new connection; a connection that failed or timed out is closed.</summary>
        async Task<TResult> Use<TResult>(Func<HelperChannel, Task<TResult>> exchange, int timeoutMs)
        {
            if (disposed) throw new IOException("The AldeVel helper has stopped.");
            HelperChannel channel;
            if (!idle.TryTake(out channel)) channel = await HelperChannel.Open(port).ConfigureAwait(false);
            Task<TResult> work = exchange(channel);
            if (await Task.WhenAny(work, Task.Delay(timeoutMs)).ConfigureAwait(false) != work)
            {
                channel.Dispose();
                work.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                throw new IOException("The AldeVel helper did not answer in time.");
            }
            TResult result;
            try { result = await work.ConfigureAwait(false); }
            catch { channel.Dispose(); throw; }
            if (disposed || idle.Count >= 16) channel.Dispose(); else idle.Add(channel);
            return result;
        }

        static T Unwrap<T>(string line)
        {
            Reply<T> reply = Serializer().Deserialize<Reply<T>>(line);
            if (reply == null || !reply.ok) throw new IOException(Refusal(reply == null ? null : reply.error));
            return reply.data;
        }

        static string Refusal(string error) { return string.IsNullOrEmpty(error) ? "The AldeVel helper refused the request." : error; }

        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        static async Task<byte[]> ReadExactly(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            for (int done = 0; done < count; )
            {
                int read = await stream.ReadAsync(bytes, done, count - done).ConfigureAwait(false);
                if (read <= 0) throw new IOException("The frame packet ended early.");
                done += read;
            }
            return bytes;
        }

        static int BigEndian(byte[] bytes, int at) { return bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3]; }

        static void BigEndian(byte[] bytes, int at, int value)
        {
            bytes[at] = (byte)(value >> 24); bytes[at + 1] = (byte)(value >> 16); bytes[at + 2] = (byte)(value >> 8); bytes[at + 3] = (byte)value;
        }

        sealed class FrameHeader
        {
            public bool ok { get; set; }
            public string error { get; set; }
            public ViewInfo info { get; set; }
        }
    }
}
