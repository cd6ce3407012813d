/*
 * Holds the identity, status, error and cancellation state shared by all operations. A subclass's
 * RunAsync sets Status and Exception, then calls Complete once, which finishes the Completion
 * task. Changes to status and exception are sent to both analytics and the log. The static
 * OperationIds set lets each instance run only once. Cancellation goes through one token source
 * owned by the instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Services.Analytics;

namespace Operations
{
    public abstract class OperationBase
    {
        /// <summary>
        /// Static and shared by every operation type; HashSet is not thread-safe, so RunAsync
        /// locks it.
        /// </summary>
        protected static readonly HashSet<Guid> OperationIds = new HashSet<Guid>();
        /// <summary>
        /// Cancelled by Cancel (once, while CanCancel is true) or by ForceCancel (unconditionally).
        /// Its token is exposed as CancellationToken.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        protected readonly IAnalyticsProvider Analytics;

        protected readonly ILogger Logger;
        /// <summary>
        /// SetResult throws on a second call, so Complete must run exactly once per instance.
        /// </summary>
        private readonly TaskCompletionSource<bool> _taskCompletionSource = new TaskCompletionSource<bool>();
        private Exception _exception;
        private OperationStatus _status;

        protected OperationBase(ILogger logger, IAnalyticsProvider analytics)
        {
            Logger = logger;
            Analytics = analytics;

            Id = Guid.NewGuid();
            Name = GetType().FullName;
            CanCancel = true;
        }

        public Task Completion => _taskCompletionSource.Task;

        public Guid Id { get; }

        public string Name { get; }

        public Exception Exception
        {
            get => _exception;
            // The first non-null exception wins, and later assignments are ignored. A null value
            // throws ArgumentNullException only while nothing is stored; once one is stored, null
            // is ignored too.
            protected set
            {
                if (_exception != null)
                {
                    return;
                }

                _exception = value ?? throw new ArgumentNullException();

                Analytics.TrackException(value, true,
                    new OperationContext(Id, Name));
                Logger.LogWarning(value, $"Operation {Id}");
            }
        }

        public OperationStatus Status
        {
            get => _status;
            protected set
            {
                // Any status ordered after Started is final, so a later assignment cannot
                // overwrite a finished state.
                if (_status > OperationStatus.Started)
                {
                    return;
                }

                // Setting the current value again sends no event and writes no log.
                if (_status == value)
                {
                    return;
                }

                _status = value;

                Analytics.TrackEvent($"Operation{value}",
                    new OperationContext(Id, Name));
                Logger.LogInformation($"Operation {Id}: {value}");
            }
        }

        public bool CanCancel { get; protected set; }

        public CancellationToken CancellationToken => _cancellationTokenSource.Token;

        public abstract Task RunAsync();

        /// <summary>
        /// Runs the operation; cancelling the token cancels it.
        /// </summary>
        public async Task RunAsync(CancellationToken token)
        {
            // The registration is disposed after the run, so cancelling the outer token later no
            // longer reaches this operation.
            using (token.Register(() => Cancel()))
            {
                await RunAsync();
            }
        }

        /// <summary>
        /// The default value has null percent and time left, and zero rates.
        /// </summary>
        public virtual OperationProgress GetProgress() => new OperationProgress();

        /// <summary>
        /// Returns true only the first time it is called before completion. After a cancel or
        /// Complete, CanCancel is false and this returns false.
        /// </summary>
        public bool Cancel()
        {
            if (CanCancel)
            {
                _cancellationTokenSource.Cancel();
                CanCancel = false;
                return true;
            }
            else
            {
                return false;
            }
        }

        protected void Complete()
        {
            _taskCompletionSource.SetResult(true);
            CanCancel = false;
        }

        /// <summary>
        /// Cancels even when CanCancel is false, for example after Cancel has already been called.
        /// </summary>
        internal void ForceCancel()
        {
            _cancellationTokenSource.Cancel();
        }
    }
}
