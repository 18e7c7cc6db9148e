using System.Collections.Concurrent;
using System.Net;

namespace ZalviDex.Common.UnifiedHttp
{
    public static class Constants
    {
        public const string DefaultClientName = "Default";
    }

    /// <summary>
    /// Hands out one named client per name, all going through the host's proxy.
    /// </summary>
    public sealed class UploaderHttpFactory
    {
        private readonly ConcurrentDictionary<string, UnifiedHttpClient> _clients = new();
        private IWebProxy? _proxy;

        public static UploaderHttpFactory Instance { get; } = new();

        /// <summary>
        /// Timeout of a request that sets none of its own.
        /// </summary>
        public static TimeSpan DefaultTimeout { get; } = TimeSpan.FromSeconds(100);

        /// <summary>
        /// The proxy every client uses; null connects directly. Setting it replaces the clients.
        /// </summary>
        public IWebProxy? Proxy
        {
            get => _proxy;
            set
            {
                _proxy = value;
                _clients.Clear();
            }
        }

        public UnifiedHttpClient CreateClient(string name) => _clients.GetOrAdd(name, _ => new UnifiedHttpClient(new HttpClient(
            new SocketsHttpHandler { Proxy = _proxy, UseProxy = _proxy != null })
        {
            Timeout = Timeout.InfiniteTimeSpan
        }));
    }

    public sealed class UnifiedHttpClient
    {
        private readonly HttpClient _client;

        internal UnifiedHttpClient(HttpClient client)
        {
            _client = client;
        }

        public async Task<UnifiedHttpResponse> SendAsync(UnifiedHttpRequest request)
        {
            using var timeout = new CancellationTokenSource(request.Timeout ?? UploaderHttpFactory.DefaultTimeout);
            using var response = await _client.SendAsync(request.ToHttpRequestMessage(), timeout.Token).ConfigureAwait(false);
            var body = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
            return new UnifiedHttpResponse(response.StatusCode, response.ReasonPhrase, body);
        }
    }
}
