using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AldeVel
{
    /// <summary>Reads the portable edition's signed release from its own HTTPS feed and downloads the file it names, bounded and verified.</summary>
    public sealed class UpdateClient : IDisposable
    {
        private const string Feed = "https://remote-updates.example";
        private readonly HttpClient http;
        private readonly string key;

        /// <summary>The public feed serves stable releases; preview releases need the installed edition's approved requests.</summary>
        public bool PreviewEnabled { get { return false; } }

        public UpdateClient() : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None }, UpdateTrust.PublicKey) { }

        internal UpdateClient(HttpMessageHandler handler, string verificationKey)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            key = verificationKey;
        }

        public async Task<VerifiedUpdate> Check(CancellationToken cancel)
        {
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                using (HttpResponseMessage response = await Get(Feed + "/stable.json", timeout.Token).ConfigureAwait(false))
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (timeout.Token.Register(input.Dispose))
                using (MemoryStream output = new MemoryStream())
                {
                    await CopyBounded(input, output, 16384, null, timeout.Token).ConfigureAwait(false);
                    VerifiedUpdate update = UpdateTrust.Read(new UTF8Encoding(false, true).GetString(output.ToArray()), key);
                    if (update.Release.channel == "preview" && !PreviewEnabled) throw new IOException("Preview updates are not enabled for this PC.");
                    return update;
                }
            }
        }

        /// <summary>Downloads the release's file from the feed into folder\download.part and, once its size and hash match, renames it to payload.exe.</summary>
        public async Task<string> Download(VerifiedUpdate update, string folder, IProgress<int> progress, CancellationToken cancel)
        {
            update = UpdateTrust.Read(update.Envelope, key);
            UpdateInstaller.RequireNormalPath(folder, true);
            string part = Path.Combine(folder, "download.part"), payload = Path.Combine(folder, "payload.exe");
            if (File.Exists(part) || File.Exists(payload)) throw new IOException("This update folder is already in use.");
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                timeout.CancelAfter(TimeSpan.FromMinutes(10));
                using (HttpResponseMessage response = await Get(Feed + "/" + update.Release.file, timeout.Token).ConfigureAwait(false))
                {
                    if (response.Content.Headers.ContentLength != null && response.Content.Headers.ContentLength != update.Release.size) throw new IOException("The update changed during download. Check for updates again.");
                    using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (timeout.Token.Register(input.Dispose))
                    {
                        try
                        {
                            using (FileStream output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                            {
                                if (await CopyBounded(input, output, update.Release.size, progress, timeout.Token).ConfigureAwait(false) != update.Release.size) throw new IOException("The update download was interrupted.");
                            }
                            timeout.Token.ThrowIfCancellationRequested();
                            UpdateTrust.VerifyFile(part, update.Release);
                            File.Move(part, payload);
                            return payload;
                        }
                        catch
                        {
                            if (File.Exists(part)) File.Delete(part);
                            throw;
                        }
                    }
                }
            }
        }

        private async Task<HttpResponseMessage> Get(string url, CancellationToken cancel)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.OK) return response;
                response.Dispose();
                throw new IOException("The update service could not supply the update. Please try again later.");
            }
        }

        /// <summary>Copies at most limit bytes, reporting whole percentages of limit; a longer stream is refused.</summary>
        public static async Task<long> CopyBounded(Stream input, Stream output, long limit, IProgress<int> progress, CancellationToken cancel)
        {
            byte[] buffer = new byte[81920];
            long total = 0;
            int read, reported = -1;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false)) > 0)
            {
                total += read;
                if (total > limit) throw new IOException("The update service sent more data than announced. Nothing was installed.");
                await output.WriteAsync(buffer, 0, read, cancel).ConfigureAwait(false);
                int percent = (int)(total * 100 / limit);
                if (progress != null && percent != reported) progress.Report(reported = percent);
            }
            return total;
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }
}
