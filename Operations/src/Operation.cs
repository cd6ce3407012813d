using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Services.Analytics;

namespace Operations
{
    public abstract class Operation : OperationBase
    {
        protected Operation(
            ILogger logger,
            IAnalyticsProvider analytics)
            : base(logger, analytics)
        { }

        /// <inheritdoc />
        public override async Task RunAsync()
        {
            // Ids are never removed from this shared set, so a given instance can start only once
            // for the life of the process. The set is shared by every thread, hence the lock.
            lock (OperationIds)
            {
                if (!OperationIds.Add(Id))
                {
                    throw new InvalidOperationException("Cannot run an operation more than once.");
                }
            }

            Logger.LogInformation($"Operation {Id}: {Name}");
            // Once set, Status locks after any value past Started, so only the first final state
            // counts.
            Status = OperationStatus.Started;

            try
            {
                // task needs to run on a new thread so operation will report status immediately
                await Task.Run(ExecuteAsync).ConfigureAwait(false);

                // Skipped if ExecuteAsync already set a final status itself; a run that finishes
                // after cancellation was asked for is reported as Cancelled, not Completed.
                if (Status == OperationStatus.Started)
                {
                    Status = CancellationToken.IsCancellationRequested
                        ? OperationStatus.Cancelled
                        : OperationStatus.Completed;
                }
            }
            catch (OperationCanceledException) when (CancellationToken.IsCancellationRequested)
            {
                // ExecuteAsync observed the cancellation by throwing, as the token's users do.
                Status = OperationStatus.Cancelled;
            }
            catch (Exception e)
            {
                // Any other exception is stored rather than rethrown; callers read Status and
                // Exception after Completion.
                Status = OperationStatus.Faulted;
                Exception = e;
            }

            // Runs on every path, success or fault, so anything awaiting Completion is always
            // released.
            Complete();
        }
        protected abstract Task ExecuteAsync();
    }
    public abstract class Operation<T> : OperationBase
    {
        private object _result;

        protected Operation(
            ILogger logger,
            IAnalyticsProvider analytics)
            : base(logger, analytics)
        { }

        /// <summary>
        /// A null stored result is treated as not available: the stored exception is thrown if one
        /// exists, otherwise InvalidOperationException. This includes an operation that genuinely
        /// returned null.
        /// </summary>
        public T Result => _result != null
            ? (T) _result
            : throw Exception ?? new InvalidOperationException("Cannot access result of incomplete operation.");

        /// <inheritdoc />
        public override async Task RunAsync()
        {
            lock (OperationIds)
            {
                if (!OperationIds.Add(Id))
                {
                    throw new InvalidOperationException("Cannot run an operation more than once.");
                }
            }

            Logger.LogInformation($"Operation {Id}: {Name}");
            Status = OperationStatus.Started;

            try
            {
                // task needs to run on a new thread so operation will report status immediately
                T result = await Task.Run(ExecuteAsync).ConfigureAwait(false);
                // Stored before the status update, so Result is readable by the time Completed is
                // set.
                _result = result;

                if (Status == OperationStatus.Started)
                {
                    Status = CancellationToken.IsCancellationRequested
                        ? OperationStatus.Cancelled
                        : OperationStatus.Completed;
                }
            }
            catch (OperationCanceledException) when (CancellationToken.IsCancellationRequested)
            {
                Status = OperationStatus.Cancelled;
            }
            catch (Exception e)
            {
                Status = OperationStatus.Faulted;
                Exception = e;
            }

            Complete();
        }

        protected abstract Task<T> ExecuteAsync();
    }
}
