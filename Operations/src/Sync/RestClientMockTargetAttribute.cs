/*
 * Marker attribute for fields only; it declares no members or data.
 */
using System;

namespace Operations.Sync
{
    [AttributeUsage(AttributeTargets.Field)]
    public class RestClientMockTargetAttribute : Attribute
    { }
}
