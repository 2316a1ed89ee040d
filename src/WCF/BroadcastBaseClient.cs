/*
 * Sends the same call to every client channel configuration that ServiceFactory lists for contract
 * T, running the calls concurrently. Each endpoint gets its own create, open, call and close
 * sequence, and its own abort on failure, so one failing endpoint does not stop the others. The
 * hooks are empty by default, which swallows communication, timeout and cancellation failures for
 * an endpoint. Other exceptions propagate out of the whole broadcast.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using CaldeDor.Ensure;

namespace CaldeDor.Services.Clients.WCF
{
    public abstract class BroadcastBaseClient<T>
    {
        /// <summary>
        /// Read afresh by each broadcast call; enumerating a ConcurrentBag takes a snapshot, so
        /// entries added during a broadcast are not included in it.
        /// </summary>
        protected ConcurrentBag<ClientChannelConfiguration> Channels;

        protected BroadcastBaseClient()
        {
            var channels = ServiceFactory.GetClientChannels<T>();
            Channels = new ConcurrentBag<ClientChannelConfiguration>(channels);
        }

        protected void RunAction(Action<ClientChannelConfiguration, T> doAction)
        {
            Argument.NotNull(doAction, "doAction");
            // Builds one Action per configuration; ToArray materialises them into the array that
            // Parallel.Invoke takes.
            var actions = Channels.Select(channelConfiguration => (Action) (() =>
            {
                ChannelFactory<T> channelFactory = null;
                try
                {
                    channelFactory = ServiceFactory.CreateChannel<T>(channelConfiguration);
                    OnCreatedChannelFactory(channelFactory);
                    channelFactory.Open();
                    doAction(channelConfiguration, channelFactory.CreateChannel());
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
            })).ToArray();
            // Blocks until every action finishes. An exception rethrown from any endpoint is
            // gathered into an AggregateException. With an empty Channels bag nothing runs.
            Parallel.Invoke(actions);
        }

        protected Dictionary<ClientChannelConfiguration, TResult> RunFunction<TResult>(
            Func<ClientChannelConfiguration, T, TResult> func)
        {
            // Keyed by configuration, so Add throws if two entries in Channels compare equal.
            var taskRequests = new Dictionary<ClientChannelConfiguration, Task<TResult>>();
            foreach (var configuration in Channels)
            {
                // Each task captures the configuration of its own loop iteration, so every
                // endpoint is called with its own settings.
                var taskRequest = Task.Factory.StartNew(() =>
                {
                    var result = default(TResult);
                    ChannelFactory<T> channelFactory = null;
                    try
                    {
                        channelFactory = ServiceFactory.CreateChannel<T>(configuration);
                        OnCreatedChannelFactory(channelFactory);
                        channelFactory.Open();
                        result = func(configuration, channelFactory.CreateChannel());
                        channelFactory.Close();
                        OnClosedChannelFactory(channelFactory);
                    }
                    catch (CommunicationException communicationException)
                    {
                        // Here the hook runs before Abort, the reverse of RunAction; with the
                        // empty default hook the order has no effect.
                        OnCommunicationException(communicationException);
                        AbortChannel(channelFactory);
                    }
                    catch (TimeoutException timeoutException)
                    {
                        OnTimeoutException(timeoutException);
                        AbortChannel(channelFactory);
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
                    // A swallowed failure leaves result at default(TResult), so that endpoint
                    // still gets an entry in the returned dictionary.
                    return result;
                });
                taskRequests.Add(configuration, taskRequest);
            }
            var results = new Dictionary<ClientChannelConfiguration, TResult>();
            foreach (var taskRequest in taskRequests)
            {
                // Wait throws an AggregateException if the task rethrew, so one unexpected failure
                // makes the whole method throw while later tasks may still be running.
                taskRequest.Value.Wait();
                results.Add(taskRequest.Key, taskRequest.Value.Result);
            }
            return results;
        }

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

        protected virtual void OnCommunicationException(CommunicationException exception)
        {
        }


        protected virtual void OnTimeoutException(TimeoutException exception)
        {
        }

        protected virtual void OnOperationCanceled(OperationCanceledException exception)
        {
        }

        #endregion
    }
}
