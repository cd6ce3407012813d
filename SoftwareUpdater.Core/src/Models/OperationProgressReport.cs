namespace SoftwareUpdater.Core.Models
{
    /// <summary>
    /// Percent runs from 0 to 1.
    /// </summary>
    public record OperationProgressReport(double Percent);
}
