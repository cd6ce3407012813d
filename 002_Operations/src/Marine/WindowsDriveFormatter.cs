using System.Diagnostics;
using System.IO.Abstractions;

namespace Operations.Marine;

/// <summary>
/// Only removable drives are formatted; any other type returns false without starting a process.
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
            UseShellExecute = false,
            CreateNoWindow = true,
            Verb = "runas"
        };

        var p = new Process();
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
        return true;
    }
}
