/*
 * Runs the HTTP server end to end over real loopback requests. For each test, the field
 * initializer resets config, history and stub printer files through Stand.Fresh. The constructor
 * then assigns a free port and starts a server on it, and Dispose stops it. Send adds the token
 * and Origin headers only when they are given and blocks on the response; Field reads one key from
 * the JSON body. The tests check status codes, CORS headers, the bytes that reached a queue, and
 * the exact PrintHistory entries that each request leaves behind.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace BridaVia.Tests
{
    public class HttpServerTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the reset happens before the port
        /// is set and the server is built from this config.
        /// </summary>
        private readonly Config _config = Stand.Fresh();
        private readonly HttpServer _server;
        private readonly HttpClient _client = new HttpClient();

        public HttpServerTests()
        {
            _config.Port = Stand.FreePort();
            _server = new HttpServer(_config);
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
            _client.Dispose();
        }

        private HttpResponseMessage Send(HttpMethod method, string path, string token, byte[] body = null, string origin = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, "http://localhost:" + _config.Port + path);
            if (token != null) request.Headers.Add("X-Token", token);
            if (origin != null) request.Headers.Add("Origin", origin);
            if (body != null) request.Content = new ByteArrayContent(body);
            // Blocks on Result so the tests stay synchronous.
            return _client.SendAsync(request).Result;
        }

        private static string Field(HttpResponseMessage response, string key)
        {
            return Json.Parse(response.Content.ReadAsStringAsync().Result)[key];
        }

        [Fact]
        public void PageWithTheTokenPrintsCopiesOfALabel()
        {
            byte[] zpl = Encoding.ASCII.GetBytes("^XA^FDz HTTP^FS^XZ");

            // The job name is percent-encoded UTF-8 and is expected back decoded in the history
            // entry. copies=3 should produce three concatenated copies of the body.
            HttpResponseMessage response = Send(HttpMethod.Post, "/print?type=zpl&copies=3&job=Zam%C3%B3wienie%209",
                                                _config.Token, zpl, "https://sklep.example.com");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // No printer parameter was sent, so the reply names the stand's default queue.
            Assert.Equal(Stand.Label, Field(response, "printer"));
            Assert.Equal("https://sklep.example.com", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal(zpl.Concat(zpl).Concat(zpl).ToArray(), Stand.Printed(Stand.Label));
            HistoryEntry entry = Stand.Last();
            Assert.Equal(HistoryEntry.StatusOk, entry.Status);
            // History keeps only the host of the Origin header, without the scheme.
            Assert.Equal("sklep.example.com", entry.Origin);
            Assert.Equal("Zamówienie 9", entry.Name);
        }

        [Fact]
        public void WrongOrMissingTokenIsRejectedOnce()
        {
            // Two unauthorized requests must give exactly two Rejected entries. A bad token and a
            // missing token are treated alike.
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Post, "/print?type=zpl", "zly", new byte[] { 1 }).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "/status", null).StatusCode);

            Assert.Equal(new[] { HistoryEntry.StatusRejected, HistoryEntry.StatusRejected },
                         PrintHistory.Snapshot().Select(e => e.Status));
            // The type is still taken from the query and upper-cased, even though the request was
            // refused.
            Assert.Equal("ZPL", PrintHistory.Snapshot()[0].Type);
            // With no Origin header, the entry records the caller's loopback address.
            Assert.Equal("127.0.0.1", PrintHistory.Snapshot()[0].Origin);
            Assert.Empty(Stand.Printed(Stand.Label));
        }

        [Fact]
        public void RequestsRefusedBeforePrintingAreLoggedOnce()
        {
            // Four refusals: an empty body, an unknown type, HTML sent as a PDF, and a printer
            // that does not exist.
            HttpResponseMessage empty = Send(HttpMethod.Post, "/print?type=zpl", _config.Token, new byte[0]);
            HttpResponseMessage badType = Send(HttpMethod.Post, "/print?type=xyz", _config.Token, new byte[] { 65 });
            HttpResponseMessage notPdf = Send(HttpMethod.Post, "/print?type=pdf", _config.Token, Encoding.ASCII.GetBytes("<html>"));
            HttpResponseMessage badPrinter = Send(HttpMethod.Post, "/print?type=raw&printer=Brak", _config.Token, new byte[] { 65 });

            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, badType.StatusCode);
            // The error quotes the start of the body, so the caller can see what was sent instead
            // of a PDF.
            Assert.Contains("<html>", Field(notPdf, "error"));
            Assert.Contains("Brak", Field(badPrinter, "error"));
            // Each refusal logs exactly one error entry, in request order, with the type
            // upper-cased from the query.
            Assert.Equal(new[] { "ZPL", "XYZ", "PDF", "RAW" }, PrintHistory.Snapshot().Select(e => e.Type));
            Assert.All(PrintHistory.Snapshot(), e => Assert.Equal(HistoryEntry.StatusError, e.Status));
        }

        [Fact]
        public void StatusPreflightAndUnknownPath()
        {
            Assert.Equal("1.0.0", Field(Send(HttpMethod.Get, "/status", _config.Token), "version"));
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "/inne", _config.Token).StatusCode);

            // A preflight with no token must still succeed, echo the origin, and list the token
            // header and POST.
            HttpResponseMessage preflight = Send(HttpMethod.Options, "/print", null, null, "https://sklep.example.com");
            Assert.True(preflight.IsSuccessStatusCode);
            Assert.Equal("https://sklep.example.com", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Contains("X-Token", preflight.Headers.GetValues("Access-Control-Allow-Headers").Single());
            Assert.Contains("POST", preflight.Headers.GetValues("Access-Control-Allow-Methods").Single());
            // Neither the preflight nor the status and not-found requests above add a history
            // entry.
            Assert.Empty(PrintHistory.Snapshot());
        }

        [Fact]
        public void StartThrowsOnABusyPortAndWorksAgainAfterStop()
        {
            // Uses a separate config and port so the blocking listener does not clash with this
            // test's own server.
            Config other = new Config { Port = Stand.FreePort(), Token = "t" };
            TcpListener busy = new TcpListener(IPAddress.Loopback, other.Port);
            busy.Start();
            try { Assert.ThrowsAny<Exception>(() => new HttpServer(other).Start()); }
            finally { busy.Stop(); }

            // Stopping and starting the same instance must bind the port again and serve requests.
            _server.Stop();
            _server.Start();
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "/status", _config.Token).StatusCode);
        }
    }
}
