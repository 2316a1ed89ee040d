using System;
using System.Collections.Concurrent;
using System.ServiceModel;

namespace CaldeDor.Services.Clients.WCF
{
    /// <summary>
    /// Keeps one channel factory per contract and endpoint, and creates channels from it.
    /// </summary>
    public class ChannelFactoryManager
    {
        private readonly ConcurrentDictionary<Tuple<Type, string>, ChannelFactory> _factories = new ConcurrentDictionary<Tuple<Type, string>, ChannelFactory>();

        /// <summary>
        /// A channel to the client endpoint that the application's config file declares for T.
        /// </summary>
        public T CreateChannel<T>() where T : class
        {
            var factory = _factories.GetOrAdd(Tuple.Create(typeof(T), (string)null), key => ServiceFactory.CreateChannel<T>());

            return ((ChannelFactory<T>)factory).CreateChannel();
        }

        public T CreateChannel<T>(ClientChannelConfiguration configuration) where T : class
        {
            Ensure.Argument.NotNull(configuration, "configuration");

            var factory = _factories.GetOrAdd(Tuple.Create(typeof(T), configuration.Address.ToString()), key => ServiceFactory.CreateChannel<T>(configuration));

            return ((ChannelFactory<T>)factory).CreateChannel();
        }
    }
}
