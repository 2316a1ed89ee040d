/*
 * Runs calls against a WCF service contract T by building a fresh ChannelFactory for each call,
 * opening it, handing one channel to a caller's delegate, then closing it. Every RunAction and
 * RunFunction overload follows the same sequence: create the factory, OnCreatedChannelFactory,
 * Open, the delegate, Close, then OnClosedChannelFactory. Any failure first aborts the factory and
 * then goes to a hook. The HandleChannelExceptions flag decides whether communication and timeout
 * failures are swallowed (the default) or rethrown by those hooks. The async variants run the
 * synchronous ones through Task.Run.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using CaldeDor.Ensure;

namespace CaldeDor.Services.Clients.WCF
{
    [Obsolete("Use CommunicationClientBase")]
    public abstract class BaseClient<T>
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used, which makes every call fall back
        /// to ServiceFactory.CreateChannel&lt;T&gt;() with no explicit address or binding.
        /// </summary>
        private readonly ClientChannelConfiguration _clientChannelConfiguration;
        /// <summary>
        /// Defaults to true, so communication and timeout failures are swallowed unless a subclass
        /// turns this off or overrides the hooks.
        /// </summary>
        private bool _handleChannelExceptions = true;
         
        #region ctor

        protected BaseClient()
        {
            
        }

        /// <summary>
        /// A null binding becomes a BasicHttpBinding, so passing only a Uri gives a basic HTTP
        /// endpoint.
        /// </summary>
        protected BaseClient(Uri uri, Binding binding = null)
        {
            _clientChannelConfiguration = new ClientChannelConfiguration
            {
                Address = new EndpointAddress(uri),
                Binding = binding ?? new BasicHttpBinding()
            };
        }

        /// <summary>
        /// If BindingFactory.GetFromConfig yields null for the given names, this also falls back to
        /// BasicHttpBinding rather than failing.
        /// </summary>
        protected BaseClient(Uri uri, string configurationName, string bindingType)
        {
            // Get binding from configurationName and bindingType
            var binding = BindingFactory.GetFromConfig(configurationName,bindingType);
            
            _clientChannelConfiguration = new ClientChannelConfiguration
            {
                Address = new EndpointAddress(uri),
                Binding = binding ?? new BasicHttpBinding()
            };
        }

        #endregion

        protected bool HandleChannelExceptions
        {
            get { return _handleChannelExceptions; }
            set { _handleChannelExceptions = value; }
        }

        #region channel actions

        /// <summary>
        /// The factory is created per call and never reused, so the hooks see a new instance every
        /// time. When a CommunicationException or TimeoutException occurs and
        /// HandleChannelExceptions is true, the call returns normally and the caller sees nothing.
        /// An OperationCanceledException from the delegate is not caught specifically here; it
        /// reaches the general catch and is rethrown.
        /// </summary>
        protected void RunAction(Action<T> action)
        {
            Argument.NotNull(action, "action");
            // Declared outside the try so the catch blocks can abort it; it stays null if creation
            // itself threw, which AbortChannel tolerates.
            ChannelFactory<T> channelFactory = null;
            try
            {
                channelFactory = _clientChannelConfiguration != null ? ServiceFactory.CreateChannel<T>(_clientChannelConfiguration) : ServiceFactory.CreateChannel<T>();
                OnCreatedChannelFactory(channelFactory);
                channelFactory.Open();
                action(channelFactory.CreateChannel());
                // Close only runs after the delegate returns; if anything before it throws, the
                // catch blocks abort the factory instead.
                channelFactory.Close();
                OnClosedChannelFactory(channelFactory);
            }
            catch (CommunicationException communicationException)
            {
                // Abort comes before the hook, so a hook that rethrows still leaves the factory
                // torn down.
                AbortChannel(channelFactory);
                OnCommunicationException(communicationException);
            }
            catch (TimeoutException timeoutException)
            {
                AbortChannel(channelFactory);
                OnTimeoutException(timeoutException);
            }
            catch (Exception)
            {
                AbortChannel(channelFactory);
                throw;
            }
        }

        /// <summary>
        /// Same flow as the plain overload, but the token is passed to the delegate. An
        /// OperationCanceledException from the delegate goes to OnOperationCanceled, whose default
        /// is empty, so cancellation ends the call quietly. The default token is never cancelled.
        /// </summary>
        protected void RunAction(Action<T, CancellationToken> action, CancellationToken cancellationToken = new CancellationToken())
        {
            Argument.NotNull(action, "action");
            ChannelFactory<T> channelFactory = null;
            try
            {
                channelFactory = _clientChannelConfiguration != null ? ServiceFactory.CreateChannel<T>(_clientChannelConfiguration) : ServiceFactory.CreateChannel<T>();
                OnCreatedChannelFactory(channelFactory);
                channelFactory.Open();
                action(channelFactory.CreateChannel(), cancellationToken);
                channelFactory.Close();
                OnClosedChannelFactory(channelFactory);
            }
            catch (CommunicationException communicationException)
            {
                AbortChannel(channelFactory);
                OnCommunicationException(communicationException);
            }
            catch (TimeoutException timeoutException)
            {
                AbortChannel(channelFactory);
                OnTimeoutException(timeoutException);
            }
            catch (OperationCanceledException operationCanceledException)
            {
                AbortChannel(channelFactory);
                OnOperationCanceled(operationCanceledException);
            }
            catch (Exception)
            {
                AbortChannel(channelFactory);
                throw;
            }
        }
        
        protected async Task RunActionAsync(Action<T> action)
        {
            Argument.NotNull(action, "action");
            // Runs the synchronous RunAction on the thread pool; whatever RunAction rethrows
            // surfaces when the returned task is awaited.
            await Task.Run(()=>RunAction(action));
        }

        protected async Task RunActionAsync(Action<T, CancellationToken> action, CancellationToken cancellationToken)
        {
            Argument.NotNull(action, "action");
            // The token also goes to Task.Run. If it is already cancelled before the work starts,
            // the task is cancelled and RunAction never runs. In that case OnOperationCanceled is
            // not called, and awaiting the task throws an OperationCanceledException.
            await Task.Run(()=>RunAction(action, cancellationToken),cancellationToken);
        }


        #endregion

       
        #region channel functions

        protected TResult RunFunction<TResult>(Func<T, TResult> func)
        {
            Argument.NotNull(func, "func");
            ChannelFactory<T> channelFactory = null;
            // A swallowed failure returns this value unchanged, for example null for a reference
            // type or 0 for int, which looks the same as a real default result.
            TResult requestResult = default(TResult);
            try
            {
                channelFactory = _clientChannelConfiguration != null ? ServiceFactory.CreateChannel<T>(_clientChannelConfiguration) : ServiceFactory.CreateChannel<T>();
                OnCreatedChannelFactory(channelFactory);
                channelFactory.Open();
                requestResult = func(channelFactory.CreateChannel());
                channelFactory.Close();
                OnClosedChannelFactory(channelFactory);
            }
            catch (CommunicationException communicationException)
            {
                AbortChannel(channelFactory);
                OnCommunicationException(communicationException);
            }
            catch (TimeoutException timeoutException)
            {
                AbortChannel(channelFactory);
                OnTimeoutException(timeoutException);
            }
            catch (Exception)
            {
                AbortChannel(channelFactory);
                throw;
            }
            return requestResult;
        }

        /// <summary>
        /// Adds the OperationCanceledException branch of the token overload of RunAction; a
        /// cancelled delegate also yields default(TResult).
        /// </summary>
        protected TResult RunFunction<TResult>(Func<T, CancellationToken, TResult> func, CancellationToken cancellationToken = new CancellationToken())
        {
            Argument.NotNull(func, "func");
            ChannelFactory<T> channelFactory = null;
            TResult requestResult = default(TResult);
            try
            {
                channelFactory = _clientChannelConfiguration != null ? ServiceFactory.CreateChannel<T>(_clientChannelConfiguration) : ServiceFactory.CreateChannel<T>();
                OnCreatedChannelFactory(channelFactory);
                channelFactory.Open();
                requestResult = func(channelFactory.CreateChannel(), cancellationToken);
                channelFactory.Close();
                OnClosedChannelFactory(channelFactory);
            }
            catch (CommunicationException communicationException)
            {
                AbortChannel(channelFactory);
                OnCommunicationException(communicationException);
            }
            catch (TimeoutException timeoutException)
            {
                AbortChannel(channelFactory);
                OnTimeoutException(timeoutException);
            }
            catch (OperationCanceledException operationCanceledException)
            {
                AbortChannel(channelFactory);
                OnOperationCanceled(operationCanceledException);
            }
            catch (Exception)
            {
                AbortChannel(channelFactory);
                throw;
            }
            return requestResult;
        }

        protected async Task<TResult> RunFunctionAsync<TResult>(Func<T, TResult> func)
        {
            Argument.NotNull(func, "func");
            return await Task.Run(() => RunFunction(func));
        }
        
        protected async Task<TResult> RunFunctionAsync<TResult>(Func<T,CancellationToken, TResult> func, CancellationToken cancellationToken)
        {
            Argument.NotNull(func, "func");
            return await Task.Run(()=>RunFunction(func, cancellationToken),cancellationToken);
        }
        #endregion

        /// <summary>
        /// Null means the factory was never created, so there is nothing to abort and no hook to
        /// raise.
        /// </summary>
        private void AbortChannel(ChannelFactory<T> channelFactory)
        {
            if (channelFactory == null) return;
            channelFactory.Abort();
            OnAbortedChannelFactory(channelFactory);
        }

        #region Event Handlers

        protected virtual void OnCreatedChannelFactory(ChannelFactory<T> channelFactory)
        {
        }

        protected virtual void OnClosedChannelFactory(ChannelFactory<T> channelFactory)
        {
        }

        protected virtual void OnAbortedChannelFactory(ChannelFactory<T> channelFactory)
        {
        }

        /// <summary>
        /// With HandleChannelExceptions false, this rethrows the exception out of the catch block
        /// in RunAction or RunFunction. With true it just returns, and the failure is swallowed.
        /// </summary>
        protected virtual void OnCommunicationException(CommunicationException exception)
        {
            if(!HandleChannelExceptions) throw exception;
        }


        protected virtual void OnTimeoutException(TimeoutException exception)
        {
            if(!HandleChannelExceptions) throw exception;
        }

        /// <summary>
        /// Empty by default, so cancellation in the token overloads is swallowed unless a subclass
        /// overrides this.
        /// </summary>
        protected virtual void OnOperationCanceled(OperationCanceledException exception)
        {
        }

        #endregion
    }
}
