/*
 * Starts the stand-in services: Stubs.exe [webApiPort] [wcfPort,wcfPort...] [apiKey]
 */
using System;
using System.Linq;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Opens the Web API listener and a calculator host per port, then blocks forever.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var webApiPort = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var wcfPorts = (args.Length > 1 ? args[1] : "5081,5082").Split(',').Select(int.Parse).ToArray();
            var apiKey = args.Length > 2 ? args[2] : null;

            var webApi = new WebApiStub(webApiPort, apiKey);
            Console.WriteLine("Web API stand-in at " + webApi.Url + (apiKey == null ? "" : " (X-API-KEY required)"));

            foreach (var port in wcfPorts)
                Console.WriteLine("WCF stand-in at " + Calculator.Start(port).BaseAddresses[0]);

            Thread.Sleep(Timeout.Infinite);
        }
    }
}
