// Stand-in of Silverlight's System.Windows.Threading: one UI thread with a work queue, its SynchronizationContext, DispatcherTimer.
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace System.Windows.Threading
{
    public class DispatcherOperation
    {
    }

    public class Dispatcher
    {
        private readonly Queue<Action> queue = new Queue<Action>();
        private Thread thread;
        private bool stopped;

        /// <summary>
        /// Until Run starts, no thread has access here, whereas Silverlight's dispatcher belongs to
        /// the UI thread from the start.
        /// </summary>
        public bool CheckAccess() => Thread.CurrentThread == thread;

        public DispatcherOperation BeginInvoke(Action a)
        {
            lock (queue)
            {
                queue.Enqueue(a);
                Monitor.Pulse(queue);
            }
            return new DispatcherOperation();
        }

        internal void Invoke(Action a)
        {
            if (CheckAccess())
            {
                a();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                BeginInvoke(() =>
                {
                    try { a(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                while (!done.Wait(100))
                {
                    if (stopped)
                    {
                        throw new InvalidOperationException("The UI thread has stopped.");
                    }
                }
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        internal void Stop()
        {
            lock (queue)
            {
                stopped = true;
                Monitor.Pulse(queue);
            }
        }

        // Runs queued work on the calling thread until Stop.
        internal void Run()
        {
            thread = Thread.CurrentThread;
            var context = new DispatcherSynchronizationContext(this);
            while (true)
            {
                Action work;
                lock (queue)
                {
                    while (queue.Count == 0 && !stopped)
                    {
                        Monitor.Wait(queue);
                    }
                    if (stopped)
                    {
                        return;
                    }
                    work = queue.Dequeue();
                }
                SynchronizationContext.SetSynchronizationContext(context);
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    try
                    {
                        Application.ReportUnhandled(e);
                    }
                    catch (Exception inner)
                    {
                        Launcher.Print("unhandled error: " + inner);
                    }
                }
            }
        }
    }

    public class DispatcherSynchronizationContext : SynchronizationContext
    {
        private readonly Dispatcher dispatcher;

        public DispatcherSynchronizationContext(Dispatcher dispatcher) { this.dispatcher = dispatcher; }

        public override void Post(SendOrPostCallback d, object state) => dispatcher.BeginInvoke(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => dispatcher.Invoke(() => d(state));

        public override SynchronizationContext CreateCopy() => this;
    }

    public class DispatcherTimer
    {
        private readonly Dispatcher dispatcher = Deployment.Current.Dispatcher;
        private Timer timer;

        public TimeSpan Interval { get; set; }
        public bool IsEnabled => timer != null;

        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            Timer t = null;
            t = timer = new Timer(_ => dispatcher.BeginInvoke(() =>
            {
                if (timer == t)
                {
                    Tick?.Invoke(this, EventArgs.Empty);
                }
            }), null, Interval, Interval < TimeSpan.FromMilliseconds(1) ? TimeSpan.FromMilliseconds(1) : Interval);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
