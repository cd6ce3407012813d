/*
 * Fetches display details, such as a picture URL, for a part number.
 */
using System.Threading.Tasks;

namespace Networking.Omt;

public interface IUnitService
{
    Task<UnitDisplayInfo> GetUnitDisplayInfoAsync(string partNumber);
}
