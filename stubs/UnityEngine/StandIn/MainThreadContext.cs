// Part of the Unity engine stand-in: Unity's synchronization context. An await in a script
// continues on the main thread, in the next frame after Update, as in Unity; an exception that
// escapes such a continuation is logged.
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine.StandIn
{
    internal sealed class MainThreadContext : SynchronizationContext
    {
        internal static readonly MainThreadContext Instance = new MainThreadContext();

        readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state) => d(state);

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Makes this the context of the thread that runs the frames.</summary>
        internal static void Install()
        {
            if (Current != Instance) SetSynchronizationContext(Instance);
        }

        /// <summary>Runs the continuations queued before this call.</summary>
        internal void RunQueued()
        {
            int count = queue.Count;
            while (count-- > 0 && queue.TryDequeue(out var item))
            {
                try
                {
                    item.callback(item.state);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal void Clear()
        {
            while (queue.TryDequeue(out _))
            {
            }
        }
    }
}
