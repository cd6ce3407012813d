/*
 * Wraps an enumeration so that each advance of the source enumerator happens while holding an
 * MtpSemaphoreSlim, which is released again between items. The object serves as its own enumerator
 * and takes the source enumerator once, so enumerating it a second time continues the same
 * sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DeviceManagement.Mtp.Util
{
    /// <summary>
    /// Implements an enumerable class that locks on an <see cref="MtpSemaphoreSlim"/> during enumeration.
    /// </summary>
    internal class LockingEnumerable<T> : IEnumerable<T>, IEnumerable, IEnumerator<T>, IEnumerator, IDisposable where T : class
    {
        private readonly IEnumerator<T> _enumerator;
        private readonly MtpSemaphoreSlim _semaphore;

        public T Current
        {
            get
            {
                return _enumerator.Current;
            }
        }

        object IEnumerator.Current
        {
            get
            {
                return _enumerator.Current;
            }
        }

        public LockingEnumerable(IEnumerable<T> enumerable, MtpSemaphoreSlim semaphore)
        {
            // The source is started here, at construction, rather than when enumeration begins.
            _enumerator = enumerable.GetEnumerator();
            _semaphore = semaphore;
        }

        public void Dispose()
        {
            _enumerator.Dispose();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this;
        }

        public bool MoveNext()
        {
            // Only the advance is guarded, so other semaphore users can enter between items.
            _semaphore.Wait();

            try
            {
                return _enumerator.MoveNext();
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public void Reset()
        {
            _enumerator.Reset();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this;
        }
    }
}
