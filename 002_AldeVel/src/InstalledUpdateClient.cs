/*
 * Fetches, verifies and installs signed MSI updates for an installed product. Check downloads a
 * small JSON envelope, and Read verifies its RSA signature and strictly validates the release
 * fields. Download and Install each run Read again on the stored envelope string, so only freshly
 * verified fields drive file names, sizes and hashes. A caller-supplied signer switches requests
 * from fixed public URLs to authenticated paths and is the only route to preview releases.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

namespace AldeVel {
	public sealed class InstalledUpdateClient:IDisposable {
		public const string Site="https://updates.example";
		/// <summary>
		/// Upper bound in bytes on an installer's declared size, enforced in Read.
		/// </summary>
		public const long MaximumSize=25165824L;
		readonly HttpClient http;
		readonly string key;
		/// <summary>
		/// Null means anonymous access. Then public URLs are used and preview releases can be
		/// neither checked nor downloaded.
		/// </summary>
		readonly Func<string,Task<UpdateRequest>> authenticate;
		public bool PreviewEnabled{get;private set;}
		public InstalledUpdateClient(Func<string,Task<UpdateRequest>> signer):this(){
			authenticate=signer;
		}
		/// <summary>
		/// With no signer, this makes a plain GET of publicUrl. Otherwise the signer builds an
		/// UpdateRequest for path, which creates the message.
		/// </summary>
		async Task<HttpRequestMessage> Request(string path,string publicUrl){
			return authenticate==null
				?new HttpRequestMessage(HttpMethod.Get,publicUrl)
				:(await authenticate(path).ConfigureAwait(false)).Create(path);
		}

		public InstalledUpdateClient():this(
			new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,AutomaticDecompression=DecompressionMethods.None},
			UpdateTrust.PublicKey) {
		}
		internal InstalledUpdateClient(HttpMessageHandler handler,string verificationKey,Func<string,Task<UpdateRequest>> signer=null) {
			authenticate=signer;
			// OR-ing the flag adds TLS 1.2 process-wide without disabling protocols that are
			// already enabled.
			ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
			// The client timeout is disabled because each call sets its own deadline with a linked
			// CancellationTokenSource: 20 seconds for Check and 10 minutes for Download.
			http=new HttpClient(handler){Timeout=Timeout.InfiniteTimeSpan};
			key=verificationKey;
		}
		internal static VerifiedUpdate Read(string envelope,string key) {
			try{
				// The limit of 16384 characters matches the byte cap Check applies when reading
				// the response body.
				if(string.IsNullOrEmpty(envelope) || envelope.Length>16384) throw new IOException("Invalid installer update information.");
				var signed=UpdateTrust.Json().Deserialize<UpdateEnvelope>(envelope);
				if(signed==null || signed.payload==null || signed.signature==null) throw new IOException("The installer update signature is missing.");
				var payload=Convert.FromBase64String(signed.payload);
				var signature=Convert.FromBase64String(signed.signature);
				if(payload.Length>8192 || signature.Length>512) throw new IOException("Invalid installer update information.");
				using(var rsa=new RSACryptoServiceProvider()){
					rsa.PersistKeyInCsp=false;
					rsa.FromXmlString(key);
					// Verification covers the raw payload bytes before any parsing, so unsigned
					// content never reaches the JSON reader.
					if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature)) throw new IOException("The installer update signature could not be verified.");
				}
				// The strict UTF-8 decoder throws DecoderFallbackException on invalid bytes
				// instead of substituting characters.
				var release=UpdateTrust.Json().Deserialize<UpdateRelease>(new UTF8Encoding(false,true).GetString(payload));
				if(release==null || release.format!=1 || release.product!="AldeVelInstalled" ||
					release.channel!="stable" && release.channel!="preview") throw new IOException("This update is not for installed AldeVel.");
				UpdateTrust.ParseVersion(release.version);
				DateTimeOffset published;
				if(!DateTimeOffset.TryParseExact(release.publishedUtc,@"yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out published) ||
					published>DateTimeOffset.UtcNow.AddDays(1)) throw new IOException("Invalid update publication date.");
				// For example, version 1.2.3 must name the file AldeVel-1.2.3-Setup.msi. Its size
				// must be between 1024 bytes and MaximumSize, and its hash must be 64 lowercase
				// hex digits.
				if(release.file!="AldeVel-" + release.version + "-Setup.msi" || release.size<1024 || release.size>MaximumSize ||
					release.sha256==null || !Regex.IsMatch(release.sha256,@"^[0-9a-f]{64}$") || string.IsNullOrWhiteSpace(release.notes) || release.notes.Length>3000)
					throw new IOException("Invalid installer file information.");
				return new VerifiedUpdate(release,envelope);
			}catch(IOException) {
				throw;
			}catch(Exception error) when(error is ArgumentException || error is InvalidOperationException ||
				error is FormatException || error is CryptographicException || error is DecoderFallbackException) {
				throw new IOException("The installer update could not be verified.",error);
			}
		}
		public async Task<VerifiedUpdate> Check(CancellationToken cancel) {
			using(var cts=CancellationTokenSource.CreateLinkedTokenSource(cancel)){
				cts.CancelAfter(TimeSpan.FromSeconds(20));
				using(var request=await Request("/v1/updates/installed","https://updates.example/remote-installed-signed.json").ConfigureAwait(false)){
					request.Headers.CacheControl=new CacheControlHeaderValue{NoCache=true,NoStore=true};
					using(var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cts.Token).ConfigureAwait(false)) {
						RequireOk(response);
						// This is recomputed on every 200 response. It is true only with a signer
						// and when the header values, joined together, equal "true" exactly.
						PreviewEnabled=authenticate!=null && response.Headers.Contains("X-MB-Preview-Enabled") &&
							string.Join("",response.Headers.GetValues("X-MB-Preview-Enabled"))=="true";
						using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
							using(var output=new MemoryStream())
							using(CancellationTokenRegistration stop=cts.Token.Register(input.Dispose)) {
								await UpdateClient.CopyBounded(input,output,16384,null,cts.Token).ConfigureAwait(false);
								var update=Read(new UTF8Encoding(false,true).GetString(output.ToArray()),key);
								if(update.Release.channel=="preview" && !PreviewEnabled)
									throw new IOException("Preview updates are not enabled for this PC.");
								return update;
							}
						}
					}
				}
			}
		}
		public async Task<string> Download(VerifiedUpdate update,string folder,IProgress<int> progress,CancellationToken cancel) {
			// The envelope is re-verified so that Release fields altered after Check cannot pick
			// the URL, file name or hash.
			update=Read(update.Envelope,key);
			UpdateInstaller.RequireNormalPath(folder,true);
			string part=Path.Combine(folder,"download.part");
			string installer=Path.Combine(folder,update.Release.file);
			// The folder must be unused, and FileMode.CreateNew below also refuses a part file
			// that appears in the meantime.
			if(File.Exists(part) || File.Exists(installer)) throw new IOException("This update folder is already in use.");
			using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
				timeout.CancelAfter(TimeSpan.FromMinutes(10));
				if(update.Release.channel=="preview" && authenticate==null) throw new IOException("Preview updates require an approved PC.");
				using(var request=update.Release.channel=="preview"
					? await Request("/v1/updates/files/" + update.Release.file,null).ConfigureAwait(false)
					: new HttpRequestMessage(HttpMethod.Get,"https://updates.example/download/remote-installed")) {
					request.Headers.CacheControl=new CacheControlHeaderValue{NoCache=true,NoStore=true};
				using(var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false)) {
					RequireOk(response);
					// A missing Content-Length is allowed, and the copied byte count is checked
					// afterwards instead.
					if(response.Content.Headers.ContentLength!=null && response.Content.Headers.ContentLength!=update.Release.size)
						throw new IOException("The installer changed during download. Check for updates again.");
					using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
					using(CancellationTokenRegistration stop=timeout.Token.Register(input.Dispose)) {
						try {
							using(var output=new FileStream(part,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true)) {
								long copied=await UpdateClient.CopyBounded(input,output,update.Release.size,progress,timeout.Token).ConfigureAwait(false);
								if(copied!=update.Release.size) throw new IOException("The installer download was interrupted.");
							}
							// A cancellation that disposed the input could end the copy early, so
							// it is surfaced here before any verification.
							timeout.Token.ThrowIfCancellationRequested();
							UpdateTrust.VerifyFile(part,update.Release);
							// The file only gets its final name after its hash matches.
							File.Move(part,installer);
							File.WriteAllText(Path.Combine(folder,"release.json"),update.Envelope,new UTF8Encoding(false));
							return installer;
						}catch {
							// After the move, the part file no longer exists, so a failure writing
							// release.json leaves the installer in place.
							if(File.Exists(part)) File.Delete(part);
							throw;
						}
					}
				}
			}
			}
		}
		internal void Install(string path,VerifiedUpdate update,Action<ProcessStartInfo> launch) {
			update=Read(update.Envelope,key);
			// Refuses equal or older versions, so a valid signed release cannot be replayed as a
			// downgrade.
			if(!update.IsNewerThan(UpdateTrust.Installed)) throw new IOException("This version is already installed.");
			if(Path.GetFileName(path)!=update.Release.file) throw new IOException("Unexpected installer filename.");
			UpdateTrust.VerifyFile(path,update.Release);
			// Holding the file open with FileShare.Read blocks writers while it is rechecked and
			// msiexec starts.
			using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) {
				if(stream.Length!=update.Release.size || UpdateTrust.Hash(stream)!=update.Release.sha256)
					throw new IOException("The installer changed before it could start.");
				// msiexec is taken from the System folder rather than the search path. It runs
				// /passive without a restart and writes a verbose log beside the installer.
				launch(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"msiexec.exe"),
					"/i \"" + path + "\" /passive /norestart /L*v \"" + Path.Combine(Path.GetDirectoryName(path),"install.log") + "\"") {
						// The runas verb with shell execute requests elevation. The launch
						// delegate performs the actual start.
						UseShellExecute=true,Verb="runas",WorkingDirectory=Path.GetDirectoryName(path)
					});
			}
		}
		static void RequireOk(HttpResponseMessage response) {
			// Redirects are disabled in the default handler, so a 3xx response also fails here.
			if(response.StatusCode!=HttpStatusCode.OK) throw new IOException("The update service could not supply the installer. Please try again later.");
		}
		public void Dispose() {
			// HttpClient disposes the handler it was given by default.
			http.Dispose();
		}
	}
}
