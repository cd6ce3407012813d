using Operations.Map.Gemini;

using System.Collections.Generic;

namespace Operations.Map;

/// <summary>
/// Splits map requests into those that succeeded and those that failed. The constructor is
/// internal, so instances are only created inside this assembly. The lists are stored as passed in.
/// </summary>
public class UniversalMapUpdateOperationResponse
{
    internal UniversalMapUpdateOperationResponse(List<UniversalMapRequest> successfulMaps, List<UniversalMapRequest> failedMaps)
    {
        SuccessfulMaps = successfulMaps;
        FailedMaps = failedMaps;
    }

    public List<UniversalMapRequest> SuccessfulMaps { get; }
    public List<UniversalMapRequest> FailedMaps { get; }
}
