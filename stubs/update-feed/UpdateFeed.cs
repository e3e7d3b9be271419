// Stand-in for the AldeVel update servers (https://remote-updates.example, https://updates.example), which cannot be had.
// It signs release envelopes for a newer build of this project with the feed's private key (signing-key.xml, the pair of
// the AldeVel.UpdatePublicKey resource) and serves them over HTTPS on this machine as the update clients read them, 200 only:
// portable GET /stable.json and GET /MB-Remote-<version>.exe (the build itself); installed GET /remote-installed-signed.json
// (or, for a PC in public mode, GET https://update-service.example/v1/updates/installed) and GET /download/remote-installed
// (the installer package, here a tar.gz of the programs for stubs/install/msiexec.exe).
//   UpdateFeed.exe make <newer AldeVel.exe> <feed folder> <signing-key.xml> [installer package]
//   UpdateFeed.exe serve <feed folder> <certificate.pfx> [port, default 443]
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace UpdateFeed
{
    static class Program
    {
        static int Main(string[] args)
        {
            if ((args.Length == 4 || args.Length == 5) && args[0] == "make") return Make(args[1], args[2], args[3], args.Length == 5 ? args[4] : null);
            if ((args.Length == 3 || args.Length == 4) && args[0] == "serve") return Serve(args[1], new X509Certificate2(args[2], ""), args.Length == 4 ? int.Parse(args[3]) : 443);
            Console.Error.WriteLine("usage: UpdateFeed.exe make <newer AldeVel.exe> <feed folder> <signing-key.xml> | serve <feed folder> <certificate.pfx> [port]");
            return 2;
        }

        static int Make(string build, string folder, string keyFile, string package)
        {
            Version v = AssemblyName.GetAssemblyName(build).Version;
            string version = v.Major + "." + v.Minor + "." + v.Build;
            Directory.CreateDirectory(folder);
            Sign(build, "AldeVel", "MB-Remote-" + version + ".exe", version, Path.Combine(folder, "MB-Remote-" + version + ".exe"), Path.Combine(folder, "stable.json"), keyFile);
            if (package != null)
            {
                Directory.CreateDirectory(Path.Combine(folder, "download"));
                Sign(package, "AldeVelInstalled", "AldeVel-" + version + "-Setup.msi", version, Path.Combine(folder, "download", "remote-installed"), Path.Combine(folder, "remote-installed-signed.json"), keyFile);
                Directory.CreateDirectory(Path.Combine(folder, "v1", "updates"));
                File.Copy(Path.Combine(folder, "remote-installed-signed.json"), Path.Combine(folder, "v1", "updates", "installed"), true);
            }
            return 0;
        }

        static void Sign(string source, string product, string file, string version, string target, string envelope, string keyFile)
        {
            File.Copy(source, target, true);
            byte[] bytes = File.ReadAllBytes(source);
            string sha256;
            using (SHA256 sha = SHA256.Create()) sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            JavaScriptSerializer json = new JavaScriptSerializer();
            byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(new
            {
                format = 1, product, channel = "stable", version, publishedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                file, size = bytes.LongLength, sha256, notes = "AldeVel " + version + " (a local build served by the update feed stand-in)."
            }));
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(File.ReadAllText(keyFile));
                File.WriteAllText(envelope, json.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) }));
            }
            Console.WriteLine(product + " " + version + ": " + envelope + ", " + target + " (" + bytes.Length + " bytes, sha256 " + sha256 + ")");
        }

        static int Serve(string folder, X509Certificate2 certificate, int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Serving " + Path.GetFullPath(folder) + " on https://127.0.0.1:" + port + "/");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Answer(client, folder, certificate));
            }
        }

        static void Answer(TcpClient client, string folder, X509Certificate2 certificate)
        {
            try
            {
                using (client)
                using (SslStream tls = new SslStream(client.GetStream()))
                {
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    StringBuilder head = new StringBuilder();
                    for (int b; head.Length < 8192 && !head.ToString().EndsWith("\r\n\r\n") && (b = tls.ReadByte()) >= 0; ) head.Append((char)b);
                    string[] request = head.ToString().Split(' ');
                    string name = request.Length > 1 && request[0] == "GET" ? Uri.UnescapeDataString(request[1].TrimStart('/')) : "";
                    string path = Path.Combine(folder, name);
                    bool found = name.Length > 0 && name.IndexOf('\\') < 0 && !name.StartsWith(".") && !name.Contains("/.") && File.Exists(path);
                    byte[] body = found ? File.ReadAllBytes(path) : Encoding.ASCII.GetBytes("Not found");
                    Console.WriteLine((found ? "200 " : "404 ") + (request.Length > 1 ? request[1] : "?"));
                    byte[] header = Encoding.ASCII.GetBytes((found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Type: application/octet-stream\r\nContent-Length: " + body.Length + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
                    tls.Write(header, 0, header.Length);
                    tls.Write(body, 0, body.Length);
                }
            }
            catch (Exception error) { Console.WriteLine("connection failed: " + error.Message); }
        }
    }
}
