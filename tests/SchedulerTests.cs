/*
 * Checks the order in which ThreadScheduler runs its tasks. A gate task holds the worker while
 * timed and immediate tasks are queued and one timed task is removed. The gate is then released,
 * and the order the tasks ran in is compared. Immediate tasks come first in insertion order, then
 * timed tasks by due time, with delay 0 first.
 */
using System.Collections.Generic;
using System.Threading;
using Velletra.Base.Scheduler;
using Xunit;

public class SchedulerTests
{
    [Fact]
    public void TasksRunImmediateFirstThenByDueTimeAndRemovedOnesNever()
    {
        var ran = new List<string>();
        var done = new ManualResetEventSlim();
        using (var scheduler = new ThreadScheduler())
        {
            // Held up until every task is in, so the order is the scheduler's alone.
            var gate = new ManualResetEventSlim();
            scheduler.InsertTaskImmediate(() => gate.Wait(), "gate");
            scheduler.InsertTask(0.3, () => { ran.Add("late"); done.Set(); });
            scheduler.InsertTask(0.1, () => ran.Add("soon"));
            var removed = scheduler.InsertTask(0.2, () => ran.Add("removed"));
            scheduler.InsertTask(0, () => ran.Add("now"));
            scheduler.InsertTaskImmediate(() => ran.Add("immediate 1"), "1");
            scheduler.InsertTaskImmediate(() => ran.Add("immediate 2"), "2");
            scheduler.RemoveTask(removed);
            gate.Set();

            // Only the "late" task sets done, and at 0.3 it is due last, so this wait also covers
            // every earlier task.
            Assert.True(done.Wait(5000));
        }
        Assert.Equal(new[] { "immediate 1", "immediate 2", "now", "soon", "late" }, ran);
    }
}
