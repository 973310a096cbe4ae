// Stand-in for Rhino's RhinoApp (RhinoCommon): the version, the command line, and the UI thread's work queue.
// Rhino itself can't run here. The program that plays the host (GH_Document's solve loop in stubs/Grasshopper)
// is the UI thread: it drains the queue with RunUiQueue and waits for work with WaitForUiWork.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly ConcurrentQueue<(Delegate Method, object[] Args)> uiQueue = new();
        private static readonly SemaphoreSlim uiWork = new(0);

        /// <summary>The Rhino version this stand-in reports: Rhino 8.</summary>
        public static Version Version { get; } = new Version(8, 0);

        /// <summary>Raised on the UI thread when its queue has run empty.</summary>
        public static event EventHandler Idle;

        /// <summary>Queues a call for the UI thread; it runs when the host drains the queue.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            uiQueue.Enqueue((method, args ?? Array.Empty<object>()));
            uiWork.Release();
        }

        /// <summary>Writes a line to Rhino's command line: here the console.</summary>
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>
        /// The UI thread's synchronization context: an await that starts on the UI thread resumes through the queue,
        /// as it does on Rhino's UI thread. It counts the async void methods started on it and not yet finished.
        /// </summary>
        public static UiSynchronizationContext UiContext { get; } = new UiSynchronizationContext();

        /// <summary>
        /// Host side: runs the calls queued so far (those they queue wait for the next turn), then raises Idle once.
        /// Returns whether any call ran.
        /// </summary>
        public static bool RunUiQueue()
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(UiContext);
            try
            {
                int queued = uiQueue.Count;
                for (int i = 0; i < queued && uiQueue.TryDequeue(out var call); i++)
                {
                    try
                    {
                        call.Method.DynamicInvoke(call.Args);
                    }
                    catch (TargetInvocationException e) when (e.InnerException != null)
                    {
                        ExceptionDispatchInfo.Throw(e.InnerException);
                    }
                }
                Idle?.Invoke(null, EventArgs.Empty);
                return queued > 0;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>Host side: waits until a call is queued or the time runs out; returns whether one is queued.</summary>
        public static bool WaitForUiWork(int milliseconds)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (uiQueue.IsEmpty)
            {
                // One signal per queued call: those of calls already run are used up here.
                int left = (int)Math.Max(0, (until - DateTime.UtcNow).TotalMilliseconds);
                if (!uiWork.Wait(left)) return !uiQueue.IsEmpty;
            }
            return true;
        }

        public sealed class UiSynchronizationContext : SynchronizationContext
        {
            private int pendingOperations;

            /// <summary>Async void methods started on the UI thread that have not finished yet.</summary>
            public int PendingOperations => Volatile.Read(ref pendingOperations);

            public override void Post(SendOrPostCallback d, object state) => InvokeOnUiThread(d, state);
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override void OperationStarted() => Interlocked.Increment(ref pendingOperations);
            public override void OperationCompleted() => Interlocked.Decrement(ref pendingOperations);
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
