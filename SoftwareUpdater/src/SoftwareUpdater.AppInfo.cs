/*
 * Compile-time constants for the application version string and update address.
 */
using System.Diagnostics.CodeAnalysis;
using System.Resources;

internal static class AppVersion
{
    public const string Value = "1.6.0+7927883";

	public const string AppUpdateUrl = "";
}
