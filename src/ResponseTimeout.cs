/*
 * Adds awaitable timeouts to tasks: whichever finishes first, the task or a delay, decides between
 * TimeoutException and the task's own outcome.
 */
using System;
using System.Threading.Tasks;

namespace MobileTechnician
{
    public static class ResponseTimeout
    {
        /// <summary>
        /// HTTP応答がTimeSpan以内に来なかったら、TimeoutException例外
        /// </summary>
        public static async Task Timeout(this Task task, TimeSpan timeout)
        {
            var timeoutTask = Task.Delay(timeout);
            if ((await Task.WhenAny(task, timeoutTask)) == timeoutTask) throw new TimeoutException();
            // Awaiting the finished task rethrows its own exception.
            await task;
        }

        public static async Task<T> Timeout<T>(this Task<T> task, TimeSpan timeout)
        {
            // Reuses the non-generic check; the second await only reads the finished result.
            await ((Task)task).Timeout(timeout);
            return await task;
        }
    }
}
