/*
 * Runs delegates under one per-instance Monitor lock and returns the result where there is one.
 * The lock is released in a finally block even when the delegate throws.
 */
using System;
using System.Threading;

namespace RICBox.Product.R_RAA2S425x
{
    public class ResourceAccess: IResourceAccess
    {
        private readonly object _lock = new object();

        public void SafeExecute(Action action)
        {
            AcquireLock();
            try
            {
                action.Invoke();
            }
            finally
            {
                ReleaseLock();
            }
        }

        public T SafeExecute<T>(Func<T> function)
        {
            AcquireLock();
            try
            {
                return function.Invoke();
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// TryEnter without a timeout returns at once. Failed attempts retry after a random sleep
        /// of 2 to 19 ms, since the upper bound is exclusive. Monitor is reentrant, so a nested
        /// SafeExecute on the owning thread gets the lock immediately.
        /// </summary>
        private void AcquireLock()
        {
            bool lockTaken = false;
            System.Threading.Monitor.TryEnter(_lock, ref lockTaken);
            while (!lockTaken)
            {
                Thread.Sleep(Random.Shared.Next(2, 20));
                Monitor.TryEnter(_lock, ref lockTaken);
            }
        }

        private void ReleaseLock()
        {
            System.Threading.Monitor.Exit(_lock);
        }
    }
}
