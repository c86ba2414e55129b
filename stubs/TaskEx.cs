// Stand-in for TaskEx from the Async package (Microsoft.Bcl.Async), which is not served here.
// Only the members the project calls; each hands on to Task.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace System.Threading.Tasks
{
    /// <summary>
    /// The Async package's task helpers, handing on to <see cref="Task"/>.
    /// </summary>
    public static class TaskEx
    {
        /// <summary>
        /// Queues an action on the thread pool.
        /// </summary>
        public static Task Run(Action action)
        {
            return Task.Run(action);
        }

        /// <summary>
        /// Queues a function on the thread pool and gives its result.
        /// </summary>
        public static Task<TResult> Run<TResult>(Func<TResult> function)
        {
            return Task.Run(function);
        }

        /// <summary>
        /// Yields back to the current context once.
        /// </summary>
        public static YieldAwaitable Yield()
        {
            return Task.Yield();
        }

        /// <summary>
        /// Completes when every task has completed.
        /// </summary>
        public static Task WhenAll(IEnumerable<Task> tasks)
        {
            return Task.WhenAll(tasks);
        }
    }
}
