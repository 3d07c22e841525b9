using System.Threading;

namespace CefSharpShared
{
    public static class ProgressOperationExtensions
    {
        private sealed class TotalProgressOperation : ITotalProgressOperation
        {
            private readonly IProgressOperation Operation;
            private readonly int Total;
            private int Done;

            public TotalProgressOperation(IProgressOperation operation, int total)
            {
                this.Operation = operation;
                this.Total = total;
            }

            public void Increment()
            {
                var done = Interlocked.Increment(ref this.Done);
                // A total of zero or less reports 100. Otherwise integer division rounds down: 3
                // of 8 gives 37. Interlocked keeps the count exact across threads.
                this.Operation.SetPercentage(this.Total <= 0 ? 100 : done * 100 / this.Total);
            }
        }

        public static ITotalProgressOperation AsTotal(this IProgressOperation operation, int total)
        {
            return new TotalProgressOperation(operation, total);
        }
    }
}
