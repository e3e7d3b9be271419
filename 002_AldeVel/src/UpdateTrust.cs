/*
 * Turns a signed update description into trusted release data, then checks a downloaded file
 * against it. Read parses a small JSON envelope and decodes its base64 payload and signature. It
 * verifies the signature with RSA and SHA-256 against the embedded public key before it parses the
 * payload. It then checks every release field and returns a VerifiedUpdate. VerifyFile later
 * compares a file's length and SHA-256 with that release's size and hash.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Windows.Automation;
using System.Windows.Forms;

namespace AldeVel
{
/// <summary>
/// Plain deserialization target with no checks of its own; every field is validated in Read before
/// an instance escapes inside a VerifiedUpdate.
/// </summary>
public sealed class UpdateRelease
{
    public int format { get; set; }
    public string product { get; set; }
    public string channel { get; set; }
    public string version { get; set; }
    public string publishedUtc { get; set; }
    public string file { get; set; }
    public long size { get; set; }
    public string sha256 { get; set; }
    public string notes { get; set; }
}

/// <summary>A channel-matched release whose RSA signature, grammar, date and promised file were proven before it can enter application state.</summary>
public sealed class VerifiedUpdate
{
    public readonly UpdateRelease Release;
    public readonly string Envelope;

    /// <summary>
    /// Internal, so code outside this assembly can get an instance only through Read, after every
    /// check has passed.
    /// </summary>
    internal VerifiedUpdate(UpdateRelease release, string envelope)
    {
        Release = release;
        Envelope = envelope;
    }

    /// <summary>
    /// Both sides have three components, so the revision never decides the result; for example,
    /// release 1.4.0 against installed 1.3.12 gives true.
    /// </summary>
    public bool IsNewerThan(Version installed) { return UpdateTrust.ParseVersion(Release.version) > installed; }
}

/// <summary>Stable and preview releases are verified with the same embedded RSA public key.</summary>
public static class UpdateTrust
{
    public const string Site = "https://updates.example";
    // Bounds the advertised or downloaded update file.
    public const long MaxDownload = 26214400;

    /// <summary>Only the application's build version participates in update ordering; Windows file revisions are display metadata.</summary>
    public static Version Installed
    {
        get
        {
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return new Version(version.Major, version.Minor, version.Build);
        }
    }

    /// <summary>The embedded RSA public key used to verify every update.</summary>
    public static string PublicKey
    {
        get
        {
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AldeVel.UpdatePublicKey"))
            {
                // A missing key fails with IOException, like every other verification failure.
                if (stream == null) throw new IOException("The update verification key is missing.");
                using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }
    }

    internal static System.Web.Script.Serialization.JavaScriptSerializer Json()
    {
        // The 16 KB limit matches the envelope length check in Read, and nesting is capped at
        // depth 8.
        return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16 * 1024, RecursionLimit = 8 };
    }

    /// <summary>The only accepted release form is major.minor.build. Windows build revisions remain untrusted file metadata.</summary>
    public static Version ParseVersion(string value)
    {
        Version parsed;
        // The pattern rejects leading zeros, signs, spaces and fourth components, so "1.02.3"
        // fails. It allows five digits per part, so "70000.0.0" matches and only the 65535 checks
        // reject it.
        if (value == null || !System.Text.RegularExpressions.Regex.IsMatch(value, @"^(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})$") || !Version.TryParse(value, out parsed) || parsed.Major > 65535 || parsed.Minor > 65535 || parsed.Build > 65535) throw new IOException("Invalid update version.");
        return parsed;
    }

    /// <summary>Only a release whose signature and complete contract both verify can become meaningful caller data. Identical bytes pass and tampered bytes throw.</summary>
    public static VerifiedUpdate Read(string envelope) { return Read(envelope, PublicKey); }

    internal static VerifiedUpdate Read(string envelope, string key)
    {
        try
        {
            // The raw length is bounded before any parsing work.
            if (string.IsNullOrEmpty(envelope) || envelope.Length > 16 * 1024) throw new IOException("Invalid update information.");
            UpdateEnvelope signed = Json().Deserialize<UpdateEnvelope>(envelope);
            if (signed == null || signed.payload == null || signed.signature == null) throw new IOException("The update signature is missing.");
            byte[] payload = Convert.FromBase64String(signed.payload);
            byte[] signature = Convert.FromBase64String(signed.signature);
            // Decoded sizes are bounded too; 512 bytes holds a signature from a key of up to 4096
            // bits.
            if (payload.Length > 8 * 1024 || signature.Length > 512) throw new IOException("Invalid update information.");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported key from being saved to a key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(key);
                // The signature covers the exact payload bytes, so nothing from the payload is
                // read before it verifies.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new IOException("The update signature could not be verified. Nothing was installed.");
            }
            // The strict UTF-8 decoder throws on invalid byte sequences instead of replacing them,
            // and that exception is mapped below.
            UpdateRelease release = Json().Deserialize<UpdateRelease>(new System.Text.UTF8Encoding(false, true).GetString(payload));
            if (release == null || release.format != 1 || release.product != "AldeVel" || (release.channel != "stable" && release.channel != "preview")) throw new IOException("This update needs a different updater.");
            ParseVersion(release.version);
            DateTimeOffset published;
            // Needs the exact form with a trailing Z and rejects a date more than one day ahead of
            // the local clock.
            if (!DateTimeOffset.TryParseExact(release.publishedUtc, "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out published) || published > DateTimeOffset.UtcNow.AddDays(1)) throw new IOException("Invalid update publication date.");
            // The file name must come from the version, so version 1.4.0 requires
            // MB-Remote-1.4.0.exe. The hash must be lowercase hex to match what Hash produces.
            if (release.file != "MB-Remote-" + release.version + ".exe" || release.size < 1024 || release.size > MaxDownload || release.sha256 == null || !System.Text.RegularExpressions.Regex.IsMatch(release.sha256, @"^[0-9a-f]{64}$") || string.IsNullOrWhiteSpace(release.notes) || release.notes.Length > 3000) throw new IOException("Invalid update file information.");
            // The original envelope string is kept together with the parsed release.
            return new VerifiedUpdate(release, envelope);
        }
        catch (IOException) { throw; }
        catch (Exception exception)
        {
            // Malformed base64, JSON, key, signature or text all become one IOException, so
            // callers handle a single failure type; other exceptions pass through unchanged.
            if (exception is ArgumentException || exception is InvalidOperationException || exception is FormatException || exception is CryptographicException || exception is System.Text.DecoderFallbackException) throw new IOException("The update information could not be verified. Nothing was installed.", exception);
            throw;
        }
    }

    internal static string Hash(Stream stream)
    {
        using (SHA256 sha = SHA256.Create())
        {
            // Produces 64 lowercase hex digits without dashes, the same form Read requires, so a
            // plain string comparison is enough.
            string result = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            return result;
        }
    }

    public static string HashFile(string path)
    {
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) return Hash(stream);
    }

    internal static void VerifyFile(string path, UpdateRelease release)
    {
        UpdateInstaller.RequireNormalPath(path, true);
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // Length and SHA-256 are checked from the same open stream.
            if (stream.Length != release.size || Hash(stream) != release.sha256) throw new IOException("The downloaded update is incomplete or damaged. Nothing was installed.");
        }
    }
}
}
