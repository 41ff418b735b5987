/*
 * Runs code on simulated time, where delays finish when a virtual clock jumps ahead rather than as
 * wall time passes. Work posted through Run goes to a single-threaded task scheduler, and one loop
 * drains its queue. Each task it runs gets a continuation that puts the task's id on a second
 * queue, and a second loop drains that queue. When such a report clears the last in-flight task
 * and no released waiter is still resuming, the clock jumps to the earliest pending due time and
 * completes every wait due by then. Pause blocks these jumps, and Stop ends both loops and cancels
 * pending waits.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using UnityEngine;
using App.Caching;
using App.Text;

namespace LORVIBEX.Simulation
{
    public class SimTimeService : LORVIBEX.ServerObjects.ITimeService
    {
		/// <summary>
		/// Holds simulated time; Now and every Delay overload read or wait on it.
		/// </summary>
		private VirtualClock clock;
        private SimTaskScheduler taskScheduler;
        private SimSyncContext syncContext;
        /// <summary>
        /// Tasks queued to the scheduler; ConsumeTaskQueue drains it.
        /// </summary>
        private AsyncQueue<Task> taskQueue;
        /// <summary>
        /// Ids of tasks that have finished running; StartSimulator drains it and may advance the
        /// clock.
        /// </summary>
        private AsyncQueue<int> checkEventQueue;

        /// <summary>
        /// Both drain loops test this flag only after each wake-up, so Stop ends them once their
        /// current wait returns.
        /// </summary>
        private bool stop = false;

        public DateTime Now
        {
            get{return clock.CurrentTime();}
        }

        public DateTime UtcNow
        {
            get{return clock.CurrentTime().ToUniversalTime();}
        }

        public bool IsRealTime
        {
            get{return false;}
        }


        /// <summary>
        /// Shared by both queues and the clock, so cancelling it reaches queue waits and every
        /// pending delay.
        /// </summary>
        private CancellationTokenSource cancel = new CancellationTokenSource();

        public SimTimeService()
        {
            taskQueue = new AsyncQueue<Task>(cancel.Token);
            checkEventQueue = new AsyncQueue<int>(cancel.Token);

            clock = new VirtualClock(cancel.Token);
            taskScheduler = new SimTaskScheduler(clock, taskQueue, checkEventQueue);
            syncContext = new SimSyncContext(taskScheduler);
            // Both loops are async void and start before the constructor returns; exceptions
            // thrown in them are not passed to any caller.
            ConsumeTaskQueue();
            StartSimulator();
        }

        async public Task Delay(int milliseconds)
        {
            await clock.WaitMilliseconds(milliseconds);
        }

        async public Task Delay(int milliseconds, CancellationToken cancellationToken)
        {
            await clock.WaitMilliseconds(milliseconds, cancellationToken);
        }

        async public Task Delay(TimeSpan timespan)
        {
            await clock.WaitTimeSpan(timespan);
        }

        async public Task Delay(TimeSpan timespan, CancellationToken cancellationToken)
        {
            await clock.WaitTimeSpan(timespan, cancellationToken);
        }

        /// <summary>
        /// The callback runs as a task on the simulated scheduler, with the simulated context set,
        /// so awaits inside it resume through the same scheduler.
        /// </summary>
        public void Run(SendOrPostCallback d, object state = null)
        {
            syncContext.Post(d, state);
        }

        async void ConsumeTaskQueue()
        {
            while(!stop)
            {
                await taskQueue.WaitForItemAsync();
                // Runs every queued task before waiting again, including tasks queued by the tasks
                // it runs.
                while (!taskQueue.IsEmpty())
                    taskScheduler.RunNextTask();
            }
        }
        async void StartSimulator()
        {
            while(!stop)
            {
                await checkEventQueue.WaitForItemAsync();
                // Each dequeued id may release clock waiters, whose resumed code queues more tasks
                // for the other loop.
                while(!checkEventQueue.IsEmpty())
                {
                    taskScheduler.ProcessNextTime();
                }
            }
        }

        /// <summary>
        /// While paused the clock never advances, so Delay calls stay pending; Resume only clears
        /// the flag, and the next jump happens on the next task completion.
        /// </summary>
        public void Pause()
        {
            clock.SetPaused(true);
        }
        public void Resume()
        {
            clock.SetPaused(false);
        }

        public void Stop()
        {
            stop = true;
            // Ends all waits at once: each pending clock wait is removed and completed as
            // cancelled through its registration.
            cancel.Cancel();
        }

        public override string ToString()
        {
            // Appends the simulated time as milliseconds counted from DateTime.MinValue.
            return StringTable.GetString356() + (Now - DateTime.MinValue).TotalMilliseconds;

        }
    }
} // LORVIBEX namespace

namespace App.Caching
{
	/// <summary>
	/// Routes posted and sent callbacks onto the simulated scheduler and installs itself as the
	/// current context inside each callback.
	/// </summary>
	internal sealed class SimSyncContext : SynchronizationContext
	{
		readonly SimTaskScheduler scheduler;

        public SimSyncContext(SimTaskScheduler scheduler)
        {
            this.scheduler = scheduler;
        }

        public override SynchronizationContext CreateCopy() 
        {
        	return new SimSyncContext(scheduler);
        }

        public override void Post(SendOrPostCallback d, object state) 
        {
			Task.Factory.StartNew(()=>
			{
				// Setting the context here makes awaits inside d capture this context, so their
				// continuations come back through Post.
				SynchronizationContext.SetSynchronizationContext(this);
				d(state);
			}, new CancellationToken(), TaskCreationOptions.None, scheduler);
        }

        public override void Send(SendOrPostCallback d, object state)
        {
 			// RunSynchronously asks the scheduler's TryExecuteTaskInline, which runs the task at
 			// once without the completion bookkeeping of RunNextTask.
 			new Task(()=>
			{
				SynchronizationContext.SetSynchronizationContext(this);
				d(state);
			}).RunSynchronously(scheduler);
        }
	}
    /// <summary>
    /// Runs tasks one at a time from taskQueue and tracks each running task until its completion
    /// report is processed; the clock may advance only when none are tracked.
    /// </summary>
    internal class SimTaskScheduler : TaskScheduler
    {
        private AsyncQueue<int> checkEventQueue;
        private AsyncQueue<Task> taskQueue;
        private VirtualClock clock;

        public override int MaximumConcurrencyLevel { get{return 1;} }

        /// <summary>
        /// Two maps between a task id and the id of its completion continuation, kept in step: each
        /// entry is added and removed together with its mirror.
        /// </summary>
        private Dictionary<int, int> taskId2TaskCompleteSignalId = new Dictionary<int, int>();
        private Dictionary<int, int> taskCompleteSignalId2TaskId = new Dictionary<int, int>();

        public SimTaskScheduler(VirtualClock clock, AsyncQueue<Task> taskQueue, AsyncQueue<int> checkEventQueue)
        {
            this.clock = clock;
            this.taskQueue = taskQueue;
            this.checkEventQueue = checkEventQueue;
        }

        protected override void QueueTask(Task task)
        {
            taskQueue.Enqueue(task);
        }

        public void RunNextTask()
        {
            var task = taskQueue.Dequeue();

            // If the dequeued task is a tracked continuation, it is not run; its arrival counts as
            // the completion report.
            if(taskCompleteSignalId2TaskId.ContainsKey(task.Id))
            {
                OnTaskCompleted(task.Id);
                return;
            }

            // The continuation reports the original task's id, since t is the antecedent, once the
            // task ends in any state.
            var finalTask = task.ContinueWith(OnTaskFinished);
            
            taskCompleteSignalId2TaskId.Add(finalTask.Id, task.Id);
            taskId2TaskCompleteSignalId.Add(task.Id, finalTask.Id);

            // Called only after both map entries exist, so a report of the task finishing always
            // finds its entry.
            TryExecuteTask(task);
        }
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => TryExecuteTask(task);

                
        protected override IEnumerable<Task> GetScheduledTasks() => taskQueue.Snapshot();

        private void OnTaskFinished(Task t)
        {
            checkEventQueue.Enqueue(t.Id);
        }
        /// <summary>
        /// Takes the continuation id, drops both map entries and then checks whether the clock may
        /// jump.
        /// </summary>
        private void OnTaskCompleted(int finalTaskId)
        {
            var id = taskCompleteSignalId2TaskId[finalTaskId];
            taskCompleteSignalId2TaskId.Remove(finalTaskId);
            taskId2TaskCompleteSignalId.Remove(id);

            AdvanceIfIdle();
        }

        public void ProcessNextTime()
        {
            // The id is an antecedent task id queued by OnTaskFinished.
            var id = checkEventQueue.Dequeue();

            if(taskId2TaskCompleteSignalId.ContainsKey(id))
            {
                var completeHandle = taskId2TaskCompleteSignalId[id];
                OnTaskCompleted(completeHandle);
            }
            else
            {
                // Ids with no map entry, for example ones already cleared by RunNextTask, are only
                // logged.
                LORVIBEX.Platform.Instance.logger.Error(StringTable.GetString212() + id.ToString());
            }
        }

        private void AdvanceIfIdle()
        {
            // Example: one task still tracked, or a released waiter that has not resumed yet,
            // keeps the clock where it is.
            if(taskCompleteSignalId2TaskId.Count == 0 && clock.CanAdvance())
                clock.ReleaseDue();
        }
    }
	internal class VirtualClock
    {
        bool paused = false;
        /// <summary>
        /// Waits registered and not yet resumed; cancelled waits subtract themselves.
        /// </summary>
        int waitingEvents = 0;
        /// <summary>
        /// Waiters released by ReleaseDue that have not yet resumed; CanAdvance needs it at zero.
        /// </summary>
        int triggeredEvents = 0;
        /// <summary>
        /// Simulated milliseconds since the base time; it only changes in ReleaseDue.
        /// </summary>
        int elapsedMs = 0;

        CancellationToken cancelToken;

        public bool IsPaused()
        {
            return paused;
        }

        public void SetPaused(bool p)
        {
            paused = p;
        }

        public bool CanAdvance()
        {
            return waitingEvents > 0 && triggeredEvents == 0 && !IsPaused();
        }

        List<WaitEntry> events = new List<WaitEntry>();

        public VirtualClock(CancellationToken cancel)
        {
            cancelToken = cancel;

        }

        async public Task WaitMilliseconds(int milliseconds, CancellationToken ct)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, cancelToken);
            var linkedCt = linked.Token;
            // Due time is absolute: with elapsedMs 500 and a 250 ms wait, the entry is due at 750.
            WaitEntry ev = new WaitEntry(elapsedMs + milliseconds, linkedCt);
            events.Add(ev);            
            waitingEvents = waitingEvents + 1;
            // A cancelled wait that is not yet released leaves the list and ends cancelled.
            linkedCt.Register(() => { if (events.Remove(ev)) { waitingEvents = waitingEvents - 1; ev.GetCompletion().TrySetCanceled(); } });

            await ev.GetCompletion().Task;

            // Runs after release, and also when the await throws on cancellation, in which case
            // these decrements are skipped.
            triggeredEvents = triggeredEvents - 1;
            waitingEvents = waitingEvents - 1;
        }

        async public Task WaitMilliseconds(int milliseconds)
        {
            await WaitMilliseconds(milliseconds, new CancellationToken());
        }

        async public Task WaitTimeSpan(TimeSpan timespan)
        {
            // The cast truncates: 1.9 ms becomes 1.
            await WaitMilliseconds((int)timespan.TotalMilliseconds, new CancellationToken());
        }

        async public Task WaitTimeSpan(TimeSpan timespan, CancellationToken ct)
        {
            await WaitMilliseconds((int)timespan.TotalMilliseconds, ct);
        }   

        /// <summary>
        /// Jumps the clock to the smallest due time and completes all entries due by then. Example:
        /// dues 300, 100, 100 set elapsedMs to 100 and release two entries, raising triggeredEvents
        /// by 2.
        /// </summary>
        public void ReleaseDue()
        {
            if(events.Count == 0)
                return;

            int nextMs = events[0].GetDueTime();

            foreach(WaitEntry ev in events)
            {
                if(ev.GetDueTime() < nextMs)
                    nextMs = ev.GetDueTime();
            }

            elapsedMs = nextMs;

            var triggeringEvents = new List<WaitEntry>();

            foreach(WaitEntry ev in events)
            {
                if(ev.GetDueTime() <= elapsedMs)
                    triggeringEvents.Add(ev);
            }

            // Entries leave the list before completion, so a later cancellation finds nothing to
            // remove and cannot cancel a released wait.
            foreach(WaitEntry ev in triggeringEvents)
            {
                events.Remove(ev);
            }

            triggeredEvents += triggeringEvents.Count;

            // Completing the entries lets their awaiting code resume, which may register new waits
            // while this method runs.
            foreach(WaitEntry ev in triggeringEvents)
            {
                ev.GetCompletion().TrySetResult(true);
            }
        }

        public DateTime CurrentTime()
        {
            // Simulated time is a fixed base moment plus elapsedMs.
            return new DateTime(2021, 5, 25) + TimeSpan.FromMilliseconds(elapsedMs);
        }


        /// <summary>
        /// One pending wait: its absolute due time, its linked token and the completion source that
        /// the waiter awaits.
        /// </summary>
        private class WaitEntry
        {
            int sequence;
            int dueTime;

            CancellationToken cancellationToken;
            TaskCompletionSource<bool> trigger;

            public int GetSequence(){return sequence;}
            private void SetSequence(int i){sequence = i;}
            public int GetDueTime(){return dueTime;}
            private void SetDueTime(int i){dueTime = i;}
            public CancellationToken GetToken(){return cancellationToken;}
            private void SetToken(CancellationToken c){cancellationToken = c;}
            public TaskCompletionSource<bool> GetCompletion(){return trigger;}
            private void SetCompletion(TaskCompletionSource<bool> t){trigger = t;}       

            public WaitEntry(int dueTime, CancellationToken token)
            {
                this.SetDueTime(dueTime);
                this.SetToken(token);
                this.SetCompletion(new TaskCompletionSource<bool>(token));         
            }
        }



    }
} // App.Caching namespace
