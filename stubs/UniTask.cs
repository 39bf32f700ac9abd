// Stand-in for Cysharp's UniTask: awaitables whose continuations run synchronously on the caller's
// thread, resumed by UnityEngine.PlayerLoop.Step; no thread pool and no SynchronizationContext.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using Cysharp.Threading.Tasks.CompilerServices;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// Only Update exists in this stub, while UniTask has a timing for each phase of Unity's player
    /// loop.
    /// </summary>
    public enum PlayerLoopTiming
    {
        Update
    }

    // The state shared by a task, its awaiters and its async method; continuations run inline.
    internal class Promise
    {
        private int _state;
        private ExceptionDispatchInfo _error;
        private Action _continuation;
        private Action _moveNext;

        public bool IsCompleted => _state != 0;
        public bool IsCanceled => _state == 3;
        public Exception Error => _error?.SourceException;

        public void OnCompleted(Action continuation)
        {
            if (_state != 0) continuation();
            else _continuation += continuation;
        }

        public void SetResult() => Finish(1, null);
        public void SetCanceled() => Finish(3, null);
        public void SetException(Exception e) => Finish(e is OperationCanceledException ? 3 : 2, ExceptionDispatchInfo.Capture(e));

        private void Finish(int state, ExceptionDispatchInfo error)
        {
            if (_state != 0) return;
            (_state, _error) = (state, error);
            var continuation = _continuation;
            _continuation = null;
            continuation?.Invoke();
        }

        public void ThrowIfNotSucceeded()
        {
            if (_state == 0) throw new InvalidOperationException("The UniTask has not completed yet.");
            _error?.Throw();
            if (_state == 3) throw new OperationCanceledException();
        }

        // The async method's state machine, boxed on its first suspension; the builder (inside the
        // state machine) already holds this promise when it is copied into the box.
        public Action MoveNext<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            if (_moveNext != null) return _moveNext;
            var box = new StrongBox<TStateMachine>();
            _moveNext = () => box.Value.MoveNext();
            box.Value = stateMachine;
            return _moveNext;
        }
    }

    internal sealed class Promise<T> : Promise
    {
        public T Result;

        public void SetResult(T result)
        {
            if (IsCompleted) return;
            Result = result;
            SetResult();
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        internal readonly Promise Source; // null: completed

        internal UniTask(Promise source)
        {
            Source = source;
        }

        public static UniTask CompletedTask => default;
        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(value);
        public static UniTask Yield() => Yield(PlayerLoopTiming.Update);

        // Completes at the next PlayerLoop.Step, cancelled if the token is cancelled by then.
        public static UniTask Yield(PlayerLoopTiming timing, CancellationToken cancellationToken = default)
        {
            var promise = new Promise();
            if (cancellationToken.IsCancellationRequested) promise.SetCanceled();
            else PlayerLoop.yields.Add(() =>
            {
                if (cancellationToken.IsCancellationRequested) promise.SetCanceled();
                else promise.SetResult();
            });
            return new UniTask(promise);
        }

        /// <summary>
        /// A task can be awaited any number of times in this stub, unlike UniTask, where the same
        /// task must not be awaited twice.
        /// </summary>
        public Awaiter GetAwaiter() => new Awaiter(Source);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Promise _source;

            internal Awaiter(Promise source)
            {
                _source = source;
            }

            public bool IsCompleted => _source == null || _source.IsCompleted;
            public void GetResult() => _source?.ThrowIfNotSucceeded();
            public void OnCompleted(Action continuation) => UnsafeOnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => _source.OnCompletedOrRun(continuation);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        internal readonly Promise<T> Source;
        private readonly T _result;

        public UniTask(T result)
        {
            Source = null;
            _result = result;
        }

        internal UniTask(Promise<T> source)
        {
            Source = source;
            _result = default;
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly UniTask<T> _task;

            internal Awaiter(UniTask<T> task)
            {
                _task = task;
            }

            public bool IsCompleted => _task.Source == null || _task.Source.IsCompleted;
            public void OnCompleted(Action continuation) => UnsafeOnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => ((Promise)_task.Source).OnCompletedOrRun(continuation);

            public T GetResult()
            {
                _task.Source?.ThrowIfNotSucceeded();
                return _task.Source == null ? _task._result : _task.Source.Result;
            }
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
    }

    public static class UniTaskExtensions
    {
        // True when the task ended cancelled; other exceptions are still thrown.
        public static UniTask<bool> SuppressCancellationThrow(this UniTask task)
        {
            var source = task.Source;
            var promise = new Promise<bool>();
            source.OnCompletedOrRun(() =>
            {
                if (source == null || !source.IsCanceled && source.Error == null) promise.SetResult(false);
                else if (source.IsCanceled) promise.SetResult(true);
                else promise.SetException(source.Error);
            });
            return new UniTask<bool>(promise);
        }

        // Exceptions other than cancellation are reported through Debug.LogException.
        public static void Forget(this UniTask task) => Report(task.Source);
        public static void Forget<T>(this UniTask<T> task) => Report(task.Source);

        public static void Forget(this UniTaskVoid task)
        {
        }

        internal static void OnCompletedOrRun(this Promise promise, Action continuation)
        {
            if (promise == null) continuation();
            else promise.OnCompleted(continuation);
        }

        internal static void Report(Promise source) => source?.OnCompleted(() =>
        {
            if (source.Error != null && !(source.Error is OperationCanceledException)) Debug.LogException(source.Error);
        });
    }
}

namespace Cysharp.Threading.Tasks.CompilerServices
{
    public struct AsyncUniTaskMethodBuilder
    {
        private Promise _promise;

        public static AsyncUniTaskMethodBuilder Create() => default;
        public UniTask Task => new UniTask(_promise);
        public void Start<TSM>(ref TSM stateMachine) where TSM : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetResult() => _promise?.SetResult();
        public void SetException(Exception exception) => (_promise ??= new Promise()).SetException(exception);

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }

        public void AwaitOnCompleted<TA, TSM>(ref TA awaiter, ref TSM stateMachine)
            where TA : INotifyCompletion where TSM : IAsyncStateMachine =>
            awaiter.OnCompleted((_promise ??= new Promise()).MoveNext(ref stateMachine));

        public void AwaitUnsafeOnCompleted<TA, TSM>(ref TA awaiter, ref TSM stateMachine)
            where TA : ICriticalNotifyCompletion where TSM : IAsyncStateMachine =>
            awaiter.UnsafeOnCompleted((_promise ??= new Promise()).MoveNext(ref stateMachine));
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        private Promise<T> _promise;
        private T _result;

        public static AsyncUniTaskMethodBuilder<T> Create() => default;
        public UniTask<T> Task => _promise != null ? new UniTask<T>(_promise) : new UniTask<T>(_result);
        public void Start<TSM>(ref TSM stateMachine) where TSM : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetException(Exception exception) => (_promise ??= new Promise<T>()).SetException(exception);

        public void SetResult(T result)
        {
            if (_promise != null) _promise.SetResult(result);
            else _result = result;
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }

        public void AwaitOnCompleted<TA, TSM>(ref TA awaiter, ref TSM stateMachine)
            where TA : INotifyCompletion where TSM : IAsyncStateMachine =>
            awaiter.OnCompleted((_promise ??= new Promise<T>()).MoveNext(ref stateMachine));

        public void AwaitUnsafeOnCompleted<TA, TSM>(ref TA awaiter, ref TSM stateMachine)
            where TA : ICriticalNotifyCompletion where TSM : IAsyncStateMachine =>
            awaiter.UnsafeOnCompleted((_promise ??= new Promise<T>()).MoveNext(ref stateMachine));
    }

    // Fire and forget: an exception other than cancellation goes to Debug.LogException.
    public struct AsyncUniTaskVoidMethodBuilder
    {
        private AsyncUniTaskMethodBuilder _inner;

        public static AsyncUniTaskVoidMethodBuilder Create() => default;
        public UniTaskVoid Task => default;
        public void Start<TSM>(ref TSM stateMachine) where TSM : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetResult() => _inner.SetResult();

        public void SetException(Exception exception)
        {
            _inner.SetException(exception);
            UniTaskExtensions.Report(_inner.Task.Source);
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }

        public void AwaitOnCompleted<TA, TSM>(ref TA awaiter, ref TSM stateMachine)
            where TA : INotifyCompletion where TSM : IAsyncStateMachine => _inner.AwaitOnCompleted(ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TA, TSM>(ref TA awaiter, ref TSM stateMachine)
            where TA : ICriticalNotifyCompletion where TSM : IAsyncStateMachine =>
            _inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }
}
