// Part of the stand-ins for XNA's GamerServices and Storage (which MonoGame lacks): an
// asynchronous call that completes on a worker thread, as XNA's did, after the short delay a
// console device takes to answer, or at once where the answer is already at hand.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Xna.Framework.GamerServices
{
    internal class AsyncOperation : IAsyncResult
    {
        const int latencyMilliseconds = 20;
        readonly ManualResetEvent done = new ManualResetEvent(false);
        object result;
        Exception error;
        bool synchronous;

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return done; } }
        public bool CompletedSynchronously { get { return synchronous; } }
        public bool IsCompleted { get; private set; }

        public static IAsyncResult Start(Func<object> work, AsyncCallback callback, object state)
        {
            AsyncOperation operation = new AsyncOperation { AsyncState = state };
            Task.Delay(latencyMilliseconds).ContinueWith(t =>
            {
                try { operation.result = work(); }
                catch (Exception e) { operation.error = e; }
                operation.IsCompleted = true;
                operation.done.Set();
                if (callback != null) callback(operation);
            });
            return operation;
        }

        /// <summary>A call whose answer is known at once; the callback runs before this returns.</summary>
        public static IAsyncResult Completed(object value, AsyncCallback callback, object state)
        {
            AsyncOperation operation = new AsyncOperation { AsyncState = state, result = value, synchronous = true, IsCompleted = true };
            operation.done.Set();
            if (callback != null) callback(operation);
            return operation;
        }

        /// <summary>Waits for the call and returns its result, or throws its error.</summary>
        public static object End(IAsyncResult result)
        {
            AsyncOperation operation = (AsyncOperation)result;
            operation.done.WaitOne();
            if (operation.error != null) throw operation.error;
            return operation.result;
        }
    }
}
