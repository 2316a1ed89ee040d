using System;
using System.Configuration;
using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;

namespace CaldeDor.Services.Clients.WCF
{
    public static class BindingFactory
    {
        /// <summary>
        /// Creates the binding of the given type (the element name in system.serviceModel/bindings,
        /// such as basicHttpBinding) with the named binding configuration applied. An empty name
        /// gives the type's defaults, and a name that is not configured gives null.
        /// </summary>
        public static Binding GetFromConfig(string configurationName, string bindingType)
        {
            Ensure.Argument.NotNullOrEmpty(bindingType, "bindingType");

            var bindings = (BindingsSection)ConfigurationManager.GetSection("system.serviceModel/bindings");
            var collection = bindings[bindingType];
            var binding = (Binding)Activator.CreateInstance(collection.BindingType);

            if (string.IsNullOrEmpty(configurationName))
                return binding;

            var element = collection.ConfiguredBindings.FirstOrDefault(b => b.Name == configurationName);
            if (element == null)
                return null;

            element.ApplyConfiguration(binding);
            return binding;
        }
    }
}
