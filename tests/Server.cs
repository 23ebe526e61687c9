/*
 * Runs one HttpListener for the whole test assembly, started in the static constructor on a free
 * loopback port. One background thread accepts requests and a new background thread answers each
 * one. Answer counts each path in _hits under a lock and builds the reply, while Strategy and
 * Config assemble the XML that Configurator.Config reads. The assembly attribute runs tests one at
 * a time, so the shared configuration and hit counts are never changed by two tests at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SymeLio.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 that answers the tests: /file (with Range, which ?norange ignores,
    /// and chunked with no length for ?chunked), /slow?ms=N (the file after a wait), /echo (method,
    /// body, User-Agent and Referer, chunked), /status (500); Hits counts the requests to a path.
    /// Config builds the XML settings documents.
    /// </summary>
    static class Server
    {
        /// <summary>
        /// Holds the 5000 bytes that the static constructor fills.
        /// </summary>
        public static readonly byte[] Body = new byte[5000];
        public static readonly string Url;
        private static readonly HttpListener _listener = new HttpListener();
        private static readonly Dictionary<string, int> _hits = new Dictionary<string, int>();

        static Server()
        {
            // The pattern gives each offset a value that depends on its position. For example,
            // byte 1000 is 7000 % 251 = 223, so a wrongly placed range fails the comparison.
            for (int i = 0; i < Body.Length; i++)
                Body[i] = (byte)(i * 7 % 251);

            // Port 0 lets the system pick a free port. The probe is stopped so that HttpListener
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The accept loop never ends, and because it is a background thread it does not keep
            // the test process alive.
            new Thread(() => {
                while (true) {
                    var context = _listener.GetContext();
                    // Each request gets its own thread, so a /slow wait does not hold up other
                    // requests.
                    new Thread(() => Answer(context)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public static int Hits(string path)
        {
            // The lock is needed because the Answer threads update the counts concurrently.
            lock (_hits) {
                int n;
                return _hits.TryGetValue(path, out n) ? n : 0;
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var path = request.Url.AbsolutePath;
            // Hits takes the same lock again on this thread, which Monitor allows.
            lock (_hits)
                _hits[path] = Hits(path) + 1;
            try {
                byte[] output = Body;
                response.ContentType = "application/octet-stream";
                // Any ?chunked key switches to chunked transfer, which then has no Content-Length.
                response.SendChunked = request.QueryString["chunked"] != null;
                if (path == "/echo") {
                    var body = new StreamReader(request.InputStream).ReadToEnd();
                    output = Encoding.UTF8.GetBytes(request.HttpMethod + "|" + body + "|" + request.UserAgent + "|" + request.Headers["Referer"]);
                    response.ContentType = "text/plain; charset=utf-8";
                    response.SendChunked = true;
                } else if (path == "/status") {
                    // The reply is a 500 status, but it still carries Body.
                    response.StatusCode = (int)HttpStatusCode.InternalServerError;
                } else if (path == "/slow") {
                    Thread.Sleep(int.Parse(request.QueryString["ms"]));
                }

                // With ?norange the Range header is ignored, so the full body goes out with status
                // 200.
                var range = request.QueryString["norange"] == null ? request.Headers["Range"] : null;
                if (range != null) {
                    // Only the "bytes=N-" form is parsed. For example, "bytes=1000-" gives
                    // Content-Range "bytes 1000-4999/5000" and 4000 bytes of output.
                    int from = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                    response.StatusCode = (int)HttpStatusCode.PartialContent;
                    response.AddHeader("Content-Range", "bytes " + from + "-" + (Body.Length - 1) + "/" + Body.Length);
                    output = new byte[Body.Length - from];
                    Array.Copy(Body, from, output, 0, output.Length);
                }
                // Content-Length is set only for replies that are not chunked.
                if (!response.SendChunked)
                    response.ContentLength64 = output.Length;
                response.OutputStream.Write(output, 0, output.Length);
                response.Close();
            } catch (Exception) {
                // The client went away, as a cancelled or timed out call does.
            }
        }

        /// <summary>
        /// Builds one HttpStrategy element with a fixed 10 ms Interval, one redirect, and the
        /// Referer and UserAgent values that /echo reflects.
        /// </summary>
        public static string Strategy(string name, string method, int timeout, int retries, bool partial, string pattern)
        {
            return "<HttpStrategy name='" + name + "'><Method>" + method + "</Method><Timeout>" + timeout + "</Timeout>"
                + "<Interval>10</Interval><AllowPartialContent>" + (partial ? "true" : "false") + "</AllowPartialContent>"
                + "<MaximumAutomaticRedirections>1</MaximumAutomaticRedirections><MaximumAutoRetries>" + retries + "</MaximumAutoRetries>"
                + "<Referer>http://strategy/</Referer><UserAgent>StrategyAgent</UserAgent>"
                + "<ExpectContentTypes><ContentTypePattern>" + pattern + "</ContentTypePattern></ExpectContentTypes></HttpStrategy>";
        }

        public static XmlDocument Config(params string[] strategies)
        {
            var doc = new XmlDocument();
            // The connection limit of 10 is the value ConfiguratorTests expects to get back after
            // it sets 7.
            doc.LoadXml("<HttpConfig><DefaultConnectionLimit>10</DefaultConnectionLimit>" + string.Concat(strategies) + "</HttpConfig>");
            return doc;
        }

        /// <summary>
        /// Loads the strategies and hands back the shared manager.
        /// </summary>
        public static IHttpSessionManager Configure(params string[] strategies)
        {
            // The assertion fails the calling test if the document is rejected.
            Assert.True(Configurator.Config(Config(strategies)));
            return Configurator.GetManager();
        }
    }
}
