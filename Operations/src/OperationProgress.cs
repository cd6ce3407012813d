/*
 * Immutable progress snapshot for an operation: optional percent and time left, plus download and
 * transfer rates. A default instance has null optionals and zero rates.
 */
using System;

namespace Operations
{
    public readonly struct OperationProgress
    {
        public OperationProgress(
            double? percent,
            TimeSpan? timeLeft,
            double downloadRate,
            double transferRate)
        {
            Percent = percent;
            TimeLeft = timeLeft;
            DownloadRate = downloadRate;
            TransferRate = transferRate;
        }

        public double? Percent { get; }

        public TimeSpan? TimeLeft { get; }

        public double DownloadRate { get; }

        public double TransferRate { get; }
    }
}
