using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Hi.Parallels;

/// <summary>
/// Runs each task at once, on the thread that starts it.
/// </summary>
public class CurrentThreadTaskScheduler : TaskScheduler
{
    protected override void QueueTask(Task task) => TryExecuteTask(task);

    protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => TryExecuteTask(task);

    protected override IEnumerable<Task> GetScheduledTasks() => Array.Empty<Task>();
}
