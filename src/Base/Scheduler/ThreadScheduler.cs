/*
 * Runs queued actions one at a time on a background thread of its own, ordered by due time in
 * Stopwatch ticks and then by insertion count. Insert and RemoveTask change the sorted set under
 * its lock and pulse it. Run sleeps on the same monitor until the earliest task is due, takes it
 * out, and runs it outside the lock so that other threads can insert while it runs. Dispose clears
 * the running flag and wakes the thread, which then returns without running the tasks that are
 * left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Velletra.Base.Core;

namespace Velletra.Base.Scheduler
{
    /// <summary>
    /// An IScheduler with a thread of its own, running the tasks in due-time order (immediate
    /// ones first, each kind in the order inserted) until Dispose.
    /// </summary>
    public class ThreadScheduler : IScheduler, IDisposable
    {
        private class ScheduledTask : IScheduledHandle
        {
            public long due;
            public long order;
            public Action action;
            public string name;
        }

        private class TaskOrder : IComparer<ScheduledTask>
        {
            public int Compare(ScheduledTask a, ScheduledTask b)
            {
                // Ties on due time fall back to the insertion count, which differs for every task,
                // so the SortedSet never sees two tasks as equal and drops one as a duplicate.
                var c = a.due.CompareTo(b.due);
                return c != 0 ? c : a.order.CompareTo(b.order);
            }
        }

        private readonly SortedSet<ScheduledTask> tasks = new SortedSet<ScheduledTask>(new TaskOrder());
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Thread thread;
        private long inserted;
        private bool running = true;

        public ThreadScheduler()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "ThreadScheduler" };
            thread.Start();
        }

        public IScheduledHandle InsertTask(double seconds, Action action, string name = null)
        {
            // The due time is in Stopwatch ticks: 0.5 s at a Frequency of 10,000,000 ticks per
            // second lands 5,000,000 ticks after now. A zero or negative delay is already due at
            // the next check.
            return Insert(clock.ElapsedTicks + (long)(seconds * Stopwatch.Frequency), action, name);
        }

        public IScheduledHandle InsertTaskImmediate(Action action, string name)
        {
            // ElapsedTicks is never negative, so long.MinValue sorts before every timed task, and
            // the insertion count keeps immediate tasks in their insertion order.
            return Insert(long.MinValue, action, name);
        }

        private IScheduledHandle Insert(long due, Action action, string name)
        {
            lock (tasks)
            {
                var task = new ScheduledTask { due = due, order = inserted++, action = action, name = name };
                tasks.Add(task);
                // Wakes Run so that it works out its wait again, since the new task may be due
                // sooner than the one it was sleeping for.
                Monitor.Pulse(tasks);
                return task;
            }
        }

        public void RemoveTask(IScheduledHandle handle)
        {
            // A null handle, or one from another scheduler, is ignored; a task that has already
            // run is no longer in the set, so Remove finds nothing.
            if (handle is ScheduledTask task)
            {
                lock (tasks)
                {
                    tasks.Remove(task);
                }
            }
        }

        private void Run()
        {
            while (true)
            {
                ScheduledTask task;
                lock (tasks)
                {
                    while (true)
                    {
                        if (!running)
                            return;
                        if (tasks.Count > 0)
                        {
                            var now = clock.ElapsedTicks;
                            if (tasks.Min.due <= now)
                                break;
                            // Converts the remaining ticks to milliseconds: 2,500,000 ticks at
                            // 10,000,000 per second gives 250 ms. The +1 covers the truncating
                            // division, the clamp keeps the int cast in range, and the loop checks
                            // again after every wake.
                            var wait = (tasks.Min.due - now) * 1000 / Stopwatch.Frequency;
                            Monitor.Wait(tasks, (int)System.Math.Min(wait + 1, int.MaxValue));
                        }
                        else
                        {
                            Monitor.Wait(tasks);
                        }
                    }
                    // The task is taken out while the lock is still held, so RemoveTask can no
                    // longer reach it.
                    task = tasks.Min;
                    tasks.Remove(task);
                }

                // A failing task is only logged, and the loop goes on to the next one.
                try
                {
                    task.action();
                }
                catch (Exception e)
                {
                    DebugOutput.Warning($"Scheduled task {task.name} failed: {e}");
                }
            }
        }

        /// <summary>
        /// Stops the thread; tasks not yet run are dropped.
        /// </summary>
        public void Dispose()
        {
            lock (tasks)
            {
                // Run checks this after each wake and after each task, so a task that is running
                // is not cut short.
                running = false;
                Monitor.Pulse(tasks);
            }
        }
    }
}
