/*
 * Holds an outgoing request's method, address, body, headers and timeout, and turns them into an
 * HttpRequestMessage when it is sent. ToHttpRequestMessage builds a new message on each call,
 * converting the content and letting the headers object copy the Accept values, Authorization and
 * the added name/value pairs into it.
 */
using System.Net.Http.Headers;

namespace ZalviDex.Common.UnifiedHttp
{
    /// <summary>
    /// One HTTP request an uploader sends through <see cref="UploaderHttpFactory"/>.
    /// </summary>
    public sealed class UnifiedHttpRequest
    {
        public UnifiedHttpRequest(HttpMethod method, string url)
        {
            Method = method;
            Url = url;
        }

        public HttpMethod Method { get; }
        public string Url { get; }
        public UnifiedHttpContent? Content { get; set; }
        public UnifiedHttpRequestHeaders Headers { get; } = new();

        /// <summary>
        /// Overrides <see cref="UploaderHttpFactory.DefaultTimeout"/> for this request.
        /// </summary>
        public TimeSpan? Timeout { get; set; }

        internal HttpRequestMessage ToHttpRequestMessage()
        {
            var message = new HttpRequestMessage(Method, Url) { Content = Content?.ToHttpContent() };
            Headers.CopyTo(message.Headers);
            return message;
        }
    }

    public sealed class UnifiedHttpRequestHeaders
    {
        private readonly List<KeyValuePair<string, string>> _headers = new();

        public IList<MediaTypeWithQualityHeaderValue> Accept { get; set; } = new List<MediaTypeWithQualityHeaderValue>();
        public AuthenticationHeaderValue? Authorization { get; set; }

        public void Add(string name, string value) => _headers.Add(new KeyValuePair<string, string>(name, value));

        internal void CopyTo(HttpRequestHeaders headers)
        {
            foreach (var accept in Accept)
            {
                headers.Accept.Add(accept);
            }

            if (Authorization != null)
            {
                headers.Authorization = Authorization;
            }

            foreach (var header in _headers)
            {
                // TryAddWithoutValidation keeps values unparsed and returns false instead of
                // throwing when a name is not a request header (such as Content-Type), so such
                // pairs are dropped silently; a repeated name adds another value.
                headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }
    }
}
