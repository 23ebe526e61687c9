/*
 * Exercises IHttpDownload against the local Server. It covers writing to a file with progress,
 * resuming a partial file, the fallback when the reply has no length or ignores Range, keeping
 * data in memory, cancellation, the single pending asynchronous call, and rejection by status and
 * content type after retries. Each test first loads its own strategy through Server.Configure.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using Xunit;

namespace SymeLio.Tests
{
    public class DownloadTests
    {
        private static IHttpDownload Create(bool partial)
        {
            // Uses a 5000 ms timeout and no retries, and "octet-stream" matches the server's
            // application/octet-stream reply.
            return Server.Configure(Server.Strategy("download", "Get", 5000, 0, partial, "octet-stream")).CreateDownload("download");
        }

        [Fact]
        public void DownloadsToFileWithProgress()
        {
            var download = Create(false);
            var percents = new List<int>();
            download.ProgressChanged += (sender, e) => percents.Add(e.Percent);
            var file = Path.GetTempFileName();
            try {
                Assert.True(download.Invoke(Server.Url + "file", file, CancellationToken.None), download.GetLastErrorMessage());
                Assert.Equal(Server.Body, File.ReadAllBytes(file));
                // More than one event shows that progress is reported during the transfer, and the
                // last report must be 100.
                Assert.True(percents.Count > 1);
                Assert.Equal(100, percents[percents.Count - 1]);
            } finally {
                File.Delete(file);
            }
        }

        [Fact]
        public void ResumesPartialFileFromItsLength()
        {
            var download = Create(true);
            HttpProgressEventArgs first = null;
            download.ProgressChanged += (sender, e) => first = first ?? e;
            var file = Path.GetTempFileName();
            try {
                // The temp file starts empty, so it now holds exactly the first 1000 bytes of
                // Body.
                using (var stream = File.OpenWrite(file))
                    stream.Write(Server.Body, 0, 1000);
                Assert.True(download.Invoke(Server.Url + "file", file, CancellationToken.None), download.GetLastErrorMessage());
                Assert.Equal(Server.Body, File.ReadAllBytes(file));
                // The first report already gives the whole 5000-byte length, although the server
                // sends only bytes 1000 to 4999.
                Assert.Equal(Server.Body.Length, first.ContentLength);
                // The first received count should include the 1000 bytes already on disk plus
                // between 1 and 1024 new bytes.
                Assert.InRange(first.ReceivedLength, 1001, 2024);
            } finally {
                File.Delete(file);
            }
        }

        [Fact]
        public void ResumeWithoutLengthOrRangeGivesWholeFile()
        {
            var download = Create(true);
            var file = Path.GetTempFileName();
            try {
                // A chunked reply has no Content-Length, and ?norange makes the server answer 200
                // with the whole body. In both cases the file must end equal to Body, not 1000
                // bytes followed by Body.
                foreach (var query in new[] { "?chunked=1", "?norange=1" }) {
                    // File.Create truncates, resetting the file to 1000 bytes after the previous
                    // pass left 5000.
                    using (var stream = File.Create(file))
                        stream.Write(Server.Body, 0, 1000);
                    Assert.True(download.Invoke(Server.Url + "file" + query, file, CancellationToken.None), download.GetLastErrorMessage());
                    Assert.Equal(Server.Body, File.ReadAllBytes(file));
                }
            } finally {
                File.Delete(file);
            }
        }

        [Fact]
        public void DownloadsToMemory()
        {
            var download = Create(false);
            // A null path keeps the data in memory for GetDownloadedData.
            Assert.True(download.Invoke(Server.Url + "file", null, CancellationToken.None), download.GetLastErrorMessage());
            Assert.Equal(Server.Body, download.GetDownloadedData());
        }

        [Fact]
        public void CancelledTokenStopsDownload()
        {
            var download = Create(false);
            // The token fires after 200 ms while the server is still waiting 3000 ms.
            using (var cancel = new CancellationTokenSource(200)) {
                Assert.False(download.Invoke(Server.Url + "slow?ms=3000", null, cancel.Token));
                Assert.Equal("User Canceled", download.GetLastErrorMessage());
            }
        }

        [Fact]
        public void DownloadsAsynchronouslyOneAtATime()
        {
            var download = Create(false);
            var ar = download.BeginInvoke(Server.Url + "file", null, CancellationToken.None, null, null);
            // A second BeginInvoke while the first is pending must throw.
            Assert.Throws<InvalidOperationException>(() => download.BeginInvoke(Server.Url + "file", null, CancellationToken.None, null, null));
            Assert.True(download.EndInvoke(ar), download.GetLastErrorMessage());
            Assert.Equal(Server.Body, download.GetDownloadedData());
        }

        [Fact]
        public void RejectsStatusAndContentTypeAfterRetries()
        {
            var download = Server.Configure(Server.Strategy("strict", "Get", 5000, 2, false, "text")).CreateDownload("strict");
            int hits = Server.Hits("/status");
            Assert.False(download.Invoke(Server.Url + "status", null, CancellationToken.None));
            Assert.Contains("500", download.GetLastErrorMessage());
            // Two retries mean three requests to /status, the first try plus two more.
            Assert.Equal(hits + 3, Server.Hits("/status"));

            // /file succeeds with 200, but its type does not match the "text" pattern.
            Assert.False(download.Invoke(Server.Url + "file", null, CancellationToken.None));
            Assert.Equal("ContentType not allowed: application/octet-stream", download.GetLastErrorMessage());
        }
    }
}
