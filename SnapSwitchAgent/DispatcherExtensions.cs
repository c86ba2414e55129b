using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace SnapSwitch
{
    /// <summary>
    /// Awaitable forms of <see cref="Dispatcher.BeginInvoke(Action)"/>, which is all the phone's
    /// dispatcher offers.
    /// </summary>
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Queues an action on the dispatcher's thread; the task completes when it has run.
        /// </summary>
        public static Task InvokeAsync(this Dispatcher dispatcher, Action action)
        {
            return dispatcher.InvokeAsync<object>(() =>
            {
                action();
                return null;
            });
        }

        /// <summary>
        /// Queues a function on the dispatcher's thread; the task gives its result, or its exception.
        /// </summary>
        public static Task<TResult> InvokeAsync<TResult>(this Dispatcher dispatcher, Func<TResult> function)
        {
            var completion = new TaskCompletionSource<TResult>();
            dispatcher.BeginInvoke(() =>
            {
                try
                {
                    completion.SetResult(function());
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            });
            return completion.Task;
        }
    }
}
