using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using GalaSoft.MvvmLight.Threading;

// The sync engine keeps its options and cancel flag in static fields: the tests that sync run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The program's UI thread as the model needs it below WPF: one thread with a SynchronizationContext
    // of its own (media preparation posts its next step to the caller's context, background workers
    // report back through it) on which MvvmLight's DispatcherHelper is initialised (the layout and
    // the sync raise TimelineUpdateCompleted through DispatcherHelper.CheckBeginInvokeOnUI).
    // Mono's Dispatcher.BeginInvoke and DispatcherSynchronizationContext throw NotImplementedException,
    // so whatever reaches CheckBeginInvokeOnUI must run on this thread (there it runs inline).
    // One per test process: DispatcherHelper holds one UI dispatcher.
    public sealed class UiThread : SynchronizationContext
    {
        private static readonly Lazy<UiThread> instance = new Lazy<UiThread>(() => new UiThread());
        public static UiThread Instance { get { return instance.Value; } }

        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread;
        private ExceptionDispatchInfo unhandled;

        private UiThread()
        {
            var ready = new ManualResetEventSlim();
            thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                DispatcherHelper.Reset();
                DispatcherHelper.Initialize();
                ready.Set();
                foreach (Action action in queue.GetConsumingEnumerable())
                {
                    try { action(); }
                    catch (Exception e) { unhandled = unhandled ?? ExceptionDispatchInfo.Capture(e); }
                }
            }) { IsBackground = true, Name = "UI" };
            thread.Start();
            ready.Wait();
        }

        public bool IsCurrent { get { return Thread.CurrentThread == thread; } }

        public override void Post(SendOrPostCallback d, object state) { queue.Add(() => d(state)); }

        public override void Send(SendOrPostCallback d, object state) { Invoke(() => d(state)); }

        public override SynchronizationContext CreateCopy() { return this; }

        public T Invoke<T>(Func<T> f)
        {
            T result = default(T);
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                queue.Add(() =>
                {
                    try { result = f(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
                error.Throw();
            return result;
        }

        public void Invoke(Action a) { Invoke(() => { a(); return 0; }); }

        // Waits (polling from the UI thread, as the program's bindings see the model) until done() holds.
        public bool WaitUntil(Func<bool> done, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (!Invoke(done))
            {
                if (unhandled != null)
                    unhandled.Throw();
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
