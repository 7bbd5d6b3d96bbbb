// Stand-in for the ISYS scheduler library: each task runs on the thread pool at once and then every
// interval, never twice at the same time; an exception is written out and the schedule goes on.
// Stop waits for the runs under way.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace TaskScheduler
{
    public class AsyncScheduledTask
    {
        private readonly Action _action;
        private int _running;

        public AsyncScheduledTask(Action action, TimeSpan interval)
        {
            _action = action;
            Interval = interval;
        }

        public TimeSpan Interval { get; }

        public TimeSpan Timeout { get; set; } = System.Threading.Timeout.InfiniteTimeSpan;

        internal void Run()
        {
            if (Interlocked.Exchange(ref _running, 1) == 1) return;
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                _action();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Scheduled task {_action.Method.Name} failed: {ex}");
            }
            finally
            {
                if (Timeout > TimeSpan.Zero && watch.Elapsed > Timeout)
                {
                    Console.WriteLine($"Scheduled task {_action.Method.Name} ran for {watch.Elapsed}, longer than its timeout of {Timeout}");
                }
                _running = 0;
            }
        }
    }

    public class Scheduler
    {
        private readonly List<AsyncScheduledTask> _tasks = new List<AsyncScheduledTask>();
        private readonly List<Timer> _timers = new List<Timer>();
        private bool _started;

        public void Start()
        {
            lock (_timers)
            {
                _started = true;
                _tasks.ForEach(Schedule);
            }
        }

        public void Stop()
        {
            lock (_timers)
            {
                _started = false;
                foreach (Timer timer in _timers)
                {
                    using (ManualResetEvent done = new ManualResetEvent(false))
                    {
                        if (timer.Dispose(done)) done.WaitOne();
                    }
                }
                _timers.Clear();
            }
        }

        public void AddTask(AsyncScheduledTask task)
        {
            lock (_timers)
            {
                _tasks.Add(task);
                if (_started) Schedule(task);
            }
        }

        private void Schedule(AsyncScheduledTask task)
        {
            _timers.Add(new Timer(x => task.Run(), null, TimeSpan.Zero, task.Interval));
        }
    }
}
