// Stand-in for the Windows Runtime's Windows.Foundation async types, which do not exist on this
// platform. It holds only the members that src/Program.cs calls.
using System;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started,
        Completed,
        Canceled,
        Error
    }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }

        Exception ErrorCode { get; }

        TResult GetResults();
    }

    /// <summary>
    /// Runs its work when it is made, so a handler set afterwards is called at once, as the
    /// runtime does for a handler set after the operation finished.
    /// </summary>
    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly TResult result;
        private readonly AsyncStatus status;
        private AsyncOperationCompletedHandler<TResult> completed;

        public AsyncOperation(Func<TResult> work)
        {
            try
            {
                result = work();
                status = AsyncStatus.Completed;
            }
            catch (Exception ex)
            {
                // What the work threw is reported through ErrorCode, as the runtime reports a
                // failed operation.
                ErrorCode = ex;
                status = AsyncStatus.Error;
            }
        }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get
            {
                return completed;
            }
            set
            {
                completed = value;
                if (value != null)
                {
                    value(this, status);
                }
            }
        }

        public Exception ErrorCode { get; private set; }

        public TResult GetResults()
        {
            return result;
        }
    }
}
