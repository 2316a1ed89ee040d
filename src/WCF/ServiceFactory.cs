using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;

namespace CaldeDor.Services.Clients.WCF
{
    public static class ServiceFactory
    {
        /// <summary>
        /// A channel factory for the binding and address of the configuration.
        /// </summary>
        public static ChannelFactory<T> CreateChannel<T>(ClientChannelConfiguration configuration)
        {
            Ensure.Argument.NotNull(configuration, "configuration");

            return new ChannelFactory<T>(configuration.Binding, configuration.Address);
        }

        /// <summary>
        /// A channel factory for the first client endpoint that the application's config file
        /// declares for T.
        /// </summary>
        public static ChannelFactory<T> CreateChannel<T>()
        {
            return new ChannelFactory<T>(ClientEndpoints<T>().First().Name);
        }

        /// <summary>
        /// One configuration for each client endpoint of system.serviceModel/client whose contract is T.
        /// </summary>
        public static IEnumerable<ClientChannelConfiguration> GetClientChannels<T>()
        {
            return ClientEndpoints<T>()
                   .Select(endpoint => new ClientChannelConfiguration
                   {
                       Address = new EndpointAddress(endpoint.Address),
                       Binding = BindingFactory.GetFromConfig(endpoint.BindingConfiguration, endpoint.Binding)
                   })
                   .ToList();
        }

        private static IEnumerable<ChannelEndpointElement> ClientEndpoints<T>()
        {
            var contract = ContractDescription.GetContract(typeof(T)).ConfigurationName;
            var client = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");

            return client.Endpoints.Cast<ChannelEndpointElement>().Where(endpoint => endpoint.Contract == contract);
        }
    }
}
