/*
 * Small extension helpers: awaiting a task with a deadline, checking strings for null or
 * whitespace, converting to Unix seconds, and adding disposables to a CompositeDisposable.
 */
using System;
using System.Threading.Tasks;

namespace EvmeRen.Utils
{
    static class Extensions
    {
        public static async Task Timeout(this Task task, TimeSpan timeout)
        {
            var delayTask = Task.Delay(timeout);
            // On timeout only the wait ends. The delay is not cancelled and the original task
            // keeps running.
            var isTimeout = (await Task.WhenAny(task, delayTask)) == delayTask;
            if (isTimeout)
            {
                throw new TimeoutException();
            }
            // Awaiting the finished task rethrows its exception, if it had one.
            await task;
        }

        public static async Task<T> Timeout<T>(this Task<T> task, TimeSpan timeout)
        {
            await ((Task)task).Timeout(timeout);
            // The task has already finished at this point, so its result is returned at once.
            return await task;
        }

        public static bool IsNullOrWhiteSpace(this string str)
        {
            return String.IsNullOrWhiteSpace(str);
        }

        public static long ToUnixTimeSeconds(this DateTimeOffset targetTime)
        {
            targetTime = targetTime.ToUniversalTime();
            // The cast truncates toward zero, so 1.9 seconds after the epoch gives 1, and 1.5
            // seconds before it gives -1.
            return (long)(targetTime - DateTimeOffsetHelper.UNIX_EPOCH).TotalSeconds;
        }

        public static T AddTo<T>(this T item, CompositeDisposable collection)
            where T : IDisposable
        {
            collection.Add(item);
            return item;
        }
    }
}
