/*
 * Runs display work in order on one long-running background thread, apart from calls made from the
 * display thread itself. Schedule and TaskFactory callers feed TaskQueue through QueueTask.
 * RunLoop drains the queue in batches of up to 1024 tasks. It creates the thread's display context
 * when work first arrives, holds a GlContextLock across each batch, and deletes the context after
 * an idle wait when GlResidentNum is zero. Dispose cancels the loop and waits for it before
 * disposing the queue.
 */
using Hi.Disp;
using Resources.Text;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Conversions
{
    internal class DispTaskScheduler: TaskScheduler,IDisposable
    {
        /// <summary>
        /// How long RunLoop blocks waiting for a task before it treats the scheduler as idle;
        /// cancellation ends the wait sooner.
        /// </summary>
        internal static readonly TimeSpan IdleTimeout=TimeSpan.FromSeconds(2);

        private Task LoopTask {get;}

        /// <summary>
        /// Bounded by the constructor capacity of 1024*1024, so once the queue is full, Add in
        /// QueueTask blocks until the loop takes tasks.
        /// </summary>
        private BlockingCollection<Task> TaskQueue {get;}

        private CancellationTokenSource CancellationSource {get;}=new CancellationTokenSource();

        private Hi.Parallels.CurrentThreadTaskScheduler InlineScheduler {get;}=new Hi.Parallels.CurrentThreadTaskScheduler();

        private bool _disposed;

        public DispTaskScheduler()
        :this(1024*1024)
        { }
        private DispTaskScheduler(int cap=1024*1024)
        {
            this.TaskQueue=new BlockingCollection<Task>(cap);
            this.LoopTask=Task.Factory.StartNew(RunLoop,CancellationSource.Token,TaskCreationOptions.LongRunning|TaskCreationOptions.DenyChildAttach,TaskScheduler.Default);
        }

        private void RunLoop()
        {
            var batchSize=1024;
            while(!CancellationSource.IsCancellationRequested)
            {
                var tasks=new List<Task>(batchSize);
                try
                {
                    // Cancellation throws OperationCanceledException, which is caught here so the
                    // non-blocking drain below still runs once before the loop condition ends the
                    // loop.
                    if(TaskQueue.TryTake(out var t,(int)IdleTimeout.TotalMilliseconds,CancellationSource.Token))
                    {
                        tasks.Add(t);
                    }
                    else
                    {
                        // A timeout releases the display context only if this thread has one and
                        // no GL residents remain; the next batch creates the context again.
                        if(DispEngine.IsOnDispThread&&DispEngine.GlResidentNum==0)
                        {
                            DispEngine.DeleteDispContext();
                        }
                    }
                }
                catch(OperationCanceledException)
                { }
                // Tops up the batch without waiting: with 1500 tasks queued, TryTake above takes
                // one, this loop takes 1023 more, and the other 476 wait for the next iteration.
                while(tasks.Count<batchSize&&TaskQueue.TryTake(out var t))
                {
                    tasks.Add(t);
                }
                if(tasks.Count>0)
                {
                    // The loop thread becomes the display thread only when work arrives.
                    if(!DispEngine.IsOnDispThread)
                    {
                        DispEngine.CreateThreadLocalDispContext();
                    }
                    // One lock spans the whole batch, so every task in it runs with the GL context
                    // held and the lock is not taken once per task.
                    using(new GlContextLock())
                    {
                        foreach(var task in tasks)
                        {
                            // TryExecuteTask stores a task's exception in that task, so one
                            // failing task does not stop the rest of the batch.
                            TryExecuteTask(task);
                        }
                        tasks.Clear();
                    }
                }
            }
            if(DispEngine.IsOnDispThread)
            {
                DispEngine.DeleteDispContext();
            }
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return TaskQueue.ToArray();
        }
        protected override void QueueTask(Task task)
        {
            // After disposal the task is dropped and never runs, so nothing waiting on it
            // completes.
            if(this._disposed)
            {
                return;
            }
            try
            {
                this.TaskQueue.Add(task);
            }
            catch(System.ObjectDisposedException)
            {
                // dispose between the fast path and Add: task stays un-executed.
            }
        }
        protected override bool TryExecuteTaskInline(Task task,bool taskWasPreviouslyQueued)
        {
            // Never inlines, so a thread waiting on one of these tasks blocks until the loop
            // thread runs it.
            return false;
        }
        protected virtual void Release(bool disposing)
        {
            if(this._disposed)
            {
                return;
            }
            this._disposed=true;
            if(disposing)
            {
                // RunLoop must finish before the token source and queue it uses are disposed, so
                // Dispose must not be called from a task on the loop thread, which would wait on
                // itself.
                this.CancellationSource.Cancel();
                this.LoopTask.Wait();
                this.CancellationSource.Dispose();
                this.TaskQueue.Dispose();
            }
        }
        public void Dispose()
        {
            this.Release(true);
            GC.SuppressFinalize(this);
        }

        public Task Schedule(Task task)
        {
            if(this._disposed)
            {
                return task;
            }
            // A caller already on the display thread, such as a task inside a running batch,
            // starts its task on InlineScheduler, because a queued task could not run until that
            // batch ends.
            if(DispEngine.IsOnDispThread)
            {
                task.Start(InlineScheduler);
            }
            else
            {
                task.Start(this);
            }
            return task;
        }
        public Task<T> Schedule<T>(Task<T> task)
        {
            if(this._disposed)
            {
                return task;
            }
            if(DispEngine.IsOnDispThread)
            {
                task.Start(this.InlineScheduler);
            }
            else
            {
                task.Start(this);
            }
            return task;
        }
        public Task ScheduleDisposable(IDisposable disposable)
        {
            return Schedule(new Task((a)=>(a as IDisposable)?.Dispose(),disposable));
        }
        internal static void RunStressTest()
        {
            using var taskScheduler=new DispTaskScheduler();
            // StartNew on this factory calls QueueTask directly, so it skips the disposed and
            // display-thread checks in Schedule.
            var taskFactory=new TaskFactory(taskScheduler);
            {
                // All 100 tasks print the same thread id, because every one runs on the single
                // loop thread. They finish before the scheduler is disposed.
                Task.WaitAll(Enumerable.Range(0,100).Select(a=>taskFactory.StartNew((n)=>{Console.WriteLine($"{StringResources.GetString241()}{System.Threading.Thread.CurrentThread.ManagedThreadId}{StringResources.GetString242()}{n}{StringResources.GetString243()}");System.Threading.Thread.Sleep(1);Console.WriteLine($"{StringResources.GetString241()}{System.Threading.Thread.CurrentThread.ManagedThreadId}{StringResources.GetString242()}{n}{StringResources.GetString244()}");},a)).ToArray());
            }
        }
    }
}
