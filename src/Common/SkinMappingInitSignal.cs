/*
 * A one-shot signal for the first skin mapping load. A TaskCompletionSource is completed once by
 * MarkCompleted, and callers wait on it either synchronously with a timeout or asynchronously with
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrabeRio.ApiAuthorization.Common
{
    /// <summary>
    /// 启动期皮肤映射首次初始化完成信号。
    /// </summary>
    public interface ISkinMappingInitSignal
    {
        /// <summary>首次初始化是否已完成</summary>
        bool IsCompleted { get; }

        /// <summary>标记初始化完成</summary>
        void MarkCompleted();

        /// <summary>同步等待首次初始化完成（超时则放行）</summary>
        bool Wait(System.TimeSpan timeout);

        /// <summary>异步等待首次初始化完成</summary>
        Task WaitAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// <see cref="ISkinMappingInitSignal"/> 的实现。
    /// </summary>
    public class SkinMappingInitSignal : ISkinMappingInitSignal
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread
        /// that calls MarkCompleted.
        /// </summary>
        private readonly TaskCompletionSource<bool> _tcs =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool IsCompleted => _tcs.Task.IsCompleted;

        public void MarkCompleted()
        {
            // Repeat calls do nothing, because TrySetResult returns false once the task has a
            // result; the check only skips that call.
            if (!_tcs.Task.IsCompleted) { _tcs.TrySetResult(true); }
        }

        public bool Wait(System.TimeSpan timeout)
        {
            // This returns false on timeout, and the catch also turns any exception from Wait into
            // false, so callers handle both alike.
            try { return _tcs.Task.Wait(timeout); }
            catch { return false; }
        }

        public Task WaitAsync(CancellationToken cancellationToken = default)
        {
            // Cancelling the token ends only this wait; the signal stays pending and can still be
            // completed later.
            return _tcs.Task.WaitAsync(cancellationToken);
        }
    }
}
