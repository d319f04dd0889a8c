/*
 * Stores character-pack zips in one folder, each named by its SHA-256 digest, and fetches them
 * from add links or imports them from local files. OpenLink parses the link and reuses a cached
 * zip whose digest still matches. Otherwise it tries curl, then the primary host, then the mirror,
 * and each source hands its byte stream to Save. Save spools the stream to a temporary file,
 * enforces the byte cap, and checks the digest and the pack's slug. It then moves the file into
 * place under a per-digest named mutex and writes a sidecar holding the pack's name. The remaining
 * classes are plain field holders for the manifest, its actions, poses and sprites, and for
 * prepared frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Telrilio.Helper
{
    /// <summary>
    /// Result of a cache hit or a Save: Hash is the lowercase hex digest, Path is Folder joined
    /// with the hash plus ".zip", and Pack is what RolePack.Read returned for that file.
    /// </summary>
    sealed class SavedRole
    {
        internal string Hash;
        internal string Path;
        internal RolePack Pack;
    }

    sealed class Library
    {
        /// <summary>
        /// Anchored at both ends, so nothing may precede or follow the link. The slug is lowercase
        /// letters, digits and hyphens, starts with a letter or digit, and is 1 to 150 characters
        /// long. The hash is exactly 64 lowercase hex digits, and one trailing slash is allowed.
        /// </summary>
        static readonly Regex Link = new Regex(@"\Atelrilio-desktop://add/([a-z0-9][a-z0-9-]{0,149})/([a-f0-9]{64})/?\z");
        internal readonly string Folder;

        internal Library(string folder)
        {
            Folder = folder;
            // Creates the folder if it is absent and does nothing if it exists, so later temp and
            // destination files always have a parent.
            Directory.CreateDirectory(folder);
        }

        internal static bool Parse(string uri, out string slug, out string hash)
        {
            // A null uri is matched as empty and so fails; on failure the out values carry no
            // meaning and callers must check the return value.
            var match = Link.Match(uri ?? "");
            slug = match.Groups[1].Value;
            hash = match.Groups[2].Value;
            return match.Success;
        }

        internal static string Digest(string file)
        {
            // Yields 64 lowercase hex characters with the dashes removed, the same form the link
            // regex accepts, so the two compare with plain string equality.
            using (var stream = File.OpenRead(file))
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        internal SavedRole Import(string source)
        {
            // Passes no expected hash or slug, so any readable pack is accepted and stored under
            // its own digest.
            using (var stream = File.OpenRead(source)) return Save(stream, null, null);
        }

        internal async Task<SavedRole> OpenLink(string uri, CancellationToken cancel = default(CancellationToken), IProgress<int> progress = null)
        {
            string slug; string hash;
            if (!Parse(uri, out slug, out hash)) throw new InvalidDataException();
            var cached = System.IO.Path.Combine(Folder, hash + ".zip");
            // The cached file is rehashed, so a truncated or altered file is not trusted and the
            // code falls through to a fresh download.
            if (File.Exists(cached) && Digest(cached) == hash)
            {
                var pack = RolePack.Read(cached);
                if (pack.Slug != slug) throw new InvalidDataException();
                return new SavedRole { Hash = hash, Path = cached, Pack = pack };
            }
            var curl = System.IO.Path.Combine(Environment.SystemDirectory, "curl.exe");
            // curl is used only when it exists in the system directory. Listed failure kinds fall
            // through to HTTP, but if cancellation was requested the catch rethrows it as
            // OperationCanceledException.
            if (File.Exists(curl))
            {
                try { return await Task.Run(() => DownloadWithCurl(curl, slug, hash, cancel), cancel).ConfigureAwait(false); }
                catch (Exception e) when (cancel.IsCancellationRequested
                    || e is IOException || e is InvalidDataException || e is Win32Exception)
                { cancel.ThrowIfCancellationRequested(); }
            }
            try { return await Download("packs.example", slug, hash, cancel, progress).ConfigureAwait(false); }
            catch (Exception e) when (cancel.IsCancellationRequested || e is HttpRequestException || e is IOException || e is OperationCanceledException || e is ObjectDisposedException || e is System.Net.WebException) { cancel.ThrowIfCancellationRequested(); }
            // Only the mirror's failures reach the caller; the earlier attempts are swallowed
            // unless cancelled.
            return await Download("cdn.packs.example", slug, hash, cancel, progress).ConfigureAwait(false);
        }

        SavedRole DownloadWithCurl(string curl, string slug, string hash, CancellationToken cancel)
        {
            // --disable ignores curl config files, --proto =https limits it to HTTPS, and --fail
            // makes HTTP errors produce no body. An empty body then hashes wrongly in Save and
            // becomes InvalidDataException, which sends OpenLink on to the next source. The speed
            // options abort after 30 seconds below 256 bytes per second.
            var info = new ProcessStartInfo { FileName = curl, Arguments =
                "--disable --fail --silent --proto =https --connect-timeout 15 --max-time 300 --speed-time 30 --speed-limit 256 --max-filesize " +
                RolePack.MaxBytes + " https://packs.example/packs/" + slug + "/" + slug + ".zip",
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                // Killing the process closes its stdout, which ends a read blocked in Save. A
                // process that has already gone raises InvalidOperationException, which is
                // ignored.
                Action stop = () =>
                {
                    try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
                };
                try
                {
                    using (cancel.Register(stop))
                    using (var stream = process.StandardOutput.BaseStream)
                        return Save(stream, hash, slug, null, null, cancel);
                }
                finally { stop(); process.WaitForExit(); }
            }
        }

        async Task<SavedRole> Download(string host, string slug, string hash, CancellationToken cancel, IProgress<int> progress)
        {
            // Redirects are off, so any 3xx reply fails the OK check below, and no cookies are
            // kept.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            using (var client = new HttpClient(handler))
            using (var link = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                link.CancelAfter(TimeSpan.FromSeconds(30));
                client.DefaultRequestHeaders.UserAgent.ParseAdd("TorveNex/1.0 (+https://packs.example/)");
                using (var response = await client.GetAsync("https://" + host + "/packs/" + slug + "/" + slug + ".zip", HttpCompletionOption.ResponseHeadersRead, link.Token).ConfigureAwait(false))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new HttpRequestException();
                    // CancelAfter restarts the timer: 30 seconds were allowed for headers, and the
                    // body now gets 5 minutes from here.
                    link.CancelAfter(TimeSpan.FromMinutes(5));
                    var size = response.Content.Headers.ContentLength;
                    // A declared oversize body is rejected before reading; Save still enforces the
                    // cap when the length is absent or false.
                    if (size.HasValue && size.Value > RolePack.MaxBytes) throw new InvalidDataException();
                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (link.Token.Register(stream.Dispose))
                    {
                        if (stream.CanTimeout) stream.ReadTimeout = 30000;
                        return Save(stream, hash, slug, response.Content.Headers.ContentLength, progress, link.Token);
                    }
                }
            }
        }

        internal SavedRole Save(Stream source, string expected, string slug,
            long? length = null, IProgress<int> progress = null, CancellationToken cancel = default(CancellationToken))
        {
            // A random name with CreateNew means concurrent saves never share or overwrite a temp
            // file.
            string temp = System.IO.Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[65536];
                    int read, last = -1;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked before writing, so the file never exceeds the cap even by one
                        // chunk.
                        if (output.Length + read > RolePack.MaxBytes) throw new InvalidDataException();
                        cancel.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, read);
                        if (progress != null && length > 0)
                        {
                            // Capped at 99, so 100 is never reported here, and reports are sent
                            // only when the value changes. For example, with length 1,000,000 the
                            // first 65,536 bytes give 100*65536/1000000 = 6. A null or zero length
                            // skips reporting.
                            var value = (int)Math.Min(99, 100 * output.Length / length.Value);
                            if (value != last) { last = value; progress.Report(value); }
                        }
                    }
                }
                cancel.ThrowIfCancellationRequested();
                string digest = Digest(temp);
                if (expected != null && expected != digest) throw new InvalidDataException();
                RolePack pack = RolePack.Read(temp);
                if (slug != null && pack.Slug != slug) throw new InvalidDataException();
                string destination = System.IO.Path.Combine(Folder, digest + ".zip");
                // A session-local mutex named by digest serialises stores of the same content
                // across processes. An abandoned mutex is treated as acquired, and a 15-second
                // wait that fails becomes IOException.
                using (var gate = new Mutex(false, "Local\\TorveNex.Save." + digest))
                {
                    bool owned = false;
                    try
                    {
                        try { owned = gate.WaitOne(TimeSpan.FromSeconds(15)); }
                        catch (AbandonedMutexException) { owned = true; }
                        if (!owned) throw new IOException();
                        if (!File.Exists(destination)) File.Move(temp, destination);
                        else if (Digest(destination) != digest) File.Replace(temp, destination, null);
                        File.WriteAllText(System.IO.Path.ChangeExtension(destination, ".name"), pack.Name);
                    }
                    finally { if (owned) gate.ReleaseMutex(); }
                }
                pack.SourcePath = destination;
                return new SavedRole { Hash = digest, Path = destination, Pack = pack };
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    public class Sprite { public string url; public int width; public int height; }
    public class PointData { public double x; public double y; }
    public class Pose { public string sprite; public PointData anchor; public PointData velocity; public int duration; }
    public class Animation { public Pose[] poses; }
    public class ActionData
    {
        public string name;
        public string type;
        public string embedType;
        public string borderType;
        public Animation[] animations;
    }
    public class Character { public Dictionary<string, Sprite> sprites; public ActionData[] actions; }
    /// <summary>
    /// Unset fields keep language defaults: strings, arrays and dictionaries are null and numbers
    /// are zero, so readers must allow for missing values.
    /// </summary>
    public class Manifest
    {
        public int schemaVersion;
        public int tickMs;
        public bool lazyAmbientArt;
        public string name;
        public string status;
        public string slug;
        public string character;
        public string preview;
        public string quietAction;
        public string favoriteAction;
        public string favoriteVariation;
        public string surpriseAction;
        public Dictionary<string, string> controls;
        public Dictionary<string, string> tapResponses;
        public Dictionary<string, string> tapPoseResponses;
        public string[] ambientActions;
    }

    /// <summary>
    /// Mutable holder with internal fields and no checks; whoever builds a Frame is responsible for
    /// consistent values.
    /// </summary>
    sealed class Frame
    {
        internal BitmapSource Image;
        internal string SpriteKey;
        internal double Width, Height, AnchorX, AnchorY, Step, VerticalStep;
        internal int Ticks;
    }
}
