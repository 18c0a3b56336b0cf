// Part of the host, the stand-in for the Android platform: a single-thread run loop that is the app's main
// thread (MAUI's dispatcher, its timers and the SynchronizationContext that async code resumes on).
using System.Collections.Concurrent;
using System.Diagnostics.Metrics;
using Microsoft.Maui.Dispatching;

namespace JamesBondFanQuiz.Host
{
    public class RunLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly MeterListener httpListener = new MeterListener();
        readonly Thread thread;
        long activeRequests;
        int busy;
        DateTime lastBusy = DateTime.UtcNow;

        public RunLoop(Action<Exception> onError)
        {
            // Requests start on the thread pool; enough threads keep that start from lagging behind.
            ThreadPool.SetMinThreads(Math.Max(16, Environment.ProcessorCount), 16);
            // HttpClient reports its requests in flight, so the loop knows when a server reply is still due.
            httpListener.InstrumentPublished = (instrument, listener) =>
            {
                if (instrument.Meter.Name == "System.Net.Http" && instrument.Name == "http.client.active_requests")
                    listener.EnableMeasurementEvents(instrument);
            };
            httpListener.SetMeasurementEventCallback<long>((instrument, value, tags, state) => Interlocked.Add(ref activeRequests, value));
            httpListener.Start();
            thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    Interlocked.Increment(ref busy);
                    try { action(); }
                    catch (Exception e) { onError(e); }
                    lastBusy = DateTime.UtcNow;
                    Interlocked.Decrement(ref busy);
                }
            }) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public void Post(Action action) => queue.Add(action);

        public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs the action on the loop and waits for it.</summary>
        public void Invoke(Action action)
        {
            if (Thread.CurrentThread == thread)
            {
                action();
                return;
            }
            using var done = new ManualResetEventSlim();
            Exception error = null;
            Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            done.Wait();
            if (error != null)
                throw error;
        }

        /// <summary>Waits until nothing is queued, no server request is in flight, and the loop has rested a moment.</summary>
        public void WaitIdle(int restMilliseconds = 150)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline)
            {
                if (queue.Count == 0 && Volatile.Read(ref busy) == 0 && Interlocked.Read(ref activeRequests) <= 0
                    && (DateTime.UtcNow - lastBusy).TotalMilliseconds >= restMilliseconds)
                    return;
                Thread.Sleep(20);
            }
        }

        public bool IsDispatchRequired => Thread.CurrentThread != thread;

        public bool Dispatch(Action action)
        {
            Post(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            var timer = new LoopTimer(this) { Interval = delay, IsRepeating = false };
            timer.Tick += (s, e) => action();
            timer.Start();
            return true;
        }

        public IDispatcherTimer CreateTimer() => new LoopTimer(this);

        public IDispatcher GetForCurrentThread() => this;
    }

    class LoopTimer : IDispatcherTimer
    {
        readonly RunLoop loop;
        Timer timer;

        public LoopTimer(RunLoop loop) => this.loop = loop;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            IsRunning = true;
            timer = new Timer(_ => loop.Post(() =>
            {
                if (!IsRunning)
                    return;
                if (!IsRepeating)
                    Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            IsRunning = false;
            timer?.Dispose();
            timer = null;
        }
    }
}
