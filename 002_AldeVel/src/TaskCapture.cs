using System;
using System.Threading.Tasks;

namespace AldeVel
{
    /// <summary>Runs background work started from UI events so that its failure is logged instead of lost.</summary>
    internal static class TaskCapture
    {
        public static void Catch(Task task) { Catch(task, e => SessionLog.Failure("background task failed", e, "ui")); }

        public static void Catch(Task task, Action<Exception> failed)
        {
            if (task == null) return;
            task.ContinueWith(t => failed(t.Exception.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>Waits for <paramref name="task"/> until it ends or <paramref name="cancelled"/> turns true.</summary>
        public static async Task WithCancellation(Task task, Func<bool> cancelled)
        {
            while (!task.IsCompleted)
            {
                if (cancelled()) { Catch(task); return; }
                await Task.WhenAny(task, Task.Delay(25));
            }
            await task;
        }
    }
}
