/*
 * Exercises the HTTP layer of the bridge rather than model content: the token check, routing and
 * method errors, checks on POST bodies, the request log, and staying up under concurrent or
 * aborted connections. ServerTests shares one host through the class fixture, while
 * NoDocumentTests starts a host with no model path to see how routes answer with no document open.
 * Several tests use their own HttpClient or a raw TcpClient so that headers and connection
 * behaviour differ from the fixture's client, which always sends the token.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Ixrorix.Bridge.Tests
{
    public class ServerTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture _host;

        public ServerTests(HostFixture host)
        {
            _host = host;
        }

        [Fact]
        public void HealthAnswersWithoutToken()
        {
            // A fresh client sends no token header, so a 200 here shows /health answers without
            // the token; the body also reports the listening port.
            using var anonymous = new HttpClient();
            var (status, body) = HostFixture.Read(anonymous.GetAsync(HostFixture.Url("/health")).Result);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("ok", (string)body["status"]);
            Assert.Equal(8775, (int)body["port"]);
        }

        [Fact]
        public void RoutesNeedTheTokenFromTheTokenFile()
        {
            using var client = new HttpClient();
            // With no header at all the request is refused with 401 before any wrong value is
            // tried.
            Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync(HostFixture.Url("/model/info")).Result.StatusCode);

            client.DefaultRequestHeaders.Add("X-Ixrorix-Token", "not-the-token");
            var (status, body) = HostFixture.Read(client.GetAsync(HostFixture.Url("/model/info")).Result);
            Assert.Equal(HttpStatusCode.Unauthorized, status);
            Assert.Equal("unauthorized", (string)body["code"]);

            // The wrong value must be removed first; otherwise Add would send both values under
            // the one header name.
            client.DefaultRequestHeaders.Remove("X-Ixrorix-Token");
            // The token is read straight from the token file in the data folder, so the 200 shows
            // the server checks against that file's content.
            client.DefaultRequestHeaders.Add("X-Ixrorix-Token", File.ReadAllText(Path.Combine(HostFixture.DataFolder, "bridge-token.txt")));
            Assert.Equal(HttpStatusCode.OK, client.GetAsync(HostFixture.Url("/model/info")).Result.StatusCode);
        }

        [Fact]
        public void UnknownPathAndWrongMethodAreRefused()
        {
            var (status, body) = _host.Get("/model/nothing");
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.Equal("Unknown path: /model/nothing", (string)body["error"]);

            // Sent with the fixture's client, so the token is valid and only the method is wrong;
            // DELETE and POST on a GET route both answer 405.
            var delete = _host.Client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, HostFixture.Url("/model/info"))).Result;
            Assert.Equal(HttpStatusCode.MethodNotAllowed, delete.StatusCode);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, _host.Post("/model/info", new { }).Status);
        }

        [Fact]
        public void PostBodiesMustBeJsonObjects()
        {
            // A valid JSON body labelled text/plain still fails with 415, so the content type is
            // checked on its own.
            var text = HostFixture.Read(_host.Client.PostAsync(HostFixture.Url("/views/rename"), new StringContent("{}", Encoding.UTF8, "text/plain")).Result);
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, text.Status);
            Assert.Equal("unsupported_media_type", (string)text.Body["code"]);

            var malformed = HostFixture.Read(_host.Client.PostAsync(HostFixture.Url("/views/rename"), new StringContent("{\"view_id\":", Encoding.UTF8, "application/json")).Result);
            Assert.Equal(HttpStatusCode.BadRequest, malformed.Status);
            Assert.Equal("invalid_json", (string)malformed.Body["code"]);

            // Well-formed JSON that is not an object, here an array, is also refused with 400.
            var array = HostFixture.Read(_host.Client.PostAsync(HostFixture.Url("/views/rename"), new StringContent("[1]", Encoding.UTF8, "application/json")).Result);
            Assert.Equal(HttpStatusCode.BadRequest, array.Status);

            // The Excel route checks its body itself and answers with an error field alone.
            var excel = HostFixture.Read(_host.Client.PostAsync(HostFixture.Url("/schedule/export-excel"), new StringContent("{}", Encoding.UTF8, "text/plain")).Result);
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, excel.Status);
            // Assert.Null passes because the body has no code member, which the indexer returns as
            // null.
            Assert.Null(excel.Body["code"]);
        }

        [Fact]
        public void EachRequestAppendsALogLine()
        {
            string log = Path.Combine(HostFixture.DataFolder, "logs", "bridge.log");
            // A unique unknown path makes the log line this request's own; the request answers
            // 404, which the log records.
            string marker = "/model/levels-" + Guid.NewGuid().ToString("N");
            _host.Get(marker);
            // The line is written after the answer is sent.
            string line = null;
            // Polls for at most about two seconds, 100 reads 20 ms apart; if the line never
            // appears it stays null and the Split below fails the test.
            for (int i = 0; i < 100 && line == null; i++, Thread.Sleep(20))
                line = File.ReadAllLines(log).FirstOrDefault(l => l.Contains(marker));
            string[] fields = line.Split('\t');
            // Fields are tab-separated: a timestamp first, then method, path and status.
            Assert.Equal(new[] { "GET", marker, "404" }, fields.Skip(1).Take(3));
            Assert.True(DateTime.Parse(fields[0]) > DateTime.UtcNow.AddMinutes(-1));
        }

        [Fact]
        public void TwoRequestsAtOnceAreBothServed()
        {
            // Both requests are started before either result is awaited, so a query and a UI
            // action are in flight at the same time.
            var started = DateTime.UtcNow;
            var query = _host.Client.GetAsync(HostFixture.Url("/model/levels"));
            var ui = _host.Client.PostAsync(HostFixture.Url("/ui/select-elements"), new StringContent("{\"element_ids\":[500]}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, query.Result.StatusCode);
            Assert.Equal(HttpStatusCode.OK, ui.Result.StatusCode);
            // The five-second bound turns one request stuck behind the other into a failure.
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void AClientThatHangsUpDoesNotStopTheService()
        {
            // Each client resets its connection before the answer comes back from Revit's thread.
            for (int i = 0; i < 3; i++)
            {
                // A linger time of zero makes disposing the client reset the connection at once
                // instead of closing it cleanly; the raw request carries the token so it passes
                // the token check.
                using var client = new TcpClient("localhost", 8775) { LingerState = new LingerOption(true, 0) };
                client.GetStream().Write(Encoding.ASCII.GetBytes("GET /model/levels HTTP/1.1\r\nHost: localhost\r\nX-Ixrorix-Token: " + HostFixture.Token + "\r\n\r\n"));
            }
            // Gives the host time to meet the reset connections before a normal request checks
            // that it still answers.
            Thread.Sleep(200);
            Assert.Equal(HttpStatusCode.OK, _host.Get("/model/levels").Status);
        }
    }

    public class NoDocumentTests
    {
        [Fact]
        public void QueriesAnswerNoDocumentWithNoModelOpen()
        {
            // A null model path starts the host with no document open.
            using var host = new HostFixture(null);
            var (status, body) = host.Get("/model/levels");
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.Equal("no_document", (string)body["code"]);

            var ui = host.Post("/ui/select-elements", new { element_ids = new[] { 500 } });
            // A UI action with no document answers 400 where a query answers 404, both with code
            // no_document.
            Assert.Equal(HttpStatusCode.BadRequest, ui.Status);
            Assert.Equal("no_document", (string)ui.Body["code"]);
        }
    }
}
