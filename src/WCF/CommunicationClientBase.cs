/*
 * Makes calls to a WCF service contract T by building a new ChannelFactory for each call from the
 * stored Configuration, opening it, passing a new channel to a caller's delegate and then closing
 * the factory. A constructor sets Configuration once, and every Run method reads it. Any exception
 * during creation, open, invocation or close aborts the factory and is rethrown. The async
 * variants run the synchronous path on the thread pool. Subclasses can watch each factory's
 * creation, close and abort through three virtual hooks.
 */
namespace CaldeDor.Services.Clients.WCF
{
    using System;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Threading;
    using System.Threading.Tasks;
    
    public abstract class CommunicationClientBase<T>
    {
        public ClientChannelConfiguration Configuration { get; protected set; }

        protected CommunicationClientBase()
        {
            // FirstOrDefault leaves Configuration null when ServiceFactory returns no channels for
            // T, and picks the first when there are several.
            Configuration = ServiceFactory.GetClientChannels<T>().FirstOrDefault();
        }

        protected CommunicationClientBase(Uri uri, Binding binding = null)
        {
            Configuration = new ClientChannelConfiguration()
            {
                Address = new EndpointAddress(uri),
                Binding = binding ?? new BasicHttpBinding()
            };
        }

        /// <summary>
        /// Chains to the Uri constructor, so a null result from BindingFactory also ends up as
        /// BasicHttpBinding.
        /// </summary>
        protected CommunicationClientBase(Uri uri, string configurationName, string bindingType)
            : this(uri, BindingFactory.GetFromConfig(configurationName, bindingType))
        { }

        protected void RunAction(Action<T> action)
        {
            Ensure.Argument.NotNull(action, nameof(action));
            // Starting at null lets AbortChannel skip the abort when ServiceFactory.CreateChannel
            // throws before any factory exists.
            ChannelFactory<T> channelFactory = null;
            try
            {
                channelFactory = ServiceFactory.CreateChannel<T>(Configuration);
                // The hook runs before Open, so any changes it makes to the factory are in place
                // before the factory opens.
                OnCreatedChannelFactory(channelFactory);

                channelFactory.Open();
                // The channel is not kept; only the factory is closed afterwards.
                action.Invoke(channelFactory.CreateChannel());
                channelFactory.Close();
                // OnClosedChannelFactory runs only on success; if Close throws, the abort path
                // runs instead.
                OnClosedChannelFactory(channelFactory);
            }
            catch (CommunicationException)
            {
                // All three handlers do the same thing: abort the factory and rethrow with a bare
                // throw, which keeps the original stack trace.
                AbortChannel(channelFactory);
                throw;
            }
            catch (TimeoutException)
            {
                AbortChannel(channelFactory);
                throw;
            }
            catch (Exception)
            {
                AbortChannel(channelFactory);
                throw;
            }
        }

        /// <summary>
        /// The token only reaches the delegate; this method never checks it, so cancellation takes
        /// effect only if the delegate observes it.
        /// </summary>
        protected void RunAction(Action<T, CancellationToken> action, CancellationToken cancellationToken = default(CancellationToken))
        {
            Ensure.Argument.NotNull(action, nameof(action));
            ChannelFactory<T> channelFactory = null;
            try
            {
                channelFactory = ServiceFactory.CreateChannel<T>(Configuration);
                OnCreatedChannelFactory(channelFactory);

                channelFactory.Open();
                // An OperationCanceledException raised by the delegate goes through the same
                // abort-and-rethrow path as any failure.
                action.Invoke(channelFactory.CreateChannel(), cancellationToken);
                channelFactory.Close();
                OnClosedChannelFactory(channelFactory);
            }
            catch (CommunicationException)
            {
                AbortChannel(channelFactory);
                throw;
            }
            catch (TimeoutException)
            {
                AbortChannel(channelFactory);
                throw;
            }
            catch (OperationCanceledException)
            {
                AbortChannel(channelFactory);
                throw;
            }
            catch (Exception)
            {
                AbortChannel(channelFactory);
                throw;
            }
        }

