/*
 * Runs one HTTP download attempt, streaming the response body either to a file or to an in-memory
 * buffer. RequestInternal follows a fixed sequence: it builds the request from the strategy, then
 * opens the output, adding a Range header when resuming a file. It then waits for the response,
 * checks its status and content type, and copies the body in 1024-byte chunks while reporting
 * progress. Each wait polls the owner's cancel, shutdown and timeout checks, and each failing step
 * releases what it opened through CleanupWithError and returns a message through an out parameter.
 * On success the memory stream, if any, is handed to the owning HttpDownload.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.IO;
using Lorriro.Threading;
using SymeLio.Internal;
using log4net;

namespace SymeLio.Internal
{
	internal partial class HttpDownload
	{
		private ILog _logger;

		private HttpStrategyConfiguration _strategy;
		private HttpSessionManager _manager;
		private string _errorMessage;

		/// <summary>
		/// Non-null from BeginInvoke until the matching EndInvoke, so only one asynchronous call
		/// can be outstanding.
		/// </summary>
		private InvokeDelegate _asyncDelegate;

		/// <summary>
		/// Memory stream of the last successful in-memory download. A successful file download sets
		/// it to null, and a failed attempt leaves it unchanged.
		/// </summary>
		private MemoryStream _memoryDownloadBuffer;

		/// <summary>
		/// Holds the state of a single attempt. Invoke creates a new one for each try, so the
		/// request, streams and progress counters never carry over between retries.
		/// </summary>
		private class RequestInternalHelper
		{
			private HttpDownload _httpDownload;

			private MemoryStream _outputMemoryStream;
			private FileStream _outputFileStream;

			private HttpWebRequest _httpWebRequest;
			private HttpWebResponse _httpWebResponse;

			/// <summary>
			/// Progress counters in bytes. When resuming, both start at the existing file length,
			/// and prog_total becomes -1 when the server sends no length.
			/// </summary>
			private Int64 prog_total;
			private Int64 prog_received;

			public RequestInternalHelper(HttpDownload download)
			{
				_httpDownload = download;
			}

			/// <summary>
			/// Closing an existing response releases its connection, and the pending request is
			/// aborted only when no response was received. Any memory stream is disposed, since a
			/// failed attempt hands no data to the owner.
			/// </summary>
			private void CleanupWithError()
			{
				if (_httpWebResponse != null) {
					_httpWebResponse.Close();
					_httpWebResponse = null;
					_httpWebRequest = null;
				} else if (_httpWebRequest != null) {
					_httpWebRequest.Abort();
					_httpWebRequest = null;
				}

				if (_outputFileStream != null) {
					_outputFileStream.Close();
					_outputFileStream = null;
				}

				if (_outputMemoryStream != null) {
					_outputMemoryStream.Dispose();
					_outputMemoryStream = null;
				}
			}

			/// <summary>
			/// The memory stream stays open here because RequestInternal hands it to the owner.
			/// </summary>
			private void CleanupWithSucceed()
			{
				if (_httpWebResponse != null) {
					_httpWebResponse.Close();
					_httpWebResponse = null;
					_httpWebRequest = null;
				} else if (_httpWebRequest != null) {
					_httpWebRequest.Abort();
					_httpWebRequest = null;
				}

				if (_outputFileStream != null) {
					_outputFileStream.Flush();
					_outputFileStream.Close();
					_outputFileStream = null;
				}
			}

			private void LogDebug(string info)
			{
				if (_httpDownload._logger != null)
					_httpDownload._logger.Debug(info);
			}

			/// <summary>
			/// Starts one asynchronous read and waits for it in slices of Strategy.Interval
			/// milliseconds, checking cancel, shutdown and timeout after each slice. This lets a
			/// stalled connection be abandoned without waiting for the read to finish. On false,
			/// readed is 0 and the caller's CleanupWithError closes the response.
			/// </summary>
			private bool AsyncReadWithStateCheck(Stream readStream, byte[] buffer, out int readed, out string errorMessage)
			{
				if (! _httpDownload.NotCanceled(out errorMessage)) {
					readed = 0;
					return false;
				}

				if (! _httpDownload.NotShutingdown(out errorMessage)) {
					readed = 0;
					return false;
				}

				IAsyncResult ar = readStream.BeginRead(buffer, 0, buffer.Length, null, null);
				PerformanceCounter.Set1();

				while (! ar.AsyncWaitHandle.WaitOne(_httpDownload.Strategy.Interval)) {
					if (! _httpDownload.NotCanceled(out errorMessage)) {
						readed = 0;
						return false;
					}

					if (! _httpDownload.NotShutingdown(out errorMessage)) {
						readed = 0;
						return false;
					}
					
					if (! _httpDownload.NotTimeout(_httpDownload.Strategy.Timeout, out errorMessage)) {
						readed = 0;
						return false;
					}
				}

				readed = readStream.EndRead(ar);
				errorMessage = null;
				return true;
			}

			/// <summary>
			/// Builds the request from the strategy. Only Post maps to POST, and every other method
			/// value gives GET. Strategy.Timeout is applied here and is also used by the polling
			/// loops.
			/// </summary>
			private bool CreateWebRequest(string requestUrl, out string errorMessage)
			{
				PerformanceCounter.Set();
				try {
					_httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUrl);
				} catch (Exception e) {
					errorMessage = e.GetType().Name + " - " + e.Message;
					return false;
				}

				if (_httpDownload.Strategy.Method == MethodConfiguration.Unknow) {
					_httpWebRequest.Method = "Get";
				} else if (_httpDownload.Strategy.Method == MethodConfiguration.Post) {
					_httpWebRequest.Method = "Post";
				} else {
					_httpWebRequest.Method = "Get";
				}

				_httpWebRequest.Timeout = _httpDownload.Strategy.Timeout;

				// A limit of zero or less disables redirects rather than being assigned, because
				// the property rejects values below one.
				if (_httpDownload.Strategy.MaximumAutomaticRedirections > 0) {
					_httpWebRequest.AllowAutoRedirect = true;
					_httpWebRequest.MaximumAutomaticRedirections = _httpDownload.Strategy.MaximumAutomaticRedirections;
				} else {
					_httpWebRequest.AllowAutoRedirect = false;
				}

				if (_httpDownload.Strategy.Referer != null)
					_httpWebRequest.Referer = _httpDownload.Strategy.Referer;

				if (_httpDownload.Strategy.UserAgent != null)
					_httpWebRequest.UserAgent = _httpDownload.Strategy.UserAgent;

				errorMessage = null;
				return true;
			}

			/// <summary>
			/// A null target selects an in-memory download. This must run after CreateWebRequest,
			/// because resuming adds a Range header to that request.
			/// </summary>
			private bool CreateOutputStream(string targetFile, out string errorMessage)
			{
				if (targetFile != null) {

					Int64 contentStartPosition = 0;

					try {
						if (_httpDownload.Strategy.AllowPartialContent) {
							_outputFileStream = new FileStream(targetFile, FileMode.Append, FileAccess.Write, FileShare.None);

							// Append mode places the position at the end of any existing file. For
							// example, 4000 bytes already on disk gives a Range from byte 4000,
							// and both counters start at 4000.
							contentStartPosition = _outputFileStream.Position;
							if (contentStartPosition > 0)
								_httpWebRequest.AddRange(contentStartPosition);

							prog_received += contentStartPosition;
							prog_total += contentStartPosition;
						} else {
							_outputFileStream = new FileStream(targetFile, FileMode.Create, FileAccess.Write, FileShare.None);
							contentStartPosition = 0;
						}
					} catch (Exception e) {
						errorMessage = e.GetType().Name + " - " + e.Message;
						CleanupWithError();
						return false;
					}
				} else {
					_outputMemoryStream = new MemoryStream();
				}

				errorMessage = null;
				return true;
			}

			/// <summary>
			/// Polls IsCompleted until the response arrives, and gives up on cancel, shutdown or
			/// timeout. Exceptions from EndGetResponse, including WebException for error statuses,
			/// are reported through the catch.
			/// </summary>
			private bool OpenResponse(out string errorMessage)
			{
				try {
					PerformanceCounter.Set1();
					IAsyncResult ar = _httpWebRequest.BeginGetResponse(null, null);

					while (! ar.IsCompleted) {
						if (! _httpDownload.NotCanceled(out errorMessage)) {
							CleanupWithError();
							return false;
						}

						if (! _httpDownload.NotShutingdown(out errorMessage)) {
							CleanupWithError();
							return false;
						}
						
						if (! _httpDownload.NotTimeout(_httpDownload.Strategy.Timeout, out errorMessage)) {
							CleanupWithError();
							return false;
						}
					}

					_httpWebResponse = _httpWebRequest.EndGetResponse(ar) as HttpWebResponse;
				} catch (Exception e) {
					errorMessage = e.GetType().Name + " - " + e.Message;
					CleanupWithError();
					return false;
				}

				// Accepts 200, and accepts 206 only when the strategy allows partial content. Any
				// other status fails the attempt.
				if (_httpWebResponse.StatusCode != HttpStatusCode.OK) {
					if (_httpWebResponse.StatusCode == HttpStatusCode.PartialContent) {
						if (! _httpDownload.Strategy.AllowPartialContent) {
							errorMessage = "PartialContent not allowed";
							CleanupWithError();
							return false;
						}
					} else {
						errorMessage = "Not expect http status code " + _httpWebResponse.StatusCode.ToString();
						CleanupWithError();
						return false;
					}
				}

				// The content type must match at least one expected pattern, so an empty pattern
				// set rejects every response.
				var isContentTypeAllowed = false;
				IEnumerator<ContentTypePattern> patterns = _httpDownload.Strategy.ExpectContentTypes;
				while (patterns.MoveNext()) {
					if (patterns.Current.IsContentTypeAllowed(_httpWebResponse.ContentType)) {
						isContentTypeAllowed = true;
						break;
					}
				}

				if (! isContentTypeAllowed) {
					errorMessage = "ContentType not allowed: " + _httpWebResponse.ContentType;
					CleanupWithError();
					return false;
				}

				// A server that ignores the Range answers 200 with the whole body, so a resumed
				// file is written again from its start.
				if (_httpWebResponse.StatusCode == HttpStatusCode.OK && prog_received > 0) {
					var fileName = _outputFileStream.Name;
					_outputFileStream.Close();
					_outputFileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
					prog_received = 0;
					prog_total = 0;
				}

				errorMessage = null;
				return true;
			}

			/// <summary>
			/// Copies the body chunk by chunk into whichever output stream is open. After each
			/// chunk it updates the manager's byte statistics and raises ProgressChanged.
			/// </summary>
			private bool ReadDataToOutputStream(out string errorMessage)
			{
				LogDebug("HttpDownload begin to loading data from web stream.");
				// ContentLength is -1 when unknown. prog_total is then -1, also for a resumed file,
				// and reading continues until a zero-length read.
				prog_total = _httpWebResponse.ContentLength < 0 ? -1 : prog_total + _httpWebResponse.ContentLength;
				byte[] buf = new byte[1024];

				Stream readStream = null;
				try {
					readStream = _httpWebResponse.GetResponseStream();

					while (true) {
						int readed = 0;
						if (! AsyncReadWithStateCheck(readStream, buf, out readed, out errorMessage)) {
							CleanupWithError();
							return false;
						}

						// A zero-length read means end of stream. That is normal when the length
						// is unknown or zero, but with a positive expected total it means the body
						// ended early, so the attempt fails.
						if (readed <= 0) {
							if (prog_total <= 0)
								break;
							errorMessage = "AsyncReadWithStateCheck return true, but readed is <= 0";
							CleanupWithError();
							return false;
						}

						if (_outputFileStream != null)
							_outputFileStream.Write(buf, 0, readed);
						if (_outputMemoryStream != null)
							_outputMemoryStream.Write(buf, 0, readed);

						// Get is read before Set, so each chunk is paired with the count since the
						// previous Set, which is first made in CreateWebRequest.
						Int32 elapsedMilliseconds = PerformanceCounter.Get(); PerformanceCounter.Set();
						_httpDownload.IncrementHttpReceivedBytes(elapsedMilliseconds, readed);

						prog_received += readed;
						_httpDownload.OnProgressChanged(new HttpProgressEventArgs(prog_total, prog_received));

						// With a known length the loop stops as soon as the expected total
						// arrives. For example, resuming at 4000 with a 206 of ContentLength 6000
						// gives prog_total 10000, so reading stops when prog_received reaches
						// 10000.
						if (prog_total > 0 && prog_received >= prog_total) break;
					}

					// Leaves the memory stream positioned at its end, and GetDownloadedData uses
					// that position as the data length.
					CleanupWithSucceed();
					errorMessage = null;
					return true;
				} catch (Exception e) {
					errorMessage = e.GetType().Name + " - " + e.Message;
					CleanupWithError();
					return false;
				}
			}

			/// <summary>
			/// Returns false with a message at the first failing step. Each step cleans up what it
			/// opened, so nothing needs releasing here. The request is created before the output
			/// stream because CreateOutputStream may add a Range header to it.
			/// </summary>
			public bool RequestInternal(string url, string target_file, out string errorMessage)
			{
				prog_total = 0;
				prog_received = 0;

				if (! _httpDownload.NotShutingdown(out errorMessage))
					return false;

				if (! _httpDownload.NotCanceled(out errorMessage))
					return false;

				if (! CreateWebRequest(url, out errorMessage))
					return false;

				if (! CreateOutputStream(target_file, out errorMessage))
					return false;

				if (! OpenResponse(out errorMessage))
					return false;

				// Checked again after the possibly long wait for the response, before any body is
				// read.
				if (! _httpDownload.NotShutingdown(out errorMessage)) {
					CleanupWithError();
					return false;
				}

				if (! _httpDownload.NotCanceled(out errorMessage)) {
					CleanupWithError();
					return false;
				}

				if (! ReadDataToOutputStream(out errorMessage))
					return false;

				// For a file download this passes null, which clears any buffer from an earlier
				// in-memory download.
				_httpDownload.SetMemoryDownloadBuffer(_outputMemoryStream);
				errorMessage = null;
				return true;
			}
		}
	}
}
