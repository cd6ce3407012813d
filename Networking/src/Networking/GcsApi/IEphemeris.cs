/*
 * Fetches ephemeris data as raw bytes, by one of two differently keyed requests.
 */
using System.Threading.Tasks;

namespace Networking.GcsApi;

public interface IEphemeris
{
    Task<byte[]> GetSonyEphemerisAsync(string softwareVersion, string identifier);

    Task<byte[]> GetMtkEphemerisAsync(string partNumber);
}
