/*
 * Invokes a WCF contract through a channel from a static ChannelFactoryManager, built without an
 * explicit configuration. Communication and timeout failures become the CommunicationException and
 * TimeoutException events instead of propagating. In those cases the channel is closed, the event
 * is raised, and the function overload returns default(TResult). Other exceptions close the
 * channel and are rethrown. Finally closes it once more, and SafeClose returns early if the
 * channel is already closed.
 */
using System;
using System.ServiceModel;

namespace CaldeDor.Services.Clients.WCF
{
    public class WcfServiceInvoker : IServiceInvoker
    {
        private static readonly ChannelFactoryManager _factoryManager = new ChannelFactoryManager();

        public TResult InvokeService<TChannel,TResult>(Func<TChannel, TResult> invokeHandler) where TChannel : class
        {
            var proxy = _factoryManager.CreateChannel<TChannel>();
            var communicationObject = (ICommunicationObject)proxy;

            try
            {
                return invokeHandler(proxy);
            }
            catch (CommunicationException ce)
            {
                SafeClose(communicationObject);
                OnCommunicationException(ce);
                // With no subscriber to the event, the failure disappears and the caller only sees
                // this default, for example null for a reference result.
                return default(TResult);
            }
            catch (TimeoutException te)
            {
                SafeClose(communicationObject);
                OnTimeoutException(te);
                return default(TResult);
            }
            catch (Exception)
            {
                SafeClose(communicationObject);
                throw;
            }
            finally
            {
                SafeClose(communicationObject);
            }
        }

        public  event EventHandler<TimeoutException> TimeoutException; 

        private void OnTimeoutException(TimeoutException te)
        {
            // Copying the delegate to a local means a subscriber removed between the null check
            // and the call cannot cause a NullReferenceException.
            var handler = TimeoutException;
            if (handler != null) handler(this, te);
        }

        public event EventHandler<CommunicationException> CommunicationException; 

        private void OnCommunicationException(CommunicationException ce)
        {
            var handler = CommunicationException;
            if (handler != null) handler(this, ce);
        }

        /// <summary>
        /// Aborts a faulted channel, then tries Close, and calls Abort if Close throws.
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

        /// <summary>
        /// Follows the same pattern as the function overload. After a handled failure it returns
        /// normally, so the caller learns of it only through the events.
        /// </summary>
        public void InvokeService<TChannel>(Action<TChannel> invokeHandler) where TChannel : class
        {
            var proxy = _factoryManager.CreateChannel<TChannel>();
            var communicationObject = (ICommunicationObject)proxy;

            try
            {
                try
                {
                    invokeHandler(proxy);
                }
                catch (CommunicationException ce)
                {
                    SafeClose(communicationObject);
                    OnCommunicationException(ce);
                }
                catch (TimeoutException te)
                {
                    SafeClose(communicationObject);
                    OnTimeoutException(te);
                }
                catch (Exception)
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

    }
}
