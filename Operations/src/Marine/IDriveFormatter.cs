/*
 * Formats a drive, given through System.IO.Abstractions, answering with a bool.
 */
using System.IO.Abstractions;

namespace Operations.Marine;

public interface IDriveFormatter
{
    Task<bool> FormatDriveAsync(IDriveInfo drive);
}
