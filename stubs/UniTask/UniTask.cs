// Stand-in for Cysharp UniTask: UniTask and UniTask<T> as thin wrappers over .NET tasks.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    /// <summary>The player loop step an awaiting method resumes in. Frames run their continuations once each.</summary>
    public enum PlayerLoopTiming
    {
        Initialization,
        EarlyUpdate,
        FixedUpdate,
        PreUpdate,
        Update,
        PreLateUpdate,
        PostLateUpdate,
    }

    /// <summary>An awaitable operation without a result, over a .NET task.</summary>
    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        readonly Task task;

        public UniTask(Task task)
        {
            this.task = task;
        }

        /// <summary>The .NET task underneath; a default UniTask is complete.</summary>
        public Task AsTask()
        {
            return task ?? Task.CompletedTask;
        }

        public TaskAwaiter GetAwaiter()
        {
            return AsTask().GetAwaiter();
        }

        /// <summary>
        /// Waits the milliseconds in game time (unscaled with ignoreTimeScale) when called on the
        /// engine's main thread, so a wait lasts the same number of frames on every run; elsewhere
        /// in wall-clock time.
        /// </summary>
        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            return new UniTask(DelayAsync(millisecondsDelay, ignoreTimeScale, cancellationToken));
        }

        /// <summary>Completes in the first frame in which the predicate holds (checked once each frame).</summary>
        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            return new UniTask(WaitUntilAsync(predicate, cancellationToken));
        }

        /// <summary>Runs the function on a pool thread; the awaiting method continues where it awaited.</summary>
        public static UniTask<T> RunOnThreadPool<T>(Func<T> func, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            return new UniTask<T>(Task.Run(func, cancellationToken));
        }

        static async Task DelayAsync(int milliseconds, bool ignoreTimeScale, CancellationToken token)
        {
            if (SynchronizationContext.Current == null)
            {
                await Task.Delay(Math.Max(0, milliseconds), token);
                return;
            }
            double end = Now(ignoreTimeScale) + milliseconds / 1000.0;
            do
            {
                await Task.Yield();
                token.ThrowIfCancellationRequested();
            }
            while (Now(ignoreTimeScale) < end);
        }

        static async Task WaitUntilAsync(Func<bool> predicate, CancellationToken token)
        {
            while (!predicate())
            {
                token.ThrowIfCancellationRequested();
                if (SynchronizationContext.Current == null) await Task.Delay(1, token);
                else await Task.Yield();
            }
        }

        static double Now(bool unscaled)
        {
            return unscaled ? Time.unscaledTime : Time.timeAsDouble;
        }
    }

    /// <summary>An awaitable operation with a result, over a .NET task.</summary>
    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        readonly Task<T> task;

        public UniTask(Task<T> task)
        {
            this.task = task;
        }

        public Task<T> AsTask()
        {
            return task ?? Task.FromResult(default(T));
        }

        public TaskAwaiter<T> GetAwaiter()
        {
            return AsTask().GetAwaiter();
        }

        public static implicit operator UniTask(UniTask<T> t)
        {
            return new UniTask(t.AsTask());
        }
    }

    public static class UniTaskExtensions
    {
        /// <summary>Runs the task without awaiting it; an exception it ends with is logged.</summary>
        public static void Forget(this UniTask task)
        {
            LogFault(task.AsTask());
        }

        public static void Forget<T>(this UniTask<T> task)
        {
            LogFault(task.AsTask());
        }

        /// <summary>Calls the continuation with the result once the task completes.</summary>
        public static async UniTask ContinueWith<T>(this UniTask<T> task, Action<T> continuationFunction)
        {
            continuationFunction(await task);
        }

        /// <summary>A coroutine that runs until the task completes; a fault is thrown into the coroutine.</summary>
        public static IEnumerator ToCoroutine(this UniTask task)
        {
            return Wait(task.AsTask());
        }

        public static IEnumerator ToCoroutine<T>(this UniTask<T> task, Action<T> resultHandler = null)
        {
            Task<T> t = task.AsTask();
            yield return Wait(t);
            resultHandler?.Invoke(t.Result);
        }

        static IEnumerator Wait(Task t)
        {
            while (!t.IsCompleted) yield return null;
            if (t.IsFaulted) throw t.Exception.InnerException ?? t.Exception;
        }

        static void LogFault(Task t)
        {
            t.ContinueWith(f => Debug.LogException(f.Exception.InnerException ?? f.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    /// <summary>Lets an engine AsyncOperation (a web request, a scene load) be awaited.</summary>
    public static class UnityAsyncExtensions
    {
        public static TaskAwaiter GetAwaiter(this AsyncOperation operation)
        {
            return ToUniTask(operation).GetAwaiter();
        }

        public static UniTask ToUniTask(this AsyncOperation operation)
        {
            if (operation.isDone) return new UniTask(Task.CompletedTask);
            var source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            operation.completed += _ => source.TrySetResult(true);
            return new UniTask(source.Task);
        }
    }
}

namespace Cysharp.Threading.Tasks.Triggers
{
    /// <summary>The namespace of UniTask's MonoBehaviour message triggers; the files name it in usings only.</summary>
    public static class AsyncTriggerExtensions
    {
    }
}
