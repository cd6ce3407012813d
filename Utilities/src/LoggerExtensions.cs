/*
 * Opens a logging scope tagged with a random four-digit hex label from the shared generator.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Utilities;

public static class LoggerExtensions
{
    public static IDisposable BeginScope(this ILogger logger)
    {
        return logger.BeginScope($"{_rnd.Next(0, 65535):X4}");
    }

    private static readonly Random _rnd = Random.Shared;
}
