/*
 * Stand-in for a remote WCF service that the clients call; not part of the library. Each host
 * keeps its own running total, so a broadcast can tell its endpoints apart.
 */
using System;
using System.ServiceModel;
using System.Threading;

namespace Stubs
{
    [ServiceContract]
    public interface ICalculator
    {
        [OperationContract]
        int Add(int a, int b);

        /// <summary>
        /// Adds the value to this host's running total and returns the new total.
        /// </summary>
        [OperationContract]
        int AddToTotal(int value);

        /// <summary>
        /// Fails with a fault when b is zero.
        /// </summary>
        [OperationContract]
        int Divide(int a, int b);
    }

    // Under Mono, a fault reaches the client with its reason only when exception detail is included.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class Calculator : ICalculator
    {
        private int _total;

        public int Add(int a, int b)
        {
            return a + b;
        }

        public int AddToTotal(int value)
        {
            return Interlocked.Add(ref _total, value);
        }

        public int Divide(int a, int b)
        {
            if (b == 0)
                throw new FaultException("Cannot divide " + a + " by zero.");

            return a / b;
        }

        /// <summary>
        /// Hosts a new calculator on BasicHttpBinding at http://127.0.0.1:{port}/calculator.
        /// </summary>
        public static ServiceHost Start(int port)
        {
            var host = new ServiceHost(new Calculator(), new Uri("http://127.0.0.1:" + port + "/calculator"));
            host.AddServiceEndpoint(typeof(ICalculator), new BasicHttpBinding(), "");
            host.Open();
            return host;
        }
    }
}
