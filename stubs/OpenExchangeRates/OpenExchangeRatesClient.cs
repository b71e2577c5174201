// Stand-in for the Open Exchange Rates client library (not served here): the members the desktop client's
// ForeignCurrencyGrid calls. It asks the web service's currencies and latest-rates lists over HTTP.
using System.Net.Http.Json;

namespace OpenExchangeRates;

public class LatestRates
{
    public string Base { get; set; } = "";
    public Dictionary<string, decimal> Rates { get; set; } = new();
}

public class OpenExchangeRatesClient : IDisposable
{
    private readonly HttpClient _client;
    private readonly string _appId;

    public OpenExchangeRatesClient(string appId, string baseAddress = "https://openexchangerates.org/api/")
    {
        _appId = appId;
        _client = new HttpClient { BaseAddress = new Uri(baseAddress) };
    }

    /// <summary>Currency code to currency name.</summary>
    public Task<Dictionary<string, string>?> GetCurrenciesAsync()
        => _client.GetFromJsonAsync<Dictionary<string, string>>($"currencies.json?app_id={Uri.EscapeDataString(_appId)}");

    /// <summary>The latest rates, each against the base currency (USD).</summary>
    public Task<LatestRates?> GetLatestRatesAsync()
        => _client.GetFromJsonAsync<LatestRates>($"latest.json?app_id={Uri.EscapeDataString(_appId)}",
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));

    public void Dispose() => _client.Dispose();
}
