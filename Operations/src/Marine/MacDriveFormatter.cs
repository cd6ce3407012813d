/*
 * Formats a removable drive on macOS by running diskutil twice. First, `diskutil info` on the
 * drive's name produces colon-separated output, which is parsed to confirm the drive is external
 * and removable and to get its device identifier. Then `diskutil eraseVolume` runs on that
 * identifier. Both commands pass their targets through QuoteArgument, so names containing spaces
 * or quotes stay a single argument. Failures reach the caller as false rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Operations.Marine;

public class MacDriveFormatter(ILogger<MacDriveFormatter> logger) : IDriveFormatter
{
    private readonly ILogger<MacDriveFormatter> _logger = logger;

    /// <summary>
    /// Erases the drive as ExFAT named DORLEREN, but only if diskutil reports it as external and
    /// removable media. Returns false on any failure.
    /// </summary>
    public async Task<bool> FormatDriveAsync(IDriveInfo drive)
    {
        // Declared outside the try so the catch block can log whatever diskutil wrote to standard
        // error, if reading it got that far.
        string? error = default;

        try
        {
            var diskIdentifier = await GetDiskIdentifierAsync(drive);
            // A null identifier also covers drives that are not external or not removable, so this
            // guard is what keeps internal disks from being erased.
            if (diskIdentifier == null)
            {
                _logger.LogError($"GetDiskIdentifierAsync failed for {drive.Name}");
                return false;
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = "/usr/sbin/diskutil", // Path to diskutil
                Arguments = $"eraseVolume ExFAT DORLEREN {QuoteArgument(diskIdentifier)}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return false;
            }
            // Both redirected streams are read to the end before WaitForExit.
            string output = await process.StandardOutput.ReadToEndAsync();
            error = await process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            // Only a zero exit code means diskutil erased the volume.
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to format {drive.Name} with diskutil: {error}");
            return false;
        }
    }

    /// <summary>
    /// Runs `diskutil info` for the drive name and returns the Device Identifier value. It returns
    /// null if no process starts, if Device Location is not External, if Removable Media is not
    /// Removable, or if the identifier key is absent.
    /// </summary>
    private async Task<string?> GetDiskIdentifierAsync(IDriveInfo drive)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "/usr/sbin/diskutil",
            Arguments = $"info {QuoteArgument(drive.Name)}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = Process.Start(startInfo);
        if (process == null)
        {
            return default;
        }
        // Output is split on the platform newline with empty lines dropped; a null read result
        // becomes an empty array, so the checks below find no keys and return null.
        var output = (await process.StandardOutput.ReadToEndAsync())?.Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries) ?? [];
        var key_pairs = new Dictionary<string, string>();
        foreach (var line in output)
        {
            // Splitting into at most two parts keeps colons inside the value intact, so 'Mount
            // Point: /Volumes/A:B' gives key 'Mount Point' and value '/Volumes/A:B'. A later line
            // with the same key overwrites an earlier one.
            var split_line = line.Split([':'], 2);
            key_pairs[split_line[0].Trim()] = split_line[1].Trim();
        }
        if (!key_pairs.TryGetValue("Device Location", out var location) || location != "External")
        {
            return default;
        }
        if (!key_pairs.TryGetValue("Removable Media", out var removable) || removable != "Removable")
        {
            return default;
        }
        if (!key_pairs.TryGetValue("Device Identifier", out var diskIdentifier))
        {
            return default;
        }
        return diskIdentifier;
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes embedded quotes, so my"disk becomes
    /// "my\"disk". Null becomes an empty quoted string.
    /// </summary>
    private static string QuoteArgument(string? value)
    {
        return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
    }
}
