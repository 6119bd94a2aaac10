// Stand-in for the Evvonia cloud and Evvonia Gateway devices, used for runs and tests on this machine.
// This file: a tiny HTTP/1.1 server on TcpListener (one request per connection, optional TLS) and JSON helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace EvvoniaStub
{
    public class HttpRequest
    {
        public string Method, Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
        public string BodyText => Encoding.UTF8.GetString(Body);
        public string Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;
        public string Arg(string name) => Query.TryGetValue(name, out var v) ? v : null;

        public static Dictionary<string, string> ParseForm(string text)
        {
            var d = new Dictionary<string, string>();
            foreach (var pair in (text ?? "").Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string k = eq < 0 ? pair : pair.Substring(0, eq), v = eq < 0 ? "" : pair.Substring(eq + 1);
                d[WebUtility.UrlDecode(k)] = WebUtility.UrlDecode(v);
            }
            return d;
        }
    }

    public class HttpResponse
    {
        public int Status = 200;
        public string ContentType = "application/json; charset=utf-8";
        public byte[] Body = new byte[0];
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        public Action After; // runs once the response has been written and the connection closed

        public static HttpResponse Json(int status, string json) =>
            new HttpResponse { Status = status, Body = Encoding.UTF8.GetBytes(json) };
        public static HttpResponse Error(int status, string message) => Json(status, Js.Obj("error", message));
        public static HttpResponse Text(string contentType, string text) =>
            new HttpResponse { ContentType = contentType, Body = Encoding.UTF8.GetBytes(text) };
    }

    /// <summary>Minimal HTTP/1.1 server: one request per connection, answers with Connection: close.</summary>
    public class HttpServer : IDisposable
    {
        readonly TcpListener listener;
        readonly X509Certificate2 certificate;
        readonly Func<HttpRequest, HttpResponse> handler;
        volatile bool stopped;

        public IPEndPoint EndPoint { get; }

        [DllImport("libc", SetLastError = true)]
        static extern int setsockopt(int socket, int level, int name, ref int value, int length);

        public HttpServer(IPAddress address, int port, X509Certificate2 certificate, Func<HttpRequest, HttpResponse> handler)
        {
            EndPoint = new IPEndPoint(address, port);
            this.certificate = certificate;
            this.handler = handler;
            listener = new TcpListener(EndPoint);
            // Restarting right after a run must not fail on TIME_WAIT connections. Mono's ReuseAddress also sets
            // SO_REUSEPORT (two listeners could then share a port), so set plain SO_REUSEADDR on Linux directly.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                int one = 1;
                try { setsockopt((int)listener.Server.Handle, 1 /*SOL_SOCKET*/, 2 /*SO_REUSEADDR*/, ref one, sizeof(int)); }
                catch (Exception) { } // not Linux libc: keep the default
            }
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "http " + EndPoint }.Start();
        }

        void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch { if (stopped) return; Thread.Sleep(50); continue; }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        void Serve(TcpClient client)
        {
            HttpResponse response = null;
            try
            {
                using (client)
                {
                    client.ReceiveTimeout = client.SendTimeout = 15000;
                    Stream stream = client.GetStream();
                    SslStream ssl = null;
                    if (certificate != null)
                    {
                        ssl = new SslStream(stream, false);
                        ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        stream = ssl;
                    }
                    HttpRequest request;
                    try { request = Read(stream); }
                    catch (InvalidDataException e) { request = null; response = HttpResponse.Error(400, e.Message); }
                    if (request != null)
                    {
                        try { response = handler(request); }
                        catch (Exception e) { response = HttpResponse.Error(500, e.Message); }
                    }
                    Write(stream, response);
                    try { ssl?.ShutdownAsync().Wait(1000); } catch { }
                    try { client.Client.Shutdown(SocketShutdown.Send); } catch { }
                }
            }
            catch (Exception e) { Console.Error.WriteLine($"[{EndPoint}] connection failed: {e.GetBaseException().Message}"); }
            try { response?.After?.Invoke(); }
            catch (Exception e) { Console.Error.WriteLine($"[{EndPoint}] after-response action failed: {e}"); }
        }

        static HttpRequest Read(Stream stream)
        {
            // Read until the blank line that ends the header block.
            var head = new MemoryStream();
            var buf = new byte[8192];
            int end = -1;
            while (end < 0)
            {
                int n = stream.Read(buf, 0, buf.Length);
                if (n <= 0) throw new IOException("connection closed before the request was complete");
                head.Write(buf, 0, n);
                if (head.Length > 65536) throw new InvalidDataException("header block too large");
                end = IndexOfBlankLine(head.GetBuffer(), (int)head.Length);
            }
            byte[] all = head.ToArray();
            string[] lines = Encoding.ASCII.GetString(all, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            if (first.Length != 3 || !first[2].StartsWith("HTTP/1.")) throw new InvalidDataException("bad request line");
            var req = new HttpRequest { Method = first[0].ToUpperInvariant() };
            string target = first[1];
            int q = target.IndexOf('?');
            req.Path = q < 0 ? target : target.Substring(0, q);
            if (q >= 0) req.Query = HttpRequest.ParseForm(target.Substring(q + 1));
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0) throw new InvalidDataException("bad header line");
                req.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            // Chunked bodies get 400 in this stub, whereas HTTP/1.1 requires a server to accept
            // chunked request bodies.
            if (req.Header("Transfer-Encoding") != null) throw new InvalidDataException("chunked bodies are not supported");
            int length = 0;
            string cl = req.Header("Content-Length");
            if (cl != null && (!int.TryParse(cl, out length) || length < 0 || length > 10_000_000))
                throw new InvalidDataException("bad Content-Length");
            int have = all.Length - (end + 4);
            if (have < length && string.Equals(req.Header("Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
            {
                var cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(cont, 0, cont.Length);
                stream.Flush();
            }
            req.Body = new byte[length];
            Array.Copy(all, end + 4, req.Body, 0, Math.Min(have, length));
            while (have < length)
            {
                int n = stream.Read(req.Body, have, length - have);
                if (n <= 0) throw new IOException("connection closed inside the body");
                have += n;
            }
            return req;
        }

        static int IndexOfBlankLine(byte[] b, int len)
        {
            for (int i = 0; i + 3 < len; i++)
                if (b[i] == '\r' && b[i + 1] == '\n' && b[i + 2] == '\r' && b[i + 3] == '\n') return i;
            return -1;
        }

        static void Write(Stream stream, HttpResponse r)
        {
            var sb = new StringBuilder();
            sb.Append($"HTTP/1.1 {r.Status} {Reason(r.Status)}\r\n");
            sb.Append($"Content-Type: {r.ContentType}\r\nContent-Length: {r.Body.Length}\r\nConnection: close\r\n");
            foreach (var h in r.Headers) sb.Append($"{h.Key}: {h.Value}\r\n");
            sb.Append("\r\n");
            var head = Encoding.UTF8.GetBytes(sb.ToString());
            stream.Write(head, 0, head.Length);
            stream.Write(r.Body, 0, r.Body.Length);
            stream.Flush();
        }

        static string Reason(int status) =>
            status == 200 ? "OK" : status == 400 ? "Bad Request" : status == 401 ? "Unauthorized" :
            status == 403 ? "Forbidden" : status == 404 ? "Not Found" : "Internal Server Error";

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
        }
    }

    /// <summary>Hand-written JSON output with proper escaping; parsing goes through DataContractJsonSerializer.</summary>
    public static class Js
    {
        public static string Str(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20 || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>Builds an object from name/value pairs; values are strings, string sequences, or null.</summary>
        public static string Obj(params object[] nameValues)
        {
            var parts = new List<string>();
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                object v = nameValues[i + 1];
                string value = v is IEnumerable<string> list ? "[" + string.Join(",", ConvertAll(list)) + "]" : Str((string)v);
                parts.Add(Str((string)nameValues[i]) + ":" + value);
            }
            return "{" + string.Join(",", parts) + "}";
        }

        static IEnumerable<string> ConvertAll(IEnumerable<string> list) { foreach (var s in list) yield return Str(s); }

        /// <summary>Parses a JSON object into a [DataContract] type; null when the body is not such an object.</summary>
        public static T Parse<T>(byte[] body) where T : class
        {
            try
            {
                string text = Encoding.UTF8.GetString(body).Trim();
                if (!text.StartsWith("{")) return null;
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
            }
            catch { return null; }
        }
    }
}
