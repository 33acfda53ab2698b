// Stand-in for UnityEngine.Networking (Unity engine): UnityWebRequest doing real HTTP through System.Net.Http on a worker, file:// read from disk, results applied on the main thread during StandInPlayerLoop.Frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// One HTTP (or file://) request. SendWebRequest starts it on a worker; the outcome (result, responseCode,
    /// body, error) becomes visible during a later StandInPlayerLoop.Frame, so isDone flips between frames.
    /// Every constructor and Get route the URL through the (url, method) constructor and the url setter.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbDELETE = "DELETE";

        private string m_Url;
        private string m_Method = kHttpVerbGET;
        private readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal bool m_Sent;
        internal bool m_Done;
        internal bool m_Disposed;
        internal Result m_Result = Result.InProgress;
        internal long m_ResponseCode;
        internal string m_Error;
        internal CancellationTokenSource m_Cts;
        internal UnityWebRequestAsyncOperation m_Op;

        public UnityWebRequest() : this((string)null, kHttpVerbGET) { }

        public UnityWebRequest(string url) : this(url, kHttpVerbGET) { }

        public UnityWebRequest(Uri uri) : this(uri != null ? uri.AbsoluteUri : null, kHttpVerbGET) { }

        /// <summary>Harmony target (prefix may rewrite the URL). The URL also passes the url setter.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(Uri uri, string method) : this(uri != null ? uri.AbsoluteUri : null, method) { }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public UnityWebRequest(Uri uri, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(uri != null ? uri.AbsoluteUri : null, method, downloadHandler, uploadHandler) { }

        /// <summary>The URL. Harmony target (the setter's prefix may rewrite the value).</summary>
        public string url
        {
            get { return m_Url; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent and its URL cannot be altered");
                m_Url = value;
            }
        }

        public Uri uri
        {
            get { Uri u; return m_Url != null && Uri.TryCreate(m_Url, UriKind.Absolute, out u) ? u : null; }
            set { url = value != null ? value.AbsoluteUri : null; }
        }

        public string method
        {
            get { return m_Method; }
            set
            {
                if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent and its method cannot be altered");
                m_Method = string.IsNullOrEmpty(value) ? kHttpVerbGET : value.ToUpperInvariant();
            }
        }

        /// <summary>Seconds; 0 means no timeout.</summary>
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeCertificateHandlerOnDispose { get; set; } = true;

        public bool isDone { get { return m_Done; } }
        public Result result { get { return m_Result; } }
        public long responseCode { get { return m_ResponseCode; } }
        public string error { get { return m_Error; } }
        [Obsolete("UnityWebRequest.isNetworkError is deprecated. Use (UnityWebRequest.result == UnityWebRequest.Result.ConnectionError) instead.", false)]
        public bool isNetworkError { get { return m_Result == Result.ConnectionError; } }
        [Obsolete("UnityWebRequest.isHttpError is deprecated. Use (UnityWebRequest.result == UnityWebRequest.Result.ProtocolError) instead.", false)]
        public bool isHttpError { get { return m_Result == Result.ProtocolError; } }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            if (value == null) throw new ArgumentException("Cannot set a Request header with a null");
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot modify headers");
            m_RequestHeaders[name] = value;
        }

        internal Dictionary<string, string> RequestHeaders { get { return m_RequestHeaders; } }

        /// <summary>Starts the request; yield the returned operation to wait for it.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Disposed) throw new ObjectDisposedException("UnityWebRequest");
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
            m_Sent = true;
            m_Result = Result.InProgress;
            m_Op = new UnityWebRequestAsyncOperation(this);
            WebRequests.Start(this);
            return m_Op;
        }

        [Obsolete("Use SendWebRequest.  It returns a UnityWebRequestAsyncOperation which contains a reference to the WebRequest object.", false)]
        public AsyncOperation Send() { return SendWebRequest(); }

        public void Abort()
        {
            if (!m_Sent || m_Done) return;
            try { if (m_Cts != null) m_Cts.Cancel(); } catch (Exception) { }
            m_Result = Result.ConnectionError;
            m_Error = "Request aborted";
            m_ResponseCode = 0;
            MarkDone();
        }

        internal void MarkDone()
        {
            m_Done = true;
            if (m_Op != null) m_Op.StandInComplete();
        }

        public void Dispose()
        {
            if (m_Disposed) return;
            if (m_Sent && !m_Done) Abort();
            m_Disposed = true;
            if (disposeDownloadHandlerOnDispose && downloadHandler != null) downloadHandler.Dispose();
            if (disposeUploadHandlerOnDispose && uploadHandler != null) uploadHandler.Dispose();
            if (disposeCertificateHandlerOnDispose && certificateHandler != null) certificateHandler.Dispose();
        }

        // ------------------------------------------------------------ factories

        /// <summary>GET with a DownloadHandlerBuffer. Harmony target (prefix may rewrite the URL).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        }

        public static UnityWebRequest Get(Uri uri) { return Get(uri != null ? uri.AbsoluteUri : null); }

        public static UnityWebRequest Delete(string uri) { return new UnityWebRequest(uri, kHttpVerbDELETE); }
        public static UnityWebRequest Delete(Uri uri) { return Delete(uri != null ? uri.AbsoluteUri : null); }
        public static UnityWebRequest Head(string uri) { return new UnityWebRequest(uri, kHttpVerbHEAD); }
        public static UnityWebRequest Head(Uri uri) { return Head(uri != null ? uri.AbsoluteUri : null); }

        public static UnityWebRequest Put(string uri, byte[] bodyData)
        {
            return new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        }

        public static UnityWebRequest Put(Uri uri, byte[] bodyData) { return Put(uri != null ? uri.AbsoluteUri : null, bodyData); }
        public static UnityWebRequest Put(string uri, string bodyData) { return Put(uri, Encoding.UTF8.GetBytes(bodyData ?? "")); }
        public static UnityWebRequest Put(Uri uri, string bodyData) { return Put(uri, Encoding.UTF8.GetBytes(bodyData ?? "")); }

        /// <summary>Form post: the body is URL-encoded and sent as application/x-www-form-urlencoded.</summary>
        public static UnityWebRequest Post(string uri, string postData)
        {
            byte[] body = Encoding.UTF8.GetBytes(EscapeURL(postData ?? ""));
            UploadHandlerRaw up = new UploadHandlerRaw(body) { contentType = "application/x-www-form-urlencoded" };
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), up);
        }

        public static UnityWebRequest Post(Uri uri, string postData) { return Post(uri != null ? uri.AbsoluteUri : null, postData); }

        /// <summary>Raw post of the UTF-8 string with the given content type.</summary>
        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            UploadHandlerRaw up = new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType };
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), up);
        }

        public static UnityWebRequest Post(Uri uri, string postData, string contentType) { return Post(uri != null ? uri.AbsoluteUri : null, postData, contentType); }

        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields)
        {
            UploadHandlerRaw up = new UploadHandlerRaw(SerializeSimpleForm(formFields)) { contentType = "application/x-www-form-urlencoded" };
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), up);
        }

        public static byte[] SerializeSimpleForm(Dictionary<string, string> formFields)
        {
            StringBuilder sb = new StringBuilder();
            if (formFields != null)
            {
                foreach (KeyValuePair<string, string> kv in formFields)
                {
                    if (sb.Length > 0) sb.Append('&');
                    sb.Append(EscapeURL(kv.Key)).Append('=').Append(EscapeURL(kv.Value ?? ""));
                }
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>Form-style escaping: letters, digits and "-_.*" kept, space as '+', the rest as %XX of the UTF-8 bytes.</summary>
        public static string EscapeURL(string s) { return EscapeURL(s, Encoding.UTF8); }

        public static string EscapeURL(string s, Encoding e)
        {
            if (s == null) return null;
            if (s.Length == 0) return "";
            StringBuilder sb = new StringBuilder();
            foreach (byte b in e.GetBytes(s))
            {
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '*') sb.Append(c);
                else if (c == ' ') sb.Append('+');
                else sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        public static string UnEscapeURL(string s) { return UnEscapeURL(s, Encoding.UTF8); }

        public static string UnEscapeURL(string s, Encoding e)
        {
            if (s == null) return null;
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '+') bytes.Add((byte)' ');
                else if (c == '%' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
                {
                    bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else bytes.AddRange(e.GetBytes(c.ToString()));
            }
            return e.GetString(bytes.ToArray());
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; internal set; }
    }

    /// <summary>
    /// Certificates here are checked only by HttpClient's default validation, and this handler is
    /// never consulted during the request, whereas Unity calls the handler's ValidateCertificate
    /// for HTTPS connections when one is set.
    /// </summary>
    public class CertificateHandler : IDisposable
    {
        public void Dispose() { }
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data { get { return m_Data; } }
        public string contentType { get; set; }
        /// <summary>
        /// Nothing in this stub ever assigns this, so it stays 0 for the whole request, unlike
        /// Unity, where it reports upload progress from 0 to 1.
        /// </summary>
        public float progress { get; internal set; }
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_Data = data; }
        public UploadHandlerRaw(byte[] data, bool transferOwnership) { m_Data = data; }
    }

    public sealed class UploadHandlerFile : UploadHandler
    {
        /// <summary>
        /// The whole file is read here at construction and any read failure becomes an empty body,
        /// unlike Unity, which reads from the file while the request is being sent.
        /// </summary>
        public UploadHandlerFile(string filePath)
        {
            try { m_Data = File.ReadAllBytes(filePath); } catch (Exception) { m_Data = new byte[0]; }
        }
    }

    /// <summary>Receives the response body (on the main thread, when the request completes).</summary>
    public class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;
        internal string m_ContentType;
        internal bool m_Done;
        internal string m_Error;

        public bool isDone { get { return m_Done; } }
        public string error { get { return m_Error; } }
        public byte[] data { get { return GetData(); } }
        public string text { get { return GetText(); } }

        protected virtual byte[] GetData() { return m_Data; }

        protected virtual string GetText()
        {
            byte[] d = GetData();
            if (d == null) return null;
            return EncodingOf(m_ContentType).GetString(d);
        }

        private static Encoding EncodingOf(string contentType)
        {
            if (!string.IsNullOrEmpty(contentType))
            {
                int i = contentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
                if (i >= 0)
                {
                    string cs = contentType.Substring(i + 8).Trim().Trim('"', '\'');
                    int semi = cs.IndexOf(';');
                    if (semi >= 0) cs = cs.Substring(0, semi);
                    try { return Encoding.GetEncoding(cs); } catch (Exception) { }
                }
            }
            return Encoding.UTF8;
        }

        /// <summary>Main thread: takes the body. Returns an error message when the handler cannot use the data.</summary>
        internal virtual string StandInReceive(byte[] body, string contentType, string url)
        {
            m_Data = body;
            m_ContentType = contentType;
            m_Done = true;
            return null;
        }

        public virtual void Dispose() { }

        public static T GetCheckedDownloader<T>(UnityWebRequest www) where T : DownloadHandler
        {
            if (www == null) throw new NullReferenceException("Cannot get content from a null UnityWebRequest object");
            if (!www.isDone) throw new InvalidOperationException("Cannot get content from an unfinished UnityWebRequest object");
            if (www.result == UnityWebRequest.Result.ProtocolError) throw new InvalidOperationException(www.error);
            T d = www.downloadHandler as T;
            if (d == null) throw new InvalidOperationException("Cannot get content: the request has no " + typeof(T).Name);
            return d;
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { }
        public static string GetContent(UnityWebRequest www) { return GetCheckedDownloader<DownloadHandlerBuffer>(www).text; }
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        private readonly string m_Path;
        public DownloadHandlerFile(string path) { m_Path = path; }

        /// <summary>
        /// The body is written to disk in one step on the main thread after the whole response has
        /// arrived, unlike Unity, which writes to the file as the data downloads.
        /// </summary>
        internal override string StandInReceive(byte[] body, string contentType, string url)
        {
            base.StandInReceive(body, contentType, url);
            try
            {
                string dir = Path.GetDirectoryName(m_Path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(m_Path, body ?? new byte[0]);
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
    }

    /// <summary>Builds an AudioClip named after the file; length from a WAV header (OGG/MP3 estimated), no samples are decoded.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType m_Type;
        private AudioClip m_Clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { m_Type = audioType; }
        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) { m_Type = audioType; }

        public AudioClip audioClip { get { return m_Clip; } }

        internal override string StandInReceive(byte[] body, string contentType, string url)
        {
            base.StandInReceive(body, contentType, url);
            if (body == null || body.Length == 0) return "Failed to create AudioClip: no data";
            string name = "";
            try
            {
                Uri u;
                string path = Uri.TryCreate(url, UriKind.Absolute, out u) ? Uri.UnescapeDataString(u.AbsolutePath) : url;
                name = Path.GetFileNameWithoutExtension(path ?? "") ?? "";
            }
            catch (Exception) { }
            int samples, channels, frequency;
            // The format is detected only from the header bytes, and no samples are decoded, so
            // the clip gets only a length, channel count and rate; Unity decodes the data with the
            // codec that the audioType selects.
            AudioInfo.Read(body, m_Type, out samples, out channels, out frequency);
            m_Clip = AudioClip.StandInCreate(name, samples, channels, frequency);
            return null;
        }

        public static AudioClip GetContent(UnityWebRequest www) { return GetCheckedDownloader<DownloadHandlerAudioClip>(www).audioClip; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
        }

        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
        }
    }

    /// <summary>Reads sample count, channels and rate from WAV headers; estimates them for OGG Vorbis and MPEG.</summary>
    internal static class AudioInfo
    {
        internal static void Read(byte[] d, AudioType type, out int samples, out int channels, out int frequency)
        {
            samples = 0;
            channels = 2;
            frequency = 44100;
            try
            {
                if (TryWav(d, ref samples, ref channels, ref frequency)) return;
                if (TryOgg(d, ref samples, ref channels, ref frequency)) return;
                TryMpeg(d, ref samples, ref channels, ref frequency);
            }
            catch (Exception) { }
        }

        private static bool Is(byte[] d, int at, string tag)
        {
            if (at + tag.Length > d.Length) return false;
            for (int i = 0; i < tag.Length; i++) if (d[at + i] != (byte)tag[i]) return false;
            return true;
        }

        private static int U16(byte[] d, int at) { return d[at] | (d[at + 1] << 8); }
        private static int U32(byte[] d, int at) { return d[at] | (d[at + 1] << 8) | (d[at + 2] << 16) | (d[at + 3] << 24); }

        private static bool TryWav(byte[] d, ref int samples, ref int channels, ref int frequency)
        {
            if (d.Length < 12 || !Is(d, 0, "RIFF") || !Is(d, 8, "WAVE")) return false;
            int pos = 12;
            int blockAlign = 0, dataSize = -1;
            while (pos + 8 <= d.Length)
            {
                int size = U32(d, pos + 4);
                if (Is(d, pos, "fmt ") && pos + 8 + 16 <= d.Length)
                {
                    channels = Math.Max(1, U16(d, pos + 10));
                    frequency = Math.Max(1, U32(d, pos + 12));
                    blockAlign = U16(d, pos + 20);
                    int bits = U16(d, pos + 22);
                    if (blockAlign <= 0) blockAlign = channels * Math.Max(1, bits / 8);
                }
                else if (Is(d, pos, "data"))
                {
                    dataSize = size < 0 || pos + 8 + (long)size > d.Length ? d.Length - pos - 8 : size;
                    break;
                }
                if (size < 0) break;
                pos += 8 + size + (size & 1);
            }
            if (dataSize < 0 || blockAlign <= 0) return false;
            samples = dataSize / blockAlign;
            return true;
        }

        private static bool TryOgg(byte[] d, ref int samples, ref int channels, ref int frequency)
        {
            if (!Is(d, 0, "OggS") || d.Length < 58) return false;
            int segs = d[26];
            int packet = 27 + segs;
            if (packet + 16 > d.Length || d[packet] != 1 || !Is(d, packet + 1, "vorbis")) return false;
            channels = Math.Max(1, (int)d[packet + 11]);
            frequency = Math.Max(1, U32(d, packet + 12));
            for (int i = d.Length - 14; i >= 0; i--)
            {
                if (!Is(d, i, "OggS")) continue;
                long granule = (uint)U32(d, i + 6) | ((long)U32(d, i + 10) << 32);
                if (granule > 0 && granule < int.MaxValue) samples = (int)granule;
                break;
            }
            return true;
        }

        private static readonly int[] s_Mp3Bitrates = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };
        private static readonly int[] s_Mp3Rates = { 44100, 48000, 32000, 0 };

        private static bool TryMpeg(byte[] d, ref int samples, ref int channels, ref int frequency)
        {
            int pos = 0;
            if (Is(d, 0, "ID3") && d.Length > 10)
            {
                pos = 10 + ((d[6] & 0x7F) << 21 | (d[7] & 0x7F) << 14 | (d[8] & 0x7F) << 7 | (d[9] & 0x7F));
            }
            for (; pos + 4 <= d.Length; pos++)
            {
                if (d[pos] != 0xFF || (d[pos + 1] & 0xE0) != 0xE0) continue;
                int bitrate = s_Mp3Bitrates[(d[pos + 2] >> 4) & 0x0F];
                int rate = s_Mp3Rates[(d[pos + 2] >> 2) & 0x03];
                if (bitrate == 0 || rate == 0) continue;
                frequency = rate;
                channels = ((d[pos + 3] >> 6) & 0x03) == 3 ? 1 : 2;
                double seconds = (d.Length - pos) * 8.0 / (bitrate * 1000.0);
                samples = (int)(seconds * rate);
                return true;
            }
            return false;
        }
    }

    /// <summary>The worker side: one shared HttpClient; completions queue up and are applied on the main thread.</summary>
    internal static class WebRequests
    {
        private sealed class Outcome
        {
            public UnityWebRequest Request;
            public int Generation;
            public UnityWebRequest.Result Result;
            public long Code;
            public string Error;
            public byte[] Body;
            public string ContentType;
        }

        private static readonly HttpClient s_Client = CreateClient();
        private static readonly ConcurrentQueue<Outcome> s_Done = new ConcurrentQueue<Outcome>();
        private static int s_Generation;

        private static HttpClient CreateClient()
        {
            HttpClientHandler h = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            };
            return new HttpClient(h) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        }

        internal static void DropAll()
        {
            Interlocked.Increment(ref s_Generation);
            Outcome o;
            while (s_Done.TryDequeue(out o)) { }
        }

        internal static void Start(UnityWebRequest req)
        {
            string url = req.url;
            string method = req.method;
            Dictionary<string, string> headers = new Dictionary<string, string>(req.RequestHeaders, StringComparer.OrdinalIgnoreCase);
            byte[] body = req.uploadHandler != null ? req.uploadHandler.data : null;
            string uploadType = req.uploadHandler != null ? req.uploadHandler.contentType : null;
            int timeout = req.timeout;
            CancellationTokenSource cts = new CancellationTokenSource();
            req.m_Cts = cts;
            int gen = Volatile.Read(ref s_Generation);
            Task.Run(async () =>
            {
                Outcome o;
                try { o = await Execute(url, method, headers, body, uploadType, timeout, cts.Token).ConfigureAwait(false); }
                catch (Exception e) { o = new Outcome { Result = UnityWebRequest.Result.ConnectionError, Error = e.Message }; }
                o.Request = req;
                o.Generation = gen;
                s_Done.Enqueue(o);
            });
        }

        private static async Task<Outcome> Execute(string url, string method, Dictionary<string, string> headers, byte[] body,
            string uploadType, int timeout, CancellationToken abort)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri))
                return new Outcome { Result = UnityWebRequest.Result.ConnectionError, Error = "Cannot connect to destination host" };

            if (uri.IsFile)
            {
                string path = uri.LocalPath;
                if (!File.Exists(path))
                    return new Outcome { Result = UnityWebRequest.Result.ConnectionError, Error = "Cannot connect to destination host" };
                byte[] bytes = File.ReadAllBytes(path);
                return new Outcome { Result = UnityWebRequest.Result.Success, Code = 0, Body = bytes };
            }

            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                return new Outcome { Result = UnityWebRequest.Result.ConnectionError, Error = "Unsupported Protocol" };

            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(abort))
            {
                if (timeout > 0) linked.CancelAfter(TimeSpan.FromSeconds(timeout));
                using (HttpRequestMessage msg = new HttpRequestMessage(new HttpMethod(method), uri))
                {
                    string contentType;
                    headers.TryGetValue("Content-Type", out contentType);
                    if (contentType == null) contentType = uploadType;
                    if (body != null)
                    {
                        msg.Content = new ByteArrayContent(body);
                        msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType ?? "application/octet-stream");
                    }
                    foreach (KeyValuePair<string, string> kv in headers)
                    {
                        if (string.Equals(kv.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!msg.Headers.TryAddWithoutValidation(kv.Key, kv.Value) && msg.Content != null)
                            msg.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                    }
                    if (!headers.ContainsKey("User-Agent"))
                        msg.Headers.TryAddWithoutValidation("User-Agent", "UnityPlayer/" + Application.unityVersion + " (UnityWebRequest/1.0)");
                    if (!headers.ContainsKey("X-Unity-Version"))
                        msg.Headers.TryAddWithoutValidation("X-Unity-Version", Application.unityVersion);
                    try
                    {
                        using (HttpResponseMessage resp = await s_Client.SendAsync(msg, HttpCompletionOption.ResponseContentRead, linked.Token).ConfigureAwait(false))
                        {
                            byte[] bytes = resp.Content != null ? await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false) : new byte[0];
                            Dictionary<string, string> rh = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            foreach (KeyValuePair<string, IEnumerable<string>> h in resp.Headers) rh[h.Key] = string.Join(", ", h.Value);
                            if (resp.Content != null)
                                foreach (KeyValuePair<string, IEnumerable<string>> h in resp.Content.Headers) rh[h.Key] = string.Join(", ", h.Value);
                            int code = (int)resp.StatusCode;
                            string ctype;
                            rh.TryGetValue("Content-Type", out ctype);
                            Outcome o = new Outcome
                            {
                                Code = code,
                                Body = bytes,
                                ContentType = ctype,
                            };
                            if (code >= 400)
                            {
                                o.Result = UnityWebRequest.Result.ProtocolError;
                                o.Error = "HTTP/1.1 " + code + " " + (resp.ReasonPhrase ?? "");
                            }
                            else
                            {
                                o.Result = UnityWebRequest.Result.Success;
                            }
                            return o;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        return new Outcome { Result = UnityWebRequest.Result.ConnectionError, Error = abort.IsCancellationRequested ? "Request aborted" : "Request timeout" };
                    }
                    catch (HttpRequestException e)
                    {
                        string err = "Cannot connect to destination host";
                        for (Exception x = e; x != null; x = x.InnerException)
                        {
                            if (x is System.Net.Sockets.SocketException se && se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound)
                                err = "Cannot resolve destination host";
                        }
                        return new Outcome { Result = UnityWebRequest.Result.ConnectionError, Error = err };
                    }
                }
            }
        }

        /// <summary>Main thread, once per frame: applies finished requests (result, code, body, error) and completes their operations.</summary>
        internal static void ApplyCompletions()
        {
            int gen = Volatile.Read(ref s_Generation);
            Outcome o;
            while (s_Done.TryDequeue(out o))
            {
                if (o.Generation != gen) continue;
                UnityWebRequest r = o.Request;
                if (r.m_Done || r.m_Disposed) continue;
                r.m_ResponseCode = o.Code;
                r.m_Result = o.Result;
                r.m_Error = o.Error;
                if (o.Body != null && o.Result != UnityWebRequest.Result.ConnectionError)
                {
                    if (r.downloadHandler != null)
                    {
                        string err;
                        try { err = r.downloadHandler.StandInReceive(o.Body, o.ContentType, r.url); }
                        catch (Exception e) { err = e.Message; }
                        if (err != null && o.Result == UnityWebRequest.Result.Success)
                        {
                            r.m_Result = UnityWebRequest.Result.DataProcessingError;
                            r.m_Error = err;
                        }
                    }
                }
                try { r.MarkDone(); }
                catch (Exception e) { Debug.LogError(e); }
            }
        }
    }
}
