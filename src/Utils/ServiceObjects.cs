/*
 * Holds a machine-wide mutex from async code. A dedicated background thread acquires a
 * SingleGlobalInstance and keeps it until Dispose is called. Two TaskCompletionSources connect the
 * threads: one reports that the mutex was acquired or failed, the other tells the holding thread
 * to release it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CefSharpShared.Utils
{
    public class GlobalObjectInUseException : Exception
    {
        public GlobalObjectInUseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public GlobalObjectInUseException(string message)
            : this(message, null)
        {
        }
    }

    public sealed class GlobalSharedResource : IDisposable
    {
        private readonly TaskCompletionSource<int> EnterTaskSource;
        private readonly TaskCompletionSource<int> ExitTaskSource;

        private SingleGlobalInstance GlobalInstance;

        private GlobalSharedResource()
        {
            EnterTaskSource = new TaskCompletionSource<int>();
            ExitTaskSource = new TaskCompletionSource<int>();
        }

        /// <summary>
        /// Holds the machine-wide instance on a thread of its own, since a mutex is released by the thread that took it.
        /// </summary>
        /// <exception cref="GlobalObjectInUseException">Thrown when the instance is not had within the time-out.</exception>
        public static async Task<GlobalSharedResource> Enter(int timeOut)
        {
            var resource = new GlobalSharedResource();
            // Background thread, so a holder that is never disposed does not keep the process
            // alive.
            new Thread(() => resource.Hold(timeOut)) { IsBackground = true }.Start();
            await resource.EnterTaskSource.Task;
            return resource;
        }

        private void Hold(int timeOut)
        {
            try
            {
                GlobalInstance = new SingleGlobalInstance(timeOut);
            }
            catch (TimeoutException e)
            {
                // A timeout is reported as GlobalObjectInUseException; any other failure is passed
                // on as it is.
                EnterTaskSource.TrySetException(new GlobalObjectInUseException("The global object is in use.", e));
                return;
            }
            catch (Exception e)
            {
                EnterTaskSource.TrySetException(e);
                return;
            }

            using (GlobalInstance)
            {
                EnterTaskSource.TrySetResult(0);
                // Blocks this thread until Dispose, so the mutex is released on the same thread
                // that acquired it.
                ExitTaskSource.Task.Wait();
            }
        }

        public void Dispose()
        {
            // Only signals the holding thread; the release itself happens there, afterwards.
            ExitTaskSource.TrySetResult(0);
        }
    }
}
