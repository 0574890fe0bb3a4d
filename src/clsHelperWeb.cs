/*
 * Supplies HttpClient instances in three ways: a static holder that alternates between two clients
 * and rebuilds one about every 24 hours, two wrappers that ask an injected IHttpClientFactory for
 * a client on each Client read, and a delegating handler that retries sends. Both static clients
 * send through that retry handler.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

using System.Threading;
using System.Data.SqlClient;
using System.Data.SQLite;

public static class HydraHttpStaticClient
{
    /// <summary>
    /// _client1 and _client2 take turns, and _first tells GetClient which one to hand out.
    /// </summary>
    private static HttpClient _client1 = new HttpClient(new RetryHandler(new HttpClientHandler()));

    private static HttpClient _client2 = new HttpClient(new RetryHandler(new HttpClientHandler()));
    private static DateTime _lastUpdate = DateTime.MinValue;
    private static bool _first = true;
    private static readonly object _swapLock = new();

    /// <summary>
    /// Static client that runs a new one every day
    /// </summary>
    /// <returns></returns>
    public static System.Net.Http.HttpClient GetClient()
    {
        try
        {
            // The swap and the read of the current client are done under one lock, so no thread
            // disposes a client that another thread has just been handed.
            lock (_swapLock)
            {
                // _lastUpdate starts at MinValue, so the first call always swaps, rebuilding
                // _client2 and switching to it.
                if (_lastUpdate < DateTime.UtcNow.AddMinutes(-24 * 60))
                {
                    if (_first)
                    {
                        _client2.Dispose();
                        _client2 = new(new RetryHandler(new HttpClientHandler()));
                        _first = false;
                        _lastUpdate = DateTime.UtcNow;
                        return _client2;
                    }
                    // Only the client not currently handed out is rebuilt, so a client given out
                    // before this swap stays usable until the next swap.
                    _client1.Dispose();
                    _client1 = new(new RetryHandler(new HttpClientHandler()));
                    _first = true;
                    _lastUpdate = DateTime.UtcNow;
                    return _client1;
                }
                return _first ? _client1 : _client2;
            }
        }
        catch (Exception E)
        {
            Console.WriteLine(E);
            // Resetting _lastUpdate forces a swap on the next call, while this caller receives
            // null.
            _lastUpdate = DateTime.MinValue;
            return null;
        }

    }
}
public class HydraHttpClient : IHydraHttpClient
{
    public IHttpClientFactory _httpFactory { get; set; }
    public HydraHttpClient(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    public HttpClient Client => _httpFactory.CreateClient();
}
public class GetHydraWebClient
{
    public IHttpClientFactory _httpFactory { get; set; }
    public GetHydraWebClient(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    public HttpClient Client => _httpFactory.CreateClient();
}

public class RetryHandler(HttpMessageHandler innerHandler) : DelegatingHandler(innerHandler)
{
    private const int MaxRetries = 3;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // This allows at most three sends, 800 ms apart; when the count reaches zero, the last
        // response is returned.
        var retries = MaxRetries;
        HttpResponseMessage response = null;

        do
        {
            try
            {
                response?.Dispose();
                response = await base.SendAsync(request, cancellationToken);
                // Codes below 408 return at once; 408 and above, such as 429 or 5xx, are retried.
                if ((int)response.StatusCode < 408)
                {
                    return response; // Success, but throw out requests limited (hopefully) and server connection timeouts.
                }
            }
            catch (Exception)
            {
                // The first two exceptions are swallowed and retried; a third, with retries at 1,
                // is rethrown.
                if (retries < 2) throw;
            }

            retries--;
            await Task.Delay(800, cancellationToken); // Delay before retrying
        } while (retries > 0);


        // If we reach this point, all retries have failed

        return response;
    }
}
