using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Melrinix.X.Common.RESTAPI.Services;

public abstract class BaseWebService
{
    protected BaseWebService(IConfiguration configuration)
    {
    }

    /// <summary>
    /// GETs the url and reads its JSON body with the default options; an answer that is not a
    /// success gives null.
    /// </summary>
    protected async Task<T?> Operate<T>(string url)
    {
        using var httpClient = new HttpClient();
        var response = await httpClient.GetAsync(url).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return default;

        var jsonResponse = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(jsonResponse);
    }
}
