/*
 * Contract exposing an HTTP client factory and a ready HttpClient instance.
 */
using System.Net.Http;

public interface IHydraHttpClient
{
    System.Net.Http.IHttpClientFactory _httpFactory { get; set; }
    HttpClient Client { get; }
}
