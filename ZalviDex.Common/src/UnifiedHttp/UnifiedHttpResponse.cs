using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace ZalviDex.Common.UnifiedHttp
{
    /// <summary>
    /// A response whose body was read in full, so it can be read more than once.
    /// </summary>
    public sealed class UnifiedHttpResponse
    {
        private readonly byte[] _body;

        internal UnifiedHttpResponse(HttpStatusCode statusCode, string? reasonPhrase, byte[] body)
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            _body = body;
        }

        public HttpStatusCode StatusCode { get; }
        public string? ReasonPhrase { get; }

        public void EnsureSuccessStatusCode()
        {
            if ((int)StatusCode is < 200 or > 299)
            {
                throw new HttpRequestException(
                    $"Response status code does not indicate success: {(int)StatusCode} ({ReasonPhrase}).", null, StatusCode);
            }
        }

        public Task<string> ReadAsStringAsync() => Task.FromResult(Encoding.UTF8.GetString(_body));

        public Task<byte[]> ReadAsByteArrayAsync() => Task.FromResult(_body);

        /// <summary>
        /// Deserialises the body with Newtonsoft.Json, so models may use [JsonProperty].
        /// </summary>
        public Task<T?> ReadAsJsonAsync<T>() => Task.FromResult(JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(_body)));
    }
}
