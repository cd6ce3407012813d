using System;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceManagement.Mtp.Util
{
    /// <summary>
    /// Implements a limited thread safe semaphore that restricts simultaneous operations to only one and includes an option to defer a locked semaphore for other users.
    /// </summary>
    public class MtpSemaphoreSlim
    {
        /// <summary>
        /// Counts callers currently blocked in Wait or WaitAsync; DeferAsync reads it to decide
        /// whether to yield.
        /// </summary>
        private long _waitingCount;
        private readonly SemaphoreSlim _semaphore;

        /// <summary>
        /// Instantiates a new instance of the <see cref="MtpSemaphoreSlim"/> class.
        /// </summary>
        public MtpSemaphoreSlim()
        {
            // An initial count of one makes this a mutual-exclusion lock.
            _semaphore = new SemaphoreSlim(1);
        }

        /// <summary>
        /// Asynchronously wait to enter the semaphore.
        /// </summary>
        public async Task WaitAsync()
        {
            Interlocked.Increment(ref _waitingCount);
            await _semaphore.WaitAsync();
            // The count drops only after the semaphore is entered, so a caller that has just
            // acquired it is no longer seen as waiting.
            Interlocked.Decrement(ref _waitingCount);
        }

        /// <summary>
        /// Block the current thread until the semaphore can be entered.
        /// </summary>
        public void Wait()
        {
            Interlocked.Increment(ref _waitingCount);
            _semaphore.Wait();
            Interlocked.Decrement(ref _waitingCount);
        }

        /// <summary>
        /// Release the semaphore.
        /// </summary>
        public void Release()
        {
            _semaphore.Release();
        }

        /// <summary>
        /// Release an acquired lock for a moment to allow other users to enter the semaphore.
        /// </summary>
        public async Task DeferAsync()
        {
            // With nobody waiting it keeps the lock and returns at once; otherwise it releases,
            // pauses one second so a waiter can get in, then queues for the lock again.
            if (Interlocked.Read(ref _waitingCount) > 0)
            {
                Release();
                await Task.Delay(TimeSpan.FromSeconds(1));
                await WaitAsync();
            }
        }
    }
}
