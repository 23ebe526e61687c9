/*
 * Coordinates an HTTP download for a session manager. Invoke runs attempts with retries, and
 * BeginInvoke with EndInvoke runs it asynchronously with at most one outstanding call. Each
 * attempt is handed to RequestInternalHelper, which calls back into the protected members here for
 * cancel, shutdown and timeout checks, progress events, byte statistics and handing over the
 * in-memory result. The last error message and the downloaded bytes are read afterwards.
 */
using System;
using System.Threading;
using System.IO;
using Lorriro.Threading;
using SymeLio.Internal;
using log4net;

namespace SymeLio.Internal
{
	internal partial class HttpDownload : IHttpDownload
	{
		public event EventHandler<HttpProgressEventArgs> ProgressChanged;

		/// <summary>
		/// Stored by Invoke so that NotCanceled, called from the helper's polling loops, sees the
		/// current call's token.
		/// </summary>
		private CancellationToken _cancelToken = CancellationToken.None;

		public HttpDownload(HttpSessionManager mgr, HttpStrategyConfiguration strategy)
		{
			_manager = mgr;
			_strategy = strategy;
			_logger = LogManager.GetLogger("SymeLio");
		}

		/// <summary>
		/// Makes at most MaximumAutoRetries + 1 attempts and stops at the first success
		/// or on cancel or shutdown. _errorMessage keeps the last attempt's message, which is null
		/// after a success.
		/// </summary>
		public bool Invoke(string url, string temp_file, CancellationToken cancel_token)
		{
			var succeeded = false;
			
			_cancelToken = cancel_token;

			for (var i = 0; i <= _strategy.MaximumAutoRetries; ++i) {
				if (! NotCanceled(out _errorMessage))
					break;
					
				if (! NotShutingdown(out _errorMessage))
					break;

				// A new helper per attempt starts with empty counters. With partial content
				// allowed, a retry reopens the file in append mode and resumes after the bytes
				// already written.
				var helper = new RequestInternalHelper(this);
				if (helper.RequestInternal(url, temp_file, out _errorMessage)) {
					succeeded = true;
					break;
				}
			}

			return succeeded;
		}
		
		public IAsyncResult BeginInvoke(string url, string temp_file, CancellationToken cancel_token, AsyncCallback callback, object state)
		{
			// The compare-exchange installs the delegate only if the field still holds the value
			// read here, so two racing BeginInvoke calls cannot both start.
			var pending = _asyncDelegate;
			if (pending != null)
				throw new InvalidOperationException("You can't call BeginInvoke with an pending EndInvoke doesn't called.");

			var invoke = new InvokeDelegate(Invoke);
			if (Interlocked.CompareExchange(ref _asyncDelegate, invoke, pending) != pending)
				throw new InvalidOperationException("You can't call BeginInvoke multi-times in multi-threads.");
			return invoke.BeginInvoke(url, temp_file, cancel_token, callback, state);
		}

		public bool EndInvoke(IAsyncResult ar)
		{
			var pending = _asyncDelegate;
			if (pending == null)
				throw new InvalidOperationException("You must call EndInvoke after BeginInvoke called.");

			// Clearing the field atomically lets exactly one EndInvoke proceed and allows the next
			// BeginInvoke.
			if (Interlocked.CompareExchange(ref _asyncDelegate, null, pending) != pending)
				throw new InvalidOperationException("You can't call EndInvoke multi-times in multi-threads.");
			return pending.EndInvoke(ar);
		}

		public string GetLastErrorMessage()
		{
			return _errorMessage;
		}

		/// <summary>
		/// Returns null for file downloads or an empty body. Position is the number of bytes
		/// written, and GetBuffer may return a larger array, so only that many bytes are copied.
		/// </summary>
		public byte[] GetDownloadedData()
		{
			if (_memoryDownloadBuffer != null) {
				var dataLen = (int)_memoryDownloadBuffer.Position;
				if (dataLen != 0) {
					var data = new byte[dataLen];
					Array.Copy(_memoryDownloadBuffer.GetBuffer(), data, dataLen);
					return data;
				}
			}
			return null;
		}

		/// <summary>
		/// Raised on the thread running Invoke. Copying the handler first avoids a race with
		/// unsubscription.
		/// </summary>
		protected void OnProgressChanged(HttpProgressEventArgs e)
		{
			var handler = ProgressChanged;
			if (handler != null) {
				handler(this, e);
			}
		}

		protected HttpStrategyConfiguration Strategy { get { return _strategy; } }

		protected void IncrementHttpReceivedBytes(int elapsedMilliseconds, int readed)
		{
			if (_manager != null)
				_manager.IncHttpReceivedBytes(elapsedMilliseconds, readed);
		}

		protected void SetMemoryDownloadBuffer(MemoryStream ms)
		{
			_memoryDownloadBuffer = ms;
		}

		protected bool NotShutingdown(out string errorMessage)
		{
			if (_manager.IsShutingdown) {
				errorMessage = "Manager Shutingdown";
				return false;
			}
			errorMessage = null;
			return true;
		}

		protected bool NotCanceled(out string errorMessage)
		{
			if (_cancelToken != CancellationToken.None) {
				if (_cancelToken.IsCancellationRequested) {
					errorMessage = "User Canceled";
					return false;
				}
			}
			errorMessage = null;
			return true;
		}

		/// <summary>
		/// Compares PerformanceCounter.Get1 with the timeout passed in. The counter checked here is
		/// the one set by Set1 before BeginGetResponse and before each BeginRead.
		/// </summary>
		protected bool NotTimeout(int timeout, out string errorMessage)
		{
			if (PerformanceCounter.Get1() > timeout) {
				errorMessage = "Timeout";
				return false;
			}
			errorMessage = null;
			return true;
		}
	}
}
