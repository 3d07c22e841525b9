using System;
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

        public void Dispose()
        {
            ExitTaskSource.TrySetResult(0);
        }
    }
}
