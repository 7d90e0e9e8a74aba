using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Forma
{
    /// <summary>
    /// Runs tasks either sequentially or concurrently based on configuration.
    /// Uses SemaphoreSlim to control concurrency.
    /// </summary>
    public class BasicTaskRunner
    {
        private readonly bool AllowConcurrency;
        private readonly List<Task> Tasks = new();
        /// <summary>
        /// The semaphore is static, so at most six concurrent actions run across all runner
        /// instances, not six per runner.
        /// </summary>
        private static readonly SemaphoreSlim semaphore = new(6);

        public BasicTaskRunner(bool allowConcurrency)
        {
            AllowConcurrency = allowConcurrency;
        }

        /// <summary>
        /// Adds a task to the runner and immediately executes it. 
        /// If concurrency is enabled, the task runs on a background thread.
        /// </summary>
        /// <param name="a">The action to execute</param>
        public void AddTask(Action a)
        {
            if (AllowConcurrency)
                Tasks.Add(Task.Run(() =>
                {
                    // Waiting happens inside the pool thread, so queued tasks each hold a thread
                    // while blocked on the semaphore.
                    semaphore.Wait();
                    try
                    {
                        a();
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }));
            else
            {
                // In sequential mode an exception from the action propagates straight out of
                // AddTask instead of surfacing at Finish.
                a();
                Tasks.Add(Task.CompletedTask);
            }
        }

        /// <summary>
        /// Adds a task to the runner and immediately executes it. 
        /// If concurrency is enabled, the task runs on a background thread.
        /// </summary>
        /// <typeparam name="T">The return type of the function</typeparam>
        /// <param name="func">The function to execute</param>
        public void AddTask<T>(Func<T> func)
        {
            if (AllowConcurrency)
                Tasks.Add(Task.Run(() =>
                {
                    semaphore.Wait();
                    try
                    {
                        return func();
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }));
            else
                Tasks.Add(Task.FromResult(func()));
        }
        
        /// <summary>
        /// Waits until all queued tasks are done.
        /// </summary>
        public void Finish()
        {
            if (Tasks.Count == 0)
                return;
            // WaitAll throws an AggregateException if any concurrent action threw.
            Task.WaitAll(Tasks.ToArray());
        }
        
        /// <summary>
        /// Returns a list of results from tasks that returned values.
        /// Any tasks that don't return values will be included as default values.
        /// </summary>
        /// <typeparam name="T">The type of the returned values</typeparam>
        /// <returns>List of results</returns>
        public List<T> GetResults<T>()
        {
            Finish();
            
            List<T> results = new List<T>();
            foreach (var task in Tasks)
            {
                // Order of results follows the order tasks were added; a Task<T> of a different T
                // also yields default.
                if (task is Task<T> t)
                {
                    results.Add(t.Result);
                }
                else
                    results.Add(default(T));
            }
            return results;
        }
    }
}
