/*
 * Performs HTTP requests under one strategy, retrying failed attempts and polling every pending
 * asynchronous step so that a session shutdown or an elapsed timeout can abandon it. Invoke drives
 * RequestInternal, which builds the request, sends any body, checks the status and content type,
 * then reads the body in 1024-byte chunks, reporting each chunk to the session manager. Failures
 * are reported by a null result with a text left in _errorMessage for GetLastErrorMessage.
 * BeginInvoke and EndInvoke run Invoke through a delegate and allow one pending call per instance.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Net;
using System.IO;

using Lorriro.Threading;

namespace SymeLio.Internal
{
    internal class HttpWebService: IHttpService
    {
        private HttpStrategyConfiguration _strategy;
        private HttpSessionManager _manager;

        private delegate byte[] InvokeDelegate(string url, byte[] post_data);

        /// <summary>
        /// Holds the text of the latest failed attempt, or null after a successful one. It is
        /// shared by every call on this instance.
        /// </summary>
        private string _errorMessage;
        private int _currentIterationId;
        /// <summary>
        /// Non-null exactly while an asynchronous call is pending; BeginInvoke and EndInvoke swap
        /// it with Interlocked.CompareExchange.
        /// </summary>
        private InvokeDelegate _asyncDelegate = null;

        /// <summary>
        /// Per-instance overrides. RequestInternal consults only the Method, Referer and UserAgent
        /// keys.
        /// </summary>
        private Dictionary<string, string> _customHeaders;

        public HttpWebService(HttpSessionManager mgr, HttpStrategyConfiguration strategy)
        {
            _manager = mgr;
            _strategy = strategy;

            _customHeaders = new Dictionary<string, string>();
        }

        public string GetHeader(string header)
        {
            string val = null;
            if (_customHeaders.TryGetValue(header, out val))
            {
                return val;
            }

            return null;
        }

        /// <summary>
        /// A null or empty value deletes the override, so the strategy value applies again. Setting
        /// a header twice keeps the last value.
        /// </summary>
        public void SetHeader(string header, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                _customHeaders.Remove(header);
            }
            else
            {
                _customHeaders[header] = value;
            }
        }

        /// <summary>
        /// Makes one attempt, then up to MaximumAutoRetries more while the result is null and no
        /// shutdown is under way. With MaximumAutoRetries = 2, the counter runs 0, 1 and 2 for
        /// three attempts and stops at 3; with 0, only one attempt is made.
        /// </summary>
        public byte[] Invoke(string url, byte[] post_data)
        {
            _currentIterationId = 0;
            byte[] res = RequestInternal(url, post_data);

            _currentIterationId++;

            while (_currentIterationId <= _strategy.MaximumAutoRetries && res == null && !_manager.IsShutingdown)
            {
                res = RequestInternal(url, post_data);
                _currentIterationId++;
            }

            return res;
        }

        /// <summary>
        /// The compare-and-swap installs the delegate only while the field is still null. A second
        /// BeginInvoke before EndInvoke, or a racing one on another thread, therefore throws
        /// instead of starting a second call.
        /// </summary>
        public IAsyncResult BeginInvoke(string url, byte[] post_data, AsyncCallback callback, object state)
        {
            InvokeDelegate async = _asyncDelegate;
            if (async == null)
            {
                InvokeDelegate del = new InvokeDelegate(this.Invoke);

                if (Interlocked.CompareExchange(ref _asyncDelegate, del, async) == async)
                {
                    return del.BeginInvoke(url, post_data, callback, state);
                }
                else
                {
                    throw new InvalidOperationException("You can't call BeginInvoke multi-times in multi-threads.");
                }
            }
            else
            {
                throw new InvalidOperationException("You can't call BeginInvoke with an pending EndInvoke doesn't called.");
            }
        }

        /// <summary>
        /// Clears the pending delegate before completing, so BeginInvoke can be called again.
        /// EndInvoke without a pending call, or a second racing EndInvoke, throws.
        /// </summary>
        public byte[] EndInvoke(IAsyncResult ar)
        {
            InvokeDelegate async = _asyncDelegate;
            if (async != null)
            {

                if (Interlocked.CompareExchange(ref _asyncDelegate, null, async) == async)
                {
                    return async.EndInvoke(ar);
                }
                else
                {
                    throw new InvalidOperationException("You can't call EndInvoke multi-times in multi-threads.");
                }
            }
            else
            {
                throw new InvalidOperationException("You must call EndInvoke after BeginInvoke called.");
            }
        }

        public string GetLastErrorMessage()
        {
            return _errorMessage;
        }

        #region INTERNAL METHODS

        /// <summary>
        /// Makes one attempt and returns the body bytes, or null with _errorMessage set. Each
        /// network wait is split into polls, and between polls the shutdown flag is checked and
        /// PerformanceCounter.Get1 is compared with Timeout after Set1 has restarted it for that
        /// step.
        /// </summary>
        private byte[] RequestInternal(string url, byte[] post_data)
        {
            #region * INITIALIZE *

            long total_bytes = 0;
            long received_bytes = 0;

            HttpWebRequest req = null;

            if(_manager.IsShutingdown)
            {
                _errorMessage = "Shutingdown";
                return null;
            }

            PerformanceCounter.Set();

            try
            {
                req = (HttpWebRequest)WebRequest.Create(url);
            }
            catch(Exception exc)
            {
                _errorMessage = exc.GetType().Name + " - " + exc.Message;
                return null;
            }

            // A non-empty Method header overrides the strategy. NoPostThenGet picks Post when
            // post_data has at least one byte; null and an empty array both give Get.
            string method_header = GetHeader("Method");
            if(string.IsNullOrEmpty(method_header))
            {
                if(_strategy.Method == MethodConfiguration.Get)
                {
                    req.Method = "Get";
                }
                else if(_strategy.Method == MethodConfiguration.Post)
                {
                    req.Method = "Post";
                }
                else if(_strategy.Method == MethodConfiguration.NoPostThenGet)
                {
                    if(post_data != null && post_data.Length > 0)
                    {
                        req.Method = "Post";
                    }
                    else
                    {
                        req.Method = "Get";
                    }
                }
            }
            else
            {
                req.Method = method_header;
            }

            req.Timeout = _strategy.Timeout;
            // A positive limit turns on automatic redirects capped at that count. Zero or a
            // negative value disables them, so a redirect response ends the attempt with null.
            if(_strategy.MaximumAutomaticRedirections > 0)
            {
                req.AllowAutoRedirect = true;
                req.MaximumAutomaticRedirections = _strategy.MaximumAutomaticRedirections;
            }
            else
            {
                req.AllowAutoRedirect = false;
            }

            // A non-empty Referer header wins. Otherwise the strategy Referer is used when
            // configured; with neither, the request sets none.
            string referer = GetHeader("Referer");
            if(string.IsNullOrEmpty(referer))
            {
                if(_strategy.Referer != null)
                {
                    req.Referer = _strategy.Referer;
                }
            }
            else
            {
                req.Referer = referer;
            }

            string user_agent = GetHeader("UserAgent");
            if(string.IsNullOrEmpty(user_agent))
            {
                if(_strategy.UserAgent != null)
                {
                    req.UserAgent = _strategy.UserAgent;
                }
            }
            else
            {
                req.UserAgent = user_agent;
            }

            #endregion * INITIALIZE *

            #region * POST DATA - segment *

            // The body is written only when post_data has bytes. The request stream is obtained
            // asynchronously so the loop below can abort on shutdown or timeout.
            if(post_data != null && post_data.Length > 0)
            {
                try
                {
                    PerformanceCounter.Set1();
                    IAsyncResult ar = req.BeginGetRequestStream(null, null);

                    // Each pass checks for shutdown, sleeps for Interval, then tests the elapsed
                    // reading against Timeout. Abort cancels the pending operation before the
                    // attempt returns null.
                    while(!ar.IsCompleted)
                    {
                        // SHUTINGDOWN

                        if(_manager.IsShutingdown)
                        {
                            _errorMessage = "Shutingdown";
                            req.Abort();

                            return null;
                        }

                        // WAIT

                        Thread.Sleep(_strategy.Interval);

                        if (PerformanceCounter.Get1() > _strategy.Timeout)
                        {
                            _errorMessage = "Timeout";
                            req.Abort();

                            return null;
                        }
                    }

                    Stream req_stm = req.EndGetRequestStream(ar);
                    req_stm.Write(post_data, 0, post_data.Length);
                    req_stm.Close();
                }
                catch(Exception exc)
                {
                    _errorMessage = exc.GetType().Name + " - " + exc.Message;

                    req.Abort();
                    return null;
                }
            }

            #endregion * POST DATA - segment *

            #region * HTTP Request - segment *

            HttpWebResponse rsp = null;
            IAsyncResult ar1;

            try
            {
                // Set1 restarts the reading here, so the time spent uploading the body does not
                // count against the response wait.
                PerformanceCounter.Set1();
                ar1 = req.BeginGetResponse(null, null);
                
                while(!ar1.IsCompleted)
                {
                    // SHUTINGDOWN

                    if(_manager.IsShutingdown)
                    {
                        _errorMessage = "Shutingdown";
                        req.Abort();

                        return null;
                    }

                    // WAIT

                    Thread.Sleep(_strategy.Interval);

                    if(PerformanceCounter.Get1() > _strategy.Timeout)
                    {
                        _errorMessage = "Timeout";
                        req.Abort();

                        return null;
                    }
                }

                // EndGetResponse throws WebException for error statuses such as 404, and the catch
                // turns that into a null result carrying the exception type and message.
                rsp = req.EndGetResponse(ar1) as HttpWebResponse;
            }
            catch(Exception exc)
            {
                _errorMessage = exc.GetType().Name + " - " + exc.Message;

                req.Abort();
                return null;
            }

            // Only 200 OK is accepted; any other status that arrives without an exception, such as
            // 204, ends the attempt with the status in the message.
            if(rsp.StatusCode != HttpStatusCode.OK)
            {
                _errorMessage = "Not expect http status code " + rsp.StatusCode;

                rsp.Close();
                return null;
            }

            bool content_accepted = false;

            // At least one pattern must match the response ContentType, and matching stops at the
            // first success.
            IEnumerator<ContentTypePattern> patterns = _strategy.ExpectContentTypes;
            while(patterns.MoveNext())
            {
                if(patterns.Current.IsContentTypeAllowed(rsp.ContentType))
                {
                    content_accepted = true;
                    break;
                }
            }

            if(!content_accepted)
            {
                _errorMessage = "ContentType not allowed: " + rsp.ContentType;

                rsp.Close();

                return null;
            }

            // ContentLength is -1 when the server sends no length. total_bytes then stays -1, so
            // the read loop runs until the stream ends instead of stopping at a known size.
            total_bytes += rsp.ContentLength;

            byte[] buffer = new byte[1024];
            MemoryStream mem_stm = new MemoryStream();
            Stream rsp_stm = null;

            #endregion * HTTP Request - segment *

            try
            {
            #region * Get response body - segment *
            try
            {
                rsp_stm = rsp.GetResponseStream();

                IAsyncResult async = rsp_stm.BeginRead(buffer, 0, buffer.Length, null, null);
                PerformanceCounter.Set1();

                // The first read is waited on in Interval-long slices; later reads use 100 ms
                // slices. Between slices the shutdown flag and the timeout are checked.
                while(!async.AsyncWaitHandle.WaitOne(_strategy.Interval))
                {
                    // SHUTINGDOWN

                    if(_manager.IsShutingdown)
                    {
                        _errorMessage = "Shutingdown";
                        rsp.Close();

                        mem_stm.Dispose();

                        return null;
                    }

                    // WAIT

                    if(PerformanceCounter.Get1() > _strategy.Timeout)
                    {
                        _errorMessage = "Timeout";
                        rsp.Close();

                        mem_stm.Dispose();

                        return null;
                    }
                }

                int rec_bytes = rsp_stm.EndRead(async);

                // Ends when a read returns 0 or, with a known length, once the received count
                // reaches it. For ContentLength 2500, reads of 1024, 1024 and 452 bytes reach
                // 2500, and the loop breaks without a fourth read.
                while (rec_bytes > 0)
                {
                    mem_stm.Write(buffer, 0, rec_bytes);

                    // Update In/out Counter
                    int intervalMillseconds = PerformanceCounter.Get();
                    // Get is read before Set restarts the counter, so each chunk is reported with
                    // the reading taken since the previous Set. For the first chunk, that is the
                    // Set at the start of RequestInternal.
                    PerformanceCounter.Set();

                    _manager.IncHttpReceivedBytes(intervalMillseconds, rec_bytes);

                    received_bytes += rec_bytes;
                    if(total_bytes > 0)
                    {
                        if(received_bytes >= total_bytes)
                        {
                            break;
                        }
                    }

                    async = rsp_stm.BeginRead(buffer, 0, buffer.Length, null, null);
                    // Set1 restarts for every read, so Timeout limits the wait for each chunk, not
                    // the whole download.
                    PerformanceCounter.Set1();

                    while(!async.AsyncWaitHandle.WaitOne(100))
                    {
                        // SHUTINGDOWN

                        if(_manager.IsShutingdown)
                        {
                            _errorMessage = "Shutingdown";
                            rsp.Close();

                            mem_stm.Dispose();

                            return null;
                        }

                        // WAIT

                        if(PerformanceCounter.Get1() > _strategy.Timeout)
                        {
                            _errorMessage = "Timeout";
                            rsp.Close();

                            mem_stm.Dispose();
                            return null;
                        }
                    }

                    rec_bytes = rsp_stm.EndRead(async);
                }
            }
            finally
            {
                // Runs on every exit from the read block, including the early shutdown and timeout
                // returns.
                if(rsp_stm != null)
                {
                    rsp_stm.Dispose();
                }
            }

            #endregion * Get response body - segment *

            #region * Completed this session - segment *

            // Success clears any message left by an earlier failed attempt of the same Invoke.
            _errorMessage = null;

            rsp.Close();

            byte[] res = new byte[received_bytes];
            // GetBuffer exposes the stream's whole internal array, which can be longer than the
            // data, so only received_bytes are copied.
            Array.Copy(mem_stm.GetBuffer(), res, received_bytes);

            mem_stm.Dispose();

            return res;

            #endregion * Completed this session - segment *
            }
            catch(Exception exc)
            {
                // Catches exceptions from reading or copying the body, closing the response and
                // the memory stream before returning null.
                _errorMessage = exc.GetType().Name + " - " + exc.Message;

                rsp.Close();
                mem_stm.Dispose();

                return null;
            }
        }

        #endregion * INTERNAL METHODS *
    }
}
