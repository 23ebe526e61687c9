/*
 * Sends requests to /echo, whose reply shows the method, body, User-Agent and Referer. The tests
 * check the NoPostThenGet method choice, overrides set with SetHeader, the rule that only one call
 * may be pending, and failures that return null with a reason.
 */
using System;
using System.Text;
using Xunit;

namespace SymeLio.Tests
{
    public class WebServiceTests
    {
        private static readonly byte[] Hello = Encoding.UTF8.GetBytes("hello");

        private static IHttpService Create()
        {
            // "text" matches /echo's text/plain reply, and NoPostThenGet picks the method from the
            // body.
            return Server.Configure(Server.Strategy("service", "NoPostThenGet", 5000, 0, false, "text")).CreateWebService("service");
        }

        private static string Text(byte[] data)
        {
            // A null reply stays null, so a failure shows up as a mismatch in Assert.Equal.
            return data == null ? null : Encoding.UTF8.GetString(data);
        }

        [Fact]
        public void NoPostThenGetPostsOnlyABody()
        {
            var service = Create();
            Assert.Equal("POST|hello|StrategyAgent|http://strategy/", Text(service.Invoke(Server.Url + "echo", Hello)));
            // A non-empty body is posted, while an empty array is sent as a GET with no body.
            Assert.Equal("GET||StrategyAgent|http://strategy/", Text(service.Invoke(Server.Url + "echo", new byte[0])));
        }

        [Fact]
        public void HeadersOverrideTheStrategy()
        {
            var service = Create();
            service.SetHeader("Method", "PUT");
            service.SetHeader("UserAgent", "Caller");
            service.SetHeader("Referer", "http://caller/");
            Assert.Equal("PUT|hello|Caller|http://caller/", Text(service.Invoke(Server.Url + "echo", Hello)));

            // Setting null removes the Method override, so a null body falls back to GET while the
            // User-Agent and Referer overrides stay in place.
            service.SetHeader("Method", null);
            Assert.Null(service.GetHeader("Method"));
            Assert.Equal("GET||Caller|http://caller/", Text(service.Invoke(Server.Url + "echo", null)));
        }

        [Fact]
        public void CallsAsynchronouslyOneAtATime()
        {
            var service = Create();
            var ar = service.BeginInvoke(Server.Url + "echo", Hello, null, null);
            Assert.Throws<InvalidOperationException>(() => service.BeginInvoke(Server.Url + "echo", Hello, null, null));
            Assert.Equal("POST|hello|StrategyAgent|http://strategy/", Text(service.EndInvoke(ar)));
        }

        [Fact]
        public void FailuresReturnNullWithTheReason()
        {
            // Uses a 1000 ms timeout and two retries, and "text" rejects application/octet-stream.
            var manager = Server.Configure(Server.Strategy("strict", "Get", 1000, 2, false, "text"));
            // Asking for an unconfigured strategy must throw.
            Assert.Throws<InvalidOperationException>(() => manager.CreateWebService("missing"));
            var service = manager.CreateWebService("strict");

            int hits = Server.Hits("/status");
            Assert.Null(service.Invoke(Server.Url + "status", null));
            Assert.Contains("500", service.GetLastErrorMessage());
            Assert.Equal(hits + 3, Server.Hits("/status"));

            Assert.Null(service.Invoke(Server.Url + "file", null));
            Assert.Equal("ContentType not allowed: application/octet-stream", service.GetLastErrorMessage());

            // The server waits 3000 ms, which is longer than the 1000 ms timeout.
            Assert.Null(service.Invoke(Server.Url + "slow?ms=3000", null));
            // Mono also applies the request's own Timeout to BeginGetResponse, so its WebException
            // can come before the poll loop's "Timeout".
            Assert.Matches("^Timeout$|^WebException - The operation has timed out", service.GetLastErrorMessage());
        }
    }
}
