using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Com
{
    /// <summary>
    /// Runs its tasks on a fixed set of its own threads, STA where the platform has apartments,
    /// so that a thread-local server object is always called on the thread that made it.
    /// </summary>
    public class StaScheduler : TaskScheduler, IDisposable
    {
        private readonly BlockingCollection<Task> _tasks = new BlockingCollection<Task>();
        private readonly List<Thread> _threads;

        public StaScheduler(int threads)
        {
            if (threads < 1)
                throw new ArgumentOutOfRangeException("threads");
            _threads = new List<Thread>(threads);
            for (int i = 0; i < threads; i++)
            {
                var thread = new Thread(Run) { IsBackground = true, Name = "StaScheduler" };
                thread.TrySetApartmentState(ApartmentState.STA);
                _threads.Add(thread);
                thread.Start();
            }
        }

        public override int MaximumConcurrencyLevel => _threads.Count;

        private void Run()
        {
            foreach (var task in _tasks.GetConsumingEnumerable())
                TryExecuteTask(task);
        }

        protected override void QueueTask(Task task)
        {
            _tasks.Add(task);
        }

        /// <summary>
        /// Never inline: a task must run on one of this scheduler's threads.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return false;
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return _tasks.ToArray();
        }

        /// <summary>
        /// Lets the threads finish the queued tasks and end; a hung thread is not waited on.
        /// </summary>
        public void Dispose()
        {
            _tasks.CompleteAdding();
        }
    }
}
