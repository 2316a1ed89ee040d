using System.ServiceModel;
using System.ServiceModel.Channels;

namespace CaldeDor.Services.Clients.WCF
{
    /// <summary>
    /// The address and binding of one client endpoint.
    /// </summary>
    public class ClientChannelConfiguration
    {
        public EndpointAddress Address { get; set; }

        public Binding Binding { get; set; }
    }
}
