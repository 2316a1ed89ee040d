/*
 * Runs delegates against service contract T through a CommunicationServiceInvoker that the
 * constructors build from a channel configuration, so every Run method relies on construction
 * having set _invoker. The configuration comes from the channels listed for T, an explicit address
 * and binding, or a named binding setting.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using CaldeDor;

namespace CaldeDor.Services.Clients.WCF
{
    public abstract class CommunicationCachedClientBase<T> where T : class
    {
        private IServiceInvoker _invoker;

        public ClientChannelConfiguration Configuration { get; protected set; }

        protected CommunicationCachedClientBase()
        {
            // Takes the first channel listed for T; when none is listed, Configuration is null and
            // the invoker receives that null.
            Configuration = ServiceFactory.GetClientChannels<T>().FirstOrDefault();
            InvokerInitialization(Configuration);
        }

        protected CommunicationCachedClientBase(Uri uri, Binding binding = null)
        {
            // A null binding falls back to BasicHttpBinding, so a caller giving only a Uri gets a
            // basic HTTP endpoint.
            Configuration = new ClientChannelConfiguration { Address = new EndpointAddress(uri), Binding = binding ?? new BasicHttpBinding() };
            InvokerInitialization(Configuration);
        }

        /// <summary>
        /// If the factory yields null, the BasicHttpBinding fallback in the delegated constructor
        /// applies.
        /// </summary>
        protected CommunicationCachedClientBase(Uri uri, string configurationName, string bindingType)
            : this(uri, BindingFactory.GetFromConfig(configurationName, bindingType))
        {
        }

        private void InvokerInitialization(ClientChannelConfiguration configuration)
        {
            _invoker = new CommunicationServiceInvoker(configuration);
        }

        protected void RunAction(Action<T> action)
        {
            Ensure.Argument.NotNull(action, "action");
            _invoker.InvokeService(action);
        }

        protected async Task RunActionAsync(Action<T> action)
        {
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
            // The null check runs on the pool thread, so its outcome arrives through the returned
            // task.
            return await Task.Run(() =>
            {
                Ensure.Argument.NotNull(func, "func");
                 return RunFunction(func);
            });
        }
    }
}
