// Stand-in for the larger program's Utilities library: runs an asynchronous action now and on an interval.
// Runs never overlap; a run asked for during a run starts when that run ends.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Utilities
{
    public sealed class TaskTimer : IDisposable
    {
        private readonly Func<Task> Action;
        private readonly object Key = new object();
        private int Interval;
        private bool Running;
        private bool RunPending;
        private bool Disposed;
        private CancellationTokenSource Waiting;

        public TaskTimer(Func<Task> action)
        {
            this.Action = action;
        }

        // Runs the action now and, when interval is above 0, again that many milliseconds after each run.
        public void Restart(int interval)
        {
            lock (this.Key)
            {
                this.Interval = interval;
            }

            this.RunAgain();
        }

        public void RunAgain()
        {
            lock (this.Key)
            {
                if (this.Disposed)
                {
                    return;
                }

                this.Waiting?.Cancel();
                this.Waiting = null;

                if (this.Running)
                {
                    this.RunPending = true;
                    return;
                }

                this.Running = true;
            }

            Task.Run(this.RunLoop).Forget();
        }

        private async Task RunLoop()
        {
            while (true)
            {
                try
                {
                    await this.Action();
                }
                catch (Exception)
                {
                }

                lock (this.Key)
                {
                    if (this.RunPending && !this.Disposed)
                    {
                        this.RunPending = false;
                        continue;
                    }

                    this.Running = false;
                    if (this.Interval > 0 && !this.Disposed)
                    {
                        var waiting = this.Waiting = new CancellationTokenSource();
                        Task.Delay(this.Interval, waiting.Token).ContinueWith(
                            _ => this.RunAgain(),
                            TaskContinuationOptions.OnlyOnRanToCompletion);
                    }

                    return;
                }
            }
        }

        public void Dispose()
        {
            lock (this.Key)
            {
                this.Disposed = true;
                this.Waiting?.Cancel();
                this.Waiting = null;
            }
        }
    }
}
