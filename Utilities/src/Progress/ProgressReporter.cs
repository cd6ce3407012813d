using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Utilities.Progress {
    /// <summary>
    ///     A class that helps report the progress on an operation.
    /// </summary>
    public class ProgressReporter {
        private static readonly TimeSpan LookbackTime = TimeSpan.FromSeconds(30);
        private readonly Queue<(TimeSpan, long)> _history = new();
        private long _existingBytes;
        private (TimeSpan, long) _lastReport;
        private readonly Stopwatch _stopwatch = new();
        private long _transferredBytes;

        /// <summary>
        ///     <para> Creates a new instance of <see cref="ProgressReporter" />. </para>
        /// </summary>
        /// <param name="totalBytes">
        ///     The total number of bytes that are expected to be transferred.
        /// </param>
        public ProgressReporter(long? totalBytes) {
            // A null total passes, because comparing null with 0 is false. Zero or a negative
            // total throws.
            if (totalBytes <= 0) {
                throw new ArgumentOutOfRangeException();
            }
            TotalBytes = totalBytes;
        }

        /// <summary>
        ///     The total number of bytes that are expected to be transferred.
        /// </summary>
        public long? TotalBytes { get; }
        internal bool IsRunning => _stopwatch.IsRunning;

        /// <summary>
        ///     <para> Gets the current progress. </para>
        /// </summary>
        public (long CurrentBytes, double Rate) Get() {
            // The count is read atomically because Add may run on another thread. _existingBytes
            // is not read this way.
            var bytes = Interlocked.Read(ref _transferredBytes);
            var currentBytes = bytes + _existingBytes;
            // The rate uses only bytes moved since Start, so bytes set through SetExistingBytes do
            // not inflate it.
            var rate = GetTransferRate(bytes);
            return (currentBytes, rate);
        }

        /// <summary>
        ///     Sets the number of bytes that have already been transferred before this report began.
        /// </summary>
        /// <param name="existingBytes">
        ///     The number of bytes that have already been transferred.
        /// </param>
        public void SetExistingBytes(long existingBytes) => _existingBytes = existingBytes;

        internal void Start() {
            // Start clears the existing byte count, so SetExistingBytes only takes effect when it
            // is called after Start.
            _existingBytes = 0;
            _transferredBytes = 0;
            _lastReport = (TimeSpan.Zero, 0);
            _history.Clear();
            _stopwatch.Restart();
        }

        internal void Add(long value) => Interlocked.Add(ref _transferredBytes, value);

        internal void End() => _stopwatch.Stop();

        private double GetTransferRate(long bytes) {
            // A stopped reporter or one with no bytes reports 0, which also avoids dividing by a
            // near-zero elapsed time.
            if (!IsRunning || bytes == 0) {
                return 0;
            }
            var elapsed = _stopwatch.Elapsed;
            var newValue = (elapsed, bytes);
            // _lastReport keeps the first time this byte count was seen. A count unchanged for
            // more than 5 seconds reports a stalled rate of 0.
            if (_lastReport.Item2 == bytes) {
                if (_lastReport.Item1 < elapsed - TimeSpan.FromSeconds(5)) {
                    return 0;
                }
            } else {
                _lastReport = newValue;
            }
            _history.Enqueue(newValue);
            // The newest entry was just enqueued at the current elapsed time and is never dropped,
            // so Peek never runs on an empty queue.
            while (_history.Peek().Item1 < elapsed - LookbackTime) {
                _history.Dequeue();
            }
            // With only one sample, the rate falls back to the average since Start.
            if (_history.Count == 1) {
                return bytes / elapsed.TotalSeconds;
            }
            var (oldestTime, oldestBytes) = _history.Peek();
            // Windowed rate over the last 30 seconds. For example, oldest (10s, 1,000,000) and now
            // (30s, 5,000,000) give 4,000,000 / 20 = 200,000 bytes per second.
            return (bytes - oldestBytes) / (elapsed - oldestTime).TotalSeconds;
        }
    }
}
