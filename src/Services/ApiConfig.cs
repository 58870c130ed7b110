namespace DalroTo.Services;

/// <summary>Адрес API и обработчик, через который к нему ходят все клиенты.</summary>
public static class ApiConfig
{
    /// <summary>Placeholder: the real address is not part of this source.</summary>
    const string DefaultBaseUrl = "https://api.doberman.invalid/";

    /// <summary>DOBERMAN_API_URL overrides the address; paths are relative ("api/..."), so it ends with "/".</summary>
    public static string BaseUrl { get; } =
        (Environment.GetEnvironmentVariable("DOBERMAN_API_URL") is { Length: > 0 } url ? url : DefaultBaseUrl)
            .TrimEnd('/') + "/";

    /// <summary>Адрес из канала-рандеву (RendezvousService): запросы идут на этот IP с прежним Host.</summary>
    public static string? OverrideIp { get; set; }

    public static HttpMessageHandler CreatePinnedHandler() => new OverrideIpHandler
    {
        InnerHandler = new SocketsHttpHandler(),
    };

    /// <summary>Sends each request to OverrideIp, when one is set, keeping the original Host header.</summary>
    sealed class OverrideIpHandler : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (OverrideIp is { } ip && request.RequestUri is { } uri)
            {
                request.Headers.Host = uri.Authority;
                request.RequestUri = new UriBuilder(uri) { Host = ip }.Uri;
            }

            return base.SendAsync(request, ct);
        }
    }
}
