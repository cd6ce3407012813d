/*
 * Helpers that treat a map section and its additional contents as one set of downloadable items.
 * Each item is reduced to its original-type deliverable and its part number.
 */
using Networking.Omt.Dto.Common;
using Networking.Omt.Dto.Gemini;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Operations.Map.Gemini;

internal static class GeminiExtensions
{
    /// <summary>
    /// Yields the section itself first, then each of its additional contents in order.
    /// </summary>
    public static IEnumerable<GeminiContent> EnumerateContents(this GeminiMapSection section)
    {
        yield return section;

        foreach (GeminiAdditionalContent additionalContent in section.AdditionalContents)
        {
            yield return additionalContent;
        }
    }

    /// <summary>
    /// Throws unless exactly one deliverable has the Original type.
    /// </summary>
    public static GeminiContentUrl GetDeliverable(this GeminiContent content) => content.Deliverables.Single(i => i.Type == UrlType.Original);

    /// <summary>
    /// Any content that is neither a map section nor additional content throws an
    /// ArgumentException.
    /// </summary>
    public static string GetPartNumber(this GeminiContent content) => content switch
    {
        GeminiMapSection mapSection => mapSection.Identifier.MapImagePartNumber,
        GeminiAdditionalContent addContent => addContent.PartNumber,
        _ => throw new ArgumentException()
    };
}
