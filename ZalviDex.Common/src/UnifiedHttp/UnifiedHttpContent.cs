/*
 * Describes a request body as plain data and builds a new HttpContent from it only when
 * ToHttpContent is called. The multipart form converts each part it holds in the order added,
 * passing a file name only for parts that were given one.
 */
using System.Net.Http.Headers;
using System.Text;

namespace ZalviDex.Common.UnifiedHttp
{
    /// <summary>
    /// A request body; each kind turns into its <see cref="HttpContent"/> when the request is sent.
    /// </summary>
    public abstract class UnifiedHttpContent
    {
        internal abstract HttpContent ToHttpContent();
    }

    /// <summary>
    /// UTF-8 text; a null media type sends no Content-Type (a plain multipart form field).
    /// </summary>
    public sealed class UnifiedStringContent : UnifiedHttpContent
    {
        private readonly string _content;
        private readonly string? _mediaType;

        public UnifiedStringContent(string content, string? mediaType)
        {
            _content = content;
            _mediaType = mediaType;
        }

        internal override HttpContent ToHttpContent()
        {
            // StringContent needs some media type, so "text/plain" is used when none was given and
            // then removed below.
            var content = new StringContent(_content, Encoding.UTF8, _mediaType ?? "text/plain");
            if (_mediaType == null)
            {
                // Removing the header leaves, for example, a multipart field "title" sent as bare
                // UTF-8 text with no Content-Type line.
                content.Headers.ContentType = null;
            }

            return content;
        }
    }

    /// <summary>
    /// A stream sent from its current position; the caller keeps ownership of the stream.
    /// </summary>
    public sealed class UnifiedStreamContent : UnifiedHttpContent
    {
        private readonly Stream _stream;
        private readonly string _mediaType;

        public UnifiedStreamContent(Stream stream, string mediaType)
        {
            _stream = stream;
            _mediaType = mediaType;
        }

        internal override HttpContent ToHttpContent()
        {
            // The stream is read from wherever its position stands when the body is sent, not
            // rewound here.
            var content = new StreamContent(_stream);
            content.Headers.ContentType = new MediaTypeHeaderValue(_mediaType);
            return content;
        }
    }

    public sealed class UnifiedMultipartFormDataContent : UnifiedHttpContent
    {
        /// <summary>
        /// A null FileName marks a plain form field rather than a file part.
        /// </summary>
        private readonly List<(UnifiedHttpContent Content, string Name, string? FileName)> _parts = new();

        public void Add(UnifiedHttpContent content, string name) => _parts.Add((content, name, null));

        public void Add(UnifiedHttpContent content, string name, string fileName) => _parts.Add((content, name, fileName));

        internal override HttpContent ToHttpContent()
        {
            var form = new MultipartFormDataContent();
            foreach (var (content, name, fileName) in _parts)
            {
                // The two-argument Add writes no filename into the part's Content-Disposition, so
                // the server sees an ordinary field.
                if (fileName == null)
                {
                    form.Add(content.ToHttpContent(), name);
                }
                else
                {
                    form.Add(content.ToHttpContent(), name, fileName);
                }
            }

            return form;
        }
    }
}
