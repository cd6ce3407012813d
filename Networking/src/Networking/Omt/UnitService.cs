/*
 * Fetches a unit's display details by a GET on omt/unit with the part number in the query.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace Networking.Omt;

public class UnitService : IUnitService
{
    private readonly HttpClient _httpClient;

    public UnitService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Task<UnitDisplayInfo> GetUnitDisplayInfoAsync(string partNumber)
    {
        // EscapeDataString keeps characters such as spaces or ampersands in a part number from
        // breaking the query.
        return _httpClient.GetFromJsonAsync<UnitDisplayInfo>($"omt/unit?partNumber={Uri.EscapeDataString(partNumber)}");
    }
}
