using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Networking.Omt.Dto.SoftwareUpdateService;

namespace Networking.Omt;

/// <summary>
/// Asks for the updates of one unit's installed parts; a part with no installed version is sent
/// as null. A non-success status throws.
/// </summary>
public class SoftwareUpdateClient : ISoftwareUpdateService
{
    private readonly HttpClient _httpClient;

    public SoftwareUpdateClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<IReadOnlyList<SoftwareUpdate>> GetSoftwareUpdatesAsync(uint unitId, IReadOnlyDictionary<string, Version> installedVersions)
    {
        var request = new
        {
            UnitId = unitId,
            InstalledVersions = installedVersions.ToDictionary(
                i => i.Key,
                i => i.Value == null ? null : $"{i.Value.Major}.{i.Value.Minor}"),
        };

        // Default options keep the property names as written above.
        using var response = await _httpClient.PostAsJsonAsync("omt/softwareupdates", request, JsonSerializerOptions.Default);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<List<SoftwareUpdate>>();
    }
}
