/*
 * Holds one named strategy read from configuration: request method, timing, redirect and retry
 * limits, optional Referer and UserAgent, and an ordered list of accepted content-type patterns.
 * Every value is fixed by the constructor; only the pattern list grows, through
 * AddContentTypePattern.
 */
using System.Collections.Generic;

using Lorriro.Threading;

namespace SymeLio.Internal
{
    internal class HttpStrategyConfiguration
    {
        private List<ContentTypePattern> _patterns = null;

        public HttpStrategyConfiguration(string name, MethodConfiguration method, int timeout, int interval, bool partialContent, int maxAutoRedirects, int maxRetries, string referer, string userAgent)
        {
            Name = name;
            Method = method;
            Timeout = timeout;
            Interval = interval;

            AllowPartialContent = partialContent;
            MaximumAutomaticRedirections = maxAutoRedirects;
            MaximumAutoRetries = maxRetries;

            Referer = referer;
            UserAgent = userAgent;

            _patterns = new List<ContentTypePattern>();
        }

        public string Name { get; private set; }

        public MethodConfiguration Method { get; private set; }

        public int Timeout { get; private set; }
        public int Interval { get; private set; }

        public bool AllowPartialContent { get; private set; }

        public string Referer { get; private set; }
        public string UserAgent { get; private set; }

        /// <summary>
        /// Each read returns a fresh enumerator that starts at the first pattern; adding a pattern
        /// while one is being walked makes MoveNext throw.
        /// </summary>
        public IEnumerator<ContentTypePattern> ExpectContentTypes
        {
            get
            {
                return _patterns.GetEnumerator();
            }
        }

        public int MaximumAutomaticRedirections { get; private set; }
        public int MaximumAutoRetries { get; private set; }

        public void AddContentTypePattern(ContentTypePattern pattern)
        {
            _patterns.Add(pattern);
        }
    }
}
