/*
 * Runs queued work one item at a time, in queue order, on a chain of task continuations. Enqueue
 * wraps actions in tasks and adds them to a blocking queue, either at once or after a one-shot
 * timer. Start resets the stopped signal and begins the chain. Each step of the chain takes one
 * task, runs it synchronously and schedules the next step. Stop queues a null marker and blocks
 * until the chain reaches it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Timers;

namespace System.Threading
{
    public class ActiveObject : IActiveObject
    {
        private readonly BlockingCollection<Task> _blockingCollection = new BlockingCollection<Task>();
        private readonly string _name = string.Empty;
        private readonly ManualResetEventSlim _stopped = new ManualResetEventSlim();
        /// <summary>
        /// Builds the first step of the chain. The constructor that takes a scheduler replaces this
        /// factory, so that step runs on that scheduler.
        /// </summary>
        private TaskFactory _factory = new TaskFactory();


        public ActiveObject(string name)
        {
            _name = name;
        }

        public ActiveObject(string name, TaskScheduler scheduler)
        {
            _name = name;
            _factory = new TaskFactory(scheduler);
        }

        public void Enqueue(Action action, Action callback, int delay = 0)
        {
            var task = new Task(action);
            // The callback is a continuation, so it runs after the action finishes, whether or not
            // the action threw. It runs outside the queue's one-at-a-time order.
            task.ContinueWith(t => callback());
            EnqueueTask(task, delay);
        }

        public void Enqueue(Action action, int delay = 0)
        {
            Enqueue(new Task(action), delay);
        }

        public void Enqueue(Task task, int delay = 0)
        {
            EnqueueTask(task, delay);
        }

        private void TaskAction()
        {
            // The variable is declared first and assigned afterwards, so the lambda can refer to
            // itself when it schedules the next step.
            Action<Task> recursive = null;
            recursive = antecedent =>
                            {
                                if (_blockingCollection.IsCompleted == false)
                                {
                                    {
                                        // Blocks this step's thread until an item is queued.
                                        var task = _blockingCollection.Take();
                                        if (task != null)
                                        {
                                            task.RunSynchronously();
                                            // antecedent has already completed, so the next step is
                                            // scheduled at once.
                                            antecedent.ContinueWith(recursive);
                                        }
                                        else
                                        {
                                            _stopped.Set();
                                        }
                                    }
                                }
                            };
            _factory
                .StartNew(() => { })
                .ContinueWith(recursive);
        }

        private void EnqueueTask(Task task, int delay)
        {
            if (delay > 0)
            {
                // Delay is in milliseconds, and the task joins the queue only when the timer
                // fires. So Enqueue(a, 500) followed by Enqueue(b) runs b first.
                var timer = new System.Timers.Timer {AutoReset = false, Interval = delay};
                timer.Elapsed += (s, e) => _blockingCollection.TryAdd(task);
                timer.Enabled = true;
            }
            else
            {
                _blockingCollection.TryAdd(task);
            }
        }

        public void Start()
        {
            // The signal is reset first, so a later Stop waits for this chain's marker and not for
            // a signal left set by an earlier run.
            _stopped.Reset();
            TaskAction();
        }

        public void Stop()
        {
            // The null marker stops processing once the tasks queued before it have run. The wait is
            // for the step of the chain that takes the marker.
            Enqueue((Task) null);
            _stopped.Wait();
        }
    }
}
