/*
 * Invokes a WCF contract through a channel built from one fixed client configuration, and closes
 * the channel after each call. Channels come from one ChannelFactoryManager shared by every
 * instance of this class. When the delegate throws, both InvokeService overloads close the channel
 * and rethrow, then close it again in finally. SafeClose returns at once for a channel that is
 * already closed.
 */
using System;
using System.ServiceModel;

namespace CaldeDor.Services.Clients.WCF
{
    public class CommunicationServiceInvoker : IServiceInvoker
    {
        /// <summary>
        /// Static, so one manager serves all instances and threads using this invoker.
        /// </summary>
        private static readonly ChannelFactoryManager _factoryManager = new ChannelFactoryManager();
       
        private readonly ClientChannelConfiguration _configuration;

        public CommunicationServiceInvoker(ClientChannelConfiguration configuration)
        {
            _configuration = configuration;
        }

        public TResult InvokeService<TChannel,TResult>(Func<TChannel, TResult> invokeHandler) where TChannel : class
        {
            var proxy = _factoryManager.CreateChannel<TChannel>(_configuration);
            // The cast requires the proxy to implement ICommunicationObject; otherwise an
            // InvalidCastException is thrown before the delegate runs.
            var communicationObject = (ICommunicationObject)proxy;

            try
            {
                return invokeHandler(proxy);
            }
            catch
            {
                SafeClose(communicationObject);
                throw;
            }
            finally
            {
                SafeClose(communicationObject);
            }
        }
        
        public void InvokeService<TChannel>(Action<TChannel> invokeHandler) where TChannel : class
        {
            var proxy = _factoryManager.CreateChannel<TChannel>(_configuration);
            var communicationObject = (ICommunicationObject)proxy;

            try
            {
                try
                {
                    invokeHandler(proxy);
                }
                catch
                {
                    SafeClose(communicationObject);
                    throw;
                }
            }
            finally
            {
                SafeClose(communicationObject);
            }
        }

        /// <summary>
        /// A faulted channel is aborted before Close is tried. Any exception from Close is caught
        /// and answered with Abort, so a Close failure does not escape this method.
        /// </summary>
        private void SafeClose(ICommunicationObject communicationObject)
        {
            if (communicationObject == null || communicationObject.State == CommunicationState.Closed)
            {
                return;
            }

            try
            {
                if (communicationObject.State == CommunicationState.Faulted)
                {
                    communicationObject.Abort();
                }

                communicationObject.Close();
            }
            catch
            {
                communicationObject.Abort();
            }
        }
    }
}
