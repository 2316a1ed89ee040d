/*
 * Extension methods that read the ApiKey and ApiUrl string settings from an AppSettings instance,
 * each under its fixed key.
 */
using System;
using CaldeDor.Configuration;

namespace CaldeDor.Services.Clients
{
    public static class ServicesClientsAppSettings
    {
        public static String ApiKey(this AppSettings settings)
        {
            return settings.GetStringSetting("ApiKey");
        }

        public static String ApiUrl(this AppSettings settings)
        {
            return settings.GetStringSetting("ApiUrl");
        }



    }
}
