using System;

namespace Velletra.Base.Scheduler
{
    /// <summary>
    /// Names a task that was inserted, so that it can be removed before it runs.
    /// </summary>
    public interface IScheduledHandle
    {
    }

    /// <summary>
    /// Runs tasks one at a time on the scheduler's own thread.
    /// </summary>
    public interface IScheduler
    {
        /// <summary>
        /// Runs the action once, no sooner than the given seconds from now.
        /// </summary>
        IScheduledHandle InsertTask(double seconds, Action action, string name = null);

        /// <summary>
        /// Runs the action before any timed task, after the immediate ones inserted earlier.
        /// </summary>
        IScheduledHandle InsertTaskImmediate(Action action, string name);

        /// <summary>
        /// Cancels a task that has not started; null or a task already run is ignored.
        /// </summary>
        void RemoveTask(IScheduledHandle handle);
    }
}
