/*
 * Runs a delegate on the WPF application's Dispatcher thread and returns its result. When there is
 * no current Application, or the caller already owns the dispatcher, it runs inline; otherwise it
 * marshals the call.
 */
using HtsClient.Models.Account;
using HtsClient.Models.Chart;
using HtsClient.Services;
using RenlaTix.Shared.Contracts;
using System.Threading.Tasks;
using System.Windows;

namespace HtsClient.Operations
{
    /// <summary>
    /// OperationService 공통 기반. bridge 메서드를 UI(Dispatcher) 스레드에서 실행.
    /// 호출 스레드가 UI 스레드가 아니면 Dispatcher.Invoke 로 동기 실행.
    /// </summary>
    public abstract class OperationServiceBase
    {
        protected T ExecuteOnUi<T>(System.Func<T> fn)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) return fn();
            return dispatcher.Invoke(fn);
        }
        protected void ExecuteOnUi(System.Action fn)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) { fn(); return; }
            dispatcher.Invoke(fn);
        }
        protected async Task<T> ExecuteOnUiAsync<T>(System.Func<Task<T>> fn)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) return await fn().ConfigureAwait(false);
            // InvokeAsync yields a Task<Task<T>>. The first await waits for fn to start on the UI
            // thread, and the second waits for the task fn returned. ConfigureAwait(false) lets
            // the caller resume off the UI thread.
            return await await dispatcher.InvokeAsync(fn).Task.ConfigureAwait(false);
        }
    }
}
