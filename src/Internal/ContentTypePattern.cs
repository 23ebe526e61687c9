/*
 * Wraps one content-type regular expression, compiled on first use and cached. Matching is
 * unanchored, so "text/" accepts "text/html; charset=utf-8". An invalid pattern throws only when
 * first tested.
 */
using System.Text.RegularExpressions;

namespace SymeLio.Internal
{
    internal class ContentTypePattern
    {
        private Regex _cachedRegex = null;

        public ContentTypePattern(string pattern)
        {
            Pattern = pattern;
        }

        public string Pattern { get; private set; }

        public bool IsContentTypeAllowed(string content_type)
        {
            if (_cachedRegex == null)
            {
                _cachedRegex = new Regex(Pattern);
            }

            return _cachedRegex.Match(content_type).Success;
        }
    }
}
