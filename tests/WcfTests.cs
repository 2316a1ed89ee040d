/*
 * Exercises the WCF client base classes against calculator hosts on ports 18081 and 18082, which
 * xUnit starts once through CalculatorHosts and closes after the last test in WcfTests. Each test
 * wraps a base class in a thin subclass that only forwards its protected Run and Call helpers, so
 * every assertion sees exactly what the base returns or throws. CalculatorClient records the
 * channel-factory hooks in Events, which lets tests check the create, close and abort order for
 * each call. BroadcastCalculatorClient counts communication failures. No host listens on port
 * 18089, so it serves as an unreachable endpoint.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using CaldeDor.Services.Clients.WCF;
using Stubs;
using Xunit;

namespace CaldeDor.Services.Clients.Tests
{
    /// <summary>
    /// The two stand-in calculator hosts that App.config declares as client endpoints.
    /// </summary>
    public class CalculatorHosts : IDisposable
    {
        /// <summary>
        /// Both hosts start when xUnit builds the fixture, before any test runs. The ports must
        /// match the client endpoints in configuration, which the parameterless client constructors
        /// read.
        /// </summary>
        private readonly ServiceHost[] _hosts = { Calculator.Start(18081), Calculator.Start(18082) };

        public void Dispose()
        {
            // Hosts are closed one after another, so an exception from one Close leaves the next
            // host open.
            foreach (var host in _hosts)
                host.Close();
        }
    }

    public class WcfTests : IClassFixture<CalculatorHosts>
    {
        private static readonly Uri First = new Uri("http://127.0.0.1:18081/calculator");
        /// <summary>
        /// Nothing listens here, so a call fails with EndpointNotFoundException, or counts as a
        /// broadcast failure.
        /// </summary>
        private static readonly Uri ClosedPort = new Uri("http://127.0.0.1:18089/calculator");

        /// <summary>
        /// The fixture is taken only so xUnit hands it over. The hosts are already running when
        /// this constructor executes.
        /// </summary>
        public WcfTests(CalculatorHosts hosts)
        {
        }

        [Fact]
        public async Task PerCallClientCallsTheServiceFromConfigUriAndBindingName()
        {
            var fromConfig = new CalculatorClient();
            var fromBinding = new CalculatorClient(First, new BasicHttpBinding());
            // "large" names a basicHttpBinding configuration. The assertion below expects both it
            // and the parameterless constructor's binding to allow 1048576-byte messages, where
            // the default is 65536.
            var fromName = new CalculatorClient(First, "large", "basicHttpBinding");
            var total = 0;

            Assert.Equal(First, fromConfig.Configuration.Address.Uri);
            Assert.Equal(5, fromConfig.Call(c => c.Add(2, 3)));
            Assert.Equal(7, await fromBinding.CallAsync(c => c.Add(3, 4)));
            Assert.All(new[] { fromConfig, fromName }, c => Assert.Equal(1048576, ((BasicHttpBinding)c.Configuration.Binding).MaxReceivedMessageSize));
            // The token here is never cancelled, so Divide(9, 3) gives 3 normally.
            Assert.Equal(3, fromName.Call((c, token) => c.Divide(9, 3), new CancellationTokenSource().Token));
            fromName.Run(c => total = c.Add(1, 1));

            Assert.Equal(2, total);
            // Only fromName is checked. Its two successful calls, Call and Run, each create a
            // factory and then close it, which gives created/closed twice.
            Assert.Equal(new[] { "created", "closed", "created", "closed" }, fromName.Events);
        }

        [Fact]
        public async Task PerCallClientAbortsAndRethrowsFaultsClosedPortsAndCancellation()
        {
            var client = new CalculatorClient();
            var closed = new CalculatorClient(ClosedPort, new BasicHttpBinding());
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();

            // Only the exact exception type passes Assert.Throws, so faults, endpoint failures and
            // cancellation must reach the caller unwrapped.
            Assert.ThrowsAny<FaultException>(() => client.Call(c => c.Divide(1, 0)));
            Assert.Throws<EndpointNotFoundException>(() => closed.Call(c => c.Add(1, 1)));
            Assert.Throws<OperationCanceledException>(() => client.Call((c, token) => { token.ThrowIfCancellationRequested(); return 0; }, cancelled.Token));
            await Assert.ThrowsAnyAsync<FaultException>(() => client.RunAsync(c => c.Divide(1, 0)));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.RunAsync((c, token) => { }, cancelled.Token));

            // There are four failing calls on client but only three created/aborted pairs, so one
            // of them ends before any channel factory is created. Each of the others aborts its
            // factory instead of closing it.
            Assert.Equal(new[] { "created", "aborted", "created", "aborted", "created", "aborted" }, client.Events);
            // The unreachable port still creates a factory and then aborts it.
            Assert.Equal(new[] { "created", "aborted" }, closed.Events);
        }

        [Fact]
        public async Task LegacyClientSwallowsChannelExceptionsUntilToldNotTo()
        {
            var client = new LegacyCalculatorClient();
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();

            Assert.Equal(5, client.Call(c => c.Add(2, 3)));
            // With channel-exception handling left at its default, a fault from Divide(1, 0) comes
            // back as default(int), 0, instead of an exception.
            Assert.Equal(0, client.Call(c => c.Divide(1, 0)));
            // An unknown binding configuration name combined with a closed port also yields 0, not
            // an exception.
            Assert.Equal(0, new LegacyCalculatorClient(ClosedPort, "unknown", "basicHttpBinding").Call(c => c.Add(1, 1)));
            // Call swallows cancellation as well, returning 0 rather than the delegate's 1.
            Assert.Equal(0, client.Call((c, token) => { token.ThrowIfCancellationRequested(); return 1; }, cancelled.Token));
            // Exceptions that are not channel exceptions still propagate through RunAsync.
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.RunAsync(c => { throw new InvalidOperationException(); }));
            // Unlike Call, RunAsync reports the cancelled token as OperationCanceledException or a
            // subtype such as TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.RunAsync((c, token) => { }, cancelled.Token));

            // After handling is switched off, the same fault that returned 0 above is thrown.
            client.Handle = false;

            Assert.ThrowsAny<FaultException>(() => client.Call(c => c.Divide(1, 0)));
        }

        [Fact]
        public void BroadcastReachesEveryConfiguredEndpointAndGivesDefaultForADeadOne()
        {
            // The constructor appends the closed-port endpoint to the configured ones, so each
            // broadcast goes to three endpoints.
            var client = new BroadcastCalculatorClient();
            var ports = new ConcurrentBag<int>();

            // The result is keyed by each endpoint's configuration. Each live host answers
            // AddToTotal(port) with its own port, and the dead endpoint gets default(int), 0, in
            // the dictionary instead of an exception.
            var totals = client.Call((configuration, c) => c.AddToTotal(configuration.Address.Uri.Port));
            client.Run((configuration, c) => ports.Add(c.Add(configuration.Address.Uri.Port, 0)));

            Assert.Equal(new[] { 0, 18081, 18082 }, totals.Values.OrderBy(t => t));
            Assert.Equal(ClosedPort, totals.Single(t => t.Value == 0).Key.Address.Uri);
            // Run gives no results. Only the two live endpoints reach the action, so only 18081
            // and 18082 are collected.
            Assert.Equal(new[] { 18081, 18082 }, ports.OrderBy(p => p));
            // One failure per broadcast on the dead endpoint: Call plus Run gives 2.
            Assert.Equal(2, client.Failures);
        }

        [Fact]
        public async Task CachedClientsAnswerOverSeveralCalls()
        {
            var cached = new CachedCalculatorClient();
            var legacy = new LegacyCachedCalculatorClient();
            var invoker = new WcfServiceInvoker();
            var faults = 0;
            invoker.CommunicationException += (sender, exception) => faults++;

            // The same cached client instance answers three calls in a row.
            Assert.Equal(new[] { 1, 2, 3 }, new[] { 1, 2, 3 }.Select(i => cached.Call(c => c.Add(i, 0))));
            Assert.Equal(new[] { 2, 4, 6 }, new[] { 1, 2, 3 }.Select(i => legacy.Call(c => c.Add(i, i))));
            // The cached client rethrows the fault, and the next assertion shows it still answers
            // afterwards.
            Assert.ThrowsAny<FaultException>(() => cached.Call(c => c.Divide(1, 0)));
            // The older cached client swallows the fault and returns 0.
            Assert.Equal(0, legacy.Call(c => c.Divide(1, 0)));
            Assert.Equal(4, cached.Call(c => c.Divide(8, 2)));
            await Assert.ThrowsAnyAsync<FaultException>(() => cached.RunAsync(c => c.Divide(1, 0)));
            // The exception thrown by the delegate itself reaches the caller.
            await Assert.ThrowsAsync<InvalidOperationException>(() => legacy.RunAsync(c => { c.Add(1, 1); throw new InvalidOperationException(); }));
            // The invoker does not throw on these two faults. It raises CommunicationException
            // once for each, and the generic form returns default(int), so faults ends at 2.
            invoker.InvokeService<ICalculator>(c => c.Divide(1, 0));
            Assert.Equal(0, invoker.InvokeService<ICalculator, int>(c => c.Divide(1, 0)));
            Assert.Equal(2, faults);
        }

        [Fact]
        public void BindingFactoryAppliesANamedConfigurationAndGivesNullForAnUnknownOne()
        {
            var named = (BasicHttpBinding)BindingFactory.GetFromConfig("large", "basicHttpBinding");
            // An empty configuration name gives a binding with default settings, 65536 bytes, not
            // null.
            var plain = (BasicHttpBinding)BindingFactory.GetFromConfig("", "basicHttpBinding");

            Assert.Equal(TimeSpan.FromSeconds(20), named.SendTimeout);
            Assert.Equal(65536, plain.MaxReceivedMessageSize);
            // A name that no binding configuration declares yields null rather than an exception.
            Assert.Null(BindingFactory.GetFromConfig("unknown", "basicHttpBinding"));
        }
    }

    public class CalculatorClient : CommunicationClientBase<ICalculator>
    {
        /// <summary>
        /// Filled by the hook overrides below in call order. Tests read it after their calls
        /// complete.
        /// </summary>
        public readonly List<string> Events = new List<string>();

        public CalculatorClient()
        {
        }

        public CalculatorClient(Uri uri, Binding binding) : base(uri, binding)
        {
        }

        public CalculatorClient(Uri uri, string configurationName, string bindingType) : base(uri, configurationName, bindingType)
        {
        }

        public TResult Call<TResult>(Func<ICalculator, TResult> func) { return RunFunction(func); }

        public TResult Call<TResult>(Func<ICalculator, CancellationToken, TResult> func, CancellationToken token) { return RunFunction(func, token); }

        public Task<TResult> CallAsync<TResult>(Func<ICalculator, TResult> func) { return RunFunctionAsync(func); }

        public void Run(Action<ICalculator> action) { RunAction(action); }

        public Task RunAsync(Action<ICalculator> action) { return RunActionAsync(action); }

        public Task RunAsync(Action<ICalculator, CancellationToken> action, CancellationToken token) { return RunActionAsync(action, token); }

        protected override void OnCreatedChannelFactory(ChannelFactory<ICalculator> channelFactory) { Events.Add("created"); }

        protected override void OnClosedChannelFactory(ChannelFactory<ICalculator> channelFactory) { Events.Add("closed"); }

        protected override void OnAbortedChannelFactory(ChannelFactory<ICalculator> channelFactory) { Events.Add("aborted"); }
    }

    public class LegacyCalculatorClient : BaseClient<ICalculator>
    {
        public LegacyCalculatorClient()
        {
        }

        public LegacyCalculatorClient(Uri uri, string configurationName, string bindingType) : base(uri, configurationName, bindingType)
        {
        }

        /// <summary>
        /// Write-only. It sets the base's HandleChannelExceptions, which the tests show is on by
        /// default.
        /// </summary>
        public bool Handle { set { HandleChannelExceptions = value; } }

        public TResult Call<TResult>(Func<ICalculator, TResult> func) { return RunFunction(func); }

        public TResult Call<TResult>(Func<ICalculator, CancellationToken, TResult> func, CancellationToken token) { return RunFunction(func, token); }

        public Task RunAsync(Action<ICalculator> action) { return RunActionAsync(action); }

        public Task RunAsync(Action<ICalculator, CancellationToken> action, CancellationToken token) { return RunActionAsync(action, token); }
    }

    /// <summary>
    /// Broadcasts to the configured endpoints and to one on a closed port.
    /// </summary>
    public class BroadcastCalculatorClient : BroadcastBaseClient<ICalculator>
    {
        /// <summary>
        /// A public field rather than a property, so that Interlocked.Increment can take it by ref.
        /// </summary>
        public int Failures;

        public BroadcastCalculatorClient()
        {
            // Added on every construction, so each broadcast includes one endpoint with no host
            // behind it.
            Channels.Add(new ClientChannelConfiguration { Address = new EndpointAddress("http://127.0.0.1:18089/calculator"), Binding = new BasicHttpBinding() });
        }

        public Dictionary<ClientChannelConfiguration, TResult> Call<TResult>(Func<ClientChannelConfiguration, ICalculator, TResult> func) { return RunFunction(func); }

        public void Run(Action<ClientChannelConfiguration, ICalculator> action) { RunAction(action); }

        /// <summary>
        /// Interlocked keeps the count correct if the base raises this from several threads at
        /// once.
        /// </summary>
        protected override void OnCommunicationException(CommunicationException exception) { Interlocked.Increment(ref Failures); }
    }

    public class CachedCalculatorClient : CommunicationCachedClientBase<ICalculator>
    {
        public TResult Call<TResult>(Func<ICalculator, TResult> func) { return RunFunction(func); }

        public Task RunAsync(Action<ICalculator> action) { return RunActionAsync(action); }
    }

    public class LegacyCachedCalculatorClient : BaseCachedClient<ICalculator>
    {
        public TResult Call<TResult>(Func<ICalculator, TResult> func) { return RunFunction(func); }

        public Task RunAsync(Action<ICalculator> action) { return RunActionAsync(action); }
    }
}
