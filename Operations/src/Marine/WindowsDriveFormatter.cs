using System.Diagnostics;
using System.IO.Abstractions;

namespace Operations.Marine;

/// <summary>
/// Only removable drives are formatted; any other type returns false without starting a process.
/// Returns true only when format exits with code 0.
/// </summary>
public class WindowsDriveFormatter : IDriveFormatter
{
    public async Task<bool> FormatDriveAsync(IDriveInfo drive)
    {
        if (drive.DriveType != DriveType.Removable)
        {
            return false;
        }

        // Name looks like "E:\", so the first two characters give "E:"; /Q quick-formats and /Y
        // skips the confirmation prompt.
        ProcessStartInfo processStart = new ProcessStartInfo("format.com", $"{drive.Name.Substring(0, 2)} /Q /Y")
        {
            // The runas verb, which asks for elevation, is honoured only through the shell.
            UseShellExecute = true,
            CreateNoWindow = true,
            Verb = "runas"
        };

        using var p = new Process();
        var tcs = new TaskCompletionSource<bool>();
        p.StartInfo = processStart;
        p.EnableRaisingEvents = true;
        EventHandler? exitedHandler = null;
        exitedHandler = (sender, e) =>
        {
            p.Exited -= exitedHandler;
            tcs.SetResult(true);
        };
        p.Exited += exitedHandler;
        p.Start();
        await tcs.Task;
        return p.ExitCode == 0;
    }
}
