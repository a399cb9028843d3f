// Stand-in for System.WindowsRuntimeSystemExtensions (System.Runtime.WindowsRuntime), which no
// registry here serves: lets `await` take a WinRT IAsyncOperation<T> or
// IAsyncOperationWithProgress<T,P> by completing a Task from the operation's Completed handler.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> operation)
        {
            var completion = new TaskCompletionSource<TResult>();
            operation.Completed = (op, status) => Complete(completion, status, () => op.GetResults(), op.ErrorCode);
            return completion.Task.GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> operation)
        {
            var completion = new TaskCompletionSource<TResult>();
            operation.Completed = (op, status) => Complete(completion, status, () => op.GetResults(), op.ErrorCode);
            return completion.Task.GetAwaiter();
        }

        private static void Complete<TResult>(TaskCompletionSource<TResult> completion, AsyncStatus status, Func<TResult> results, Exception error)
        {
            if (status == AsyncStatus.Completed)
                completion.TrySetResult(results());
            else if (status == AsyncStatus.Canceled)
                completion.TrySetCanceled();
            else
                completion.TrySetException(error ?? new InvalidOperationException("The operation ended with status " + status + "."));
        }
    }
}
