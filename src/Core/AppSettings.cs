/*
 * Reads one appSettings value by key through ConfigurationManager; a key that is absent gives
 * null.
 */
using System;
using System.Configuration;

namespace CaldeDor.Configuration
{
    /// <summary>
    /// Reads the application's appSettings.
    /// </summary>
    public class AppSettings
    {
        public String GetStringSetting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }
    }
}
