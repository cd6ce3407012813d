using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Networking.GcsApi;

/// <summary>
/// Fetches satellite data; a non-success status throws and an empty body gives an empty array.
/// </summary>
public class EphemerisClient : IEphemeris
{
    private readonly HttpClient _httpClient;

    public EphemerisClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Task<byte[]> GetSonyEphemerisAsync(string softwareVersion, string identifier)
    {
        return _httpClient.GetByteArrayAsync("gcs/ephemeris?dataType=EphemerisSony" +
            $"&softwareVersion={Uri.EscapeDataString(softwareVersion)}&identifier={Uri.EscapeDataString(identifier)}");
    }

    public Task<byte[]> GetMtkEphemerisAsync(string partNumber)
    {
        return _httpClient.GetByteArrayAsync($"gcs/ephemeris?dataType=EphemerisT1&partNumber={Uri.EscapeDataString(partNumber)}");
    }
}