        protected async Task RunActionAsync(Action<T> action)
        {
            Ensure.Argument.NotNull(action, nameof(action));
            // Exceptions from the synchronous RunAction surface to the caller when the returned
            // task is awaited.
            await Task.Run(() => RunAction(action));
        }

        protected async Task RunActionAsync(Action<T, CancellationToken> action, CancellationToken cancellationToken)
        {
            Ensure.Argument.NotNull(action, nameof(action));
            // Because the token also goes to Task.Run, a token that is already cancelled cancels
            // the task before any factory is created.
            await Task.Run(() => RunAction(action, cancellationToken), cancellationToken);
        }

        protected TResult RunFunction<TResult>(Func<T, TResult> func)
        {
            Ensure.Argument.NotNull(func, nameof(func));
            ChannelFactory<T> channelFactory = null;
            // The result is assigned only inside the try block; every catch rethrows, so the
            // return below runs only after a successful close.
            TResult executionResult;
            try
            {
                channelFactory = ServiceFactory.CreateChannel<T>(Configuration);
                OnCreatedChannelFactory(channelFactory);

                channelFactory.Open();
                executionResult = func.Invoke(channelFactory.CreateChannel());
                channelFactory.Close();
                OnClosedChannelFactory(channelFactory);
            }
            catch (CommunicationException)
            {
                AbortChannel(channelFactory);
                throw;
            }
            catch (TimeoutException)
            {
                AbortChannel(channelFactory);
                throw;
            }
            catch (Exception)
            {
                AbortChannel(channelFactory);
                throw;
            }
            return executionResult;
        }

        protected TResult RunFunction<TResult>(Func<T, CancellationToken, TResult> func, CancellationToken cancellationToken = default(CancellationToken))
        {
            Ensure.Argument.NotNull(func, nameof(func));
            ChannelFactory<T> channelFactory = null;
            TResult executionResult;
            try
            {
                channelFactory = ServiceFactory.CreateChannel<T>(Configuration);
                OnCreatedChannelFactory(channelFactory);

                channelFactory.Open();
                // The token reaches the delegate only; its cancellation is handled like any other
                // exception.
                executionResult = func.Invoke(channelFactory.CreateChannel(), cancellationToken);
                channelFactory.Close();
                OnClosedChannelFactory(channelFactory);
            }
            catch (CommunicationException)
            {
                AbortChannel(channelFactory);
                throw;
            }
            catch (TimeoutException)
            {
                AbortChannel(channelFactory);
                throw;
            }
            catch (OperationCanceledException)
            {
                AbortChannel(channelFactory);
                throw;
            }
            catch (Exception)
            {
                AbortChannel(channelFactory);
                throw;
            }
            return executionResult;
        }

        protected async Task<TResult> RunFunctionAsync<TResult>(Func<T, TResult> func)
        {
            Ensure.Argument.NotNull(func, nameof(func));

            // The result of RunFunction is returned through the awaited thread-pool task.
            return await Task.Run(() => RunFunction(func));
        }

        protected async Task<TResult> RunFunctionAsync<TResult>(Func<T, CancellationToken, TResult> func, CancellationToken cancellationToken)
        {
            Ensure.Argument.NotNull(func, nameof(func));

            // As with RunActionAsync, a token cancelled before the work starts means func is never
            // invoked.
            return await Task.Run(() => RunFunction(func, cancellationToken), cancellationToken);
        }

        private void AbortChannel(ChannelFactory<T> channelFactory)
        {
            // The factory is null when ServiceFactory.CreateChannel threw, so there is nothing to
            // abort and no hook runs.
            if (channelFactory == null)
            {
                return;
            }
            channelFactory.Abort();
            // The hook is called only after Abort has returned.
            OnAbortedChannelFactory(channelFactory);
        }

        /// <summary>
        /// All three hooks do nothing by default; they receive the same factory instance used for
        /// the call.
        /// </summary>
        protected virtual void OnCreatedChannelFactory(ChannelFactory<T> channelFactory)
        { }

        protected virtual void OnClosedChannelFactory(ChannelFactory<T> channelFactory)
        { }

        protected virtual void OnAbortedChannelFactory(ChannelFactory<T> channelFactory)
        { }
    }
}
