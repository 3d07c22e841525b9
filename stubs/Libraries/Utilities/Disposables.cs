// Stand-in for the larger program's Utilities library: disposables, logging types, Void and Forget.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Utilities
{
    public sealed class DisposableSet : IDisposable
    {
        private readonly List<IDisposable> Items = new List<IDisposable>();

        public void AddRange(params IDisposable[] items)
        {
            lock (this.Items)
            {
                this.Items.AddRange(items);
            }
        }

        public void Dispose()
        {
            IDisposable[] items;
            lock (this.Items)
            {
                items = this.Items.ToArray();
                this.Items.Clear();
            }

            foreach (var item in items)
            {
                item.Dispose();
            }
        }
    }

    public sealed class ExplicitDisposable : IDisposable
    {
        public static readonly IDisposable Empty = new ExplicitDisposable(null);

        private Action OnDispose;

        private ExplicitDisposable(Action onDispose)
        {
            this.OnDispose = onDispose;
        }

        public static IDisposable Create(Action onDispose)
        {
            return new ExplicitDisposable(onDispose);
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref this.OnDispose, null)?.Invoke();
        }
    }

    public enum LogType
    {
        INFO,
        ERROR,
        SERVER
    }

    public interface IGlobalLogger
    {
        void GlobalLog(LogType type, string message, bool important);

        void Log(LogType type, int browserId, string message, bool important);
    }

    public interface IThreadLogger
    {
    }

    public sealed class Void
    {
        public static readonly Void Instance = new Void();

        private Void()
        {
        }
    }

    public static class TaskExtensions
    {
        // Lets the task run on its own; its error is observed so that it is not raised as unobserved.
        public static void Forget(this Task task)
        {
            task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
