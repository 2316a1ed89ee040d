/*
 * The library in use: a Web API client and a WCF client, each a subclass of the library's base,
 * calling the stand-in services of stubs/ (see README.md for how to start them).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using CaldeDor.Configuration;
using CaldeDor.Services.Clients;
using CaldeDor.Services.Clients.WCF;
using CaldeDor.Services.Clients.WebAPI;
using Stubs;

namespace Example
{
    /// <summary>
    /// Carries the JSON fields of an item. Id is left 0 when posting, and the copy that comes back
    /// holds the Id the service assigned.
    /// </summary>
    public class Item
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Size { get; set; }

        public override string ToString()
        {
            return "#" + Id + " " + Name + " (size " + Size + ")";
        }
    }

    public class ItemsClient : HttpClientBase
    {
        public ItemsClient(string url, string apiKey) : base(url, apiKey)
        {
        }

        protected override string Version { get { return "v1"; } }

        protected override string Controller { get { return "items"; } }
    }

    public class CalculatorClient : CommunicationClientBase<ICalculator>
    {
        public int Add(int a, int b) { return RunFunction(c => c.Add(a, b)); }

        public int AddToTotal(int value) { return RunFunction(c => c.AddToTotal(value)); }

        public int Divide(int a, int b) { return RunFunction(c => c.Divide(a, b)); }
    }

    public static class Program
    {
        public static void Main()
        {
            var settings = new AppSettings();
            IHttpClient items = new ItemsClient(settings.ApiUrl(), settings.ApiKey());

            var bolt = items.Post<Item>("", new Item { Name = "bolt", Size = 3 });
            var nut = items.Post<Item>("", new Item { Name = "nut", Size = 1 });
            Console.WriteLine("Stored:  " + bolt + ", " + nut);
            Console.WriteLine("Read:    " + items.Get<Item>(new UrlTemplate("{id}").AddParameter("id", bolt.Id)));
            Console.WriteLine("Queried: " + string.Join(", ", items.Get<List<Item>>("", new { Name = new[] { "bolt", "nut" } })));
            Console.WriteLine("Patched: " + items.Patch<Item>(nut.Id.ToString(), new { Size = 5 }));
            items.Delete(bolt.Id.ToString());
            Console.WriteLine("Deleted: " + bolt);
            try
            {
                items.Get<Item>(bolt.Id.ToString());
            }
            catch (HttpClientException e)
            {
                Console.WriteLine("Reading the deleted item: " + (int)e.StatusCode + " " + e.ReasonPhrase + ": " + e.Content);
            }

            var calculator = new CalculatorClient();
            Console.WriteLine("WCF at " + calculator.Configuration.Address);
            Console.WriteLine("2 + 3 = " + calculator.Add(2, 3));
            Console.WriteLine("Running total: " + string.Join(", ", new[] { 10, 20, 12 }.Select(calculator.AddToTotal)));
            try
            {
                calculator.Divide(1, 0);
            }
            catch (FaultException e)
            {
                Console.WriteLine("1 / 0 fails: " + e.Message);
            }
        }
    }
}
