/*
 * Runs delegates against a service of type T through one WcfServiceInvoker that each instance
 * creates and keeps. It offers synchronous calls and Task-based variants that run the same call on
 * a thread-pool thread, and is marked obsolete in favour of CommunicationCachedClientBase.
 */
using System;
using System.Threading.Tasks;

namespace CaldeDor.Services.Clients.WCF
{
    [Obsolete("Use CommunicationCachedClientBase")]
    public abstract class BaseCachedClient<T> where T : class
    {
        private readonly IServiceInvoker _invoker = new WcfServiceInvoker();

        protected BaseCachedClient() { }

        protected void RunAction(Action<T> action)
        {
            Ensure.Argument.NotNull(action, "action");
            _invoker.InvokeService(action);
        }

        protected async Task RunActionAsync(Action<T> action)
        {
            // The argument check runs inside the pool task, so whatever it raises reaches the
            // caller through the awaited task, not at the call.
            await Task.Run(() =>
            {
                Ensure.Argument.NotNull(action, "action");
                RunAction(action);
            });
        }

        protected TResult RunFunction<TResult>(Func<T, TResult> func)
        {
            Ensure.Argument.NotNull(func, "func");
            return _invoker.InvokeService(func);
        }

        protected async Task<TResult> RunFunctionAsync<TResult>(Func<T, TResult> func)
        {
            return await Task.Run(() =>
            {
                Ensure.Argument.NotNull(func, "func");
                 return RunFunction(func); 
            });
        }

    }
}
