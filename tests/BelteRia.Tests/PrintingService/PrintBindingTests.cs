/*
 * Exercises PrintBindingBroker, which sends a binding request to a print agent and waits for
 * Answer with the same binding id. The tests cover answered, silent and unreachable agents. They
 * also cover SessionPrintBindingResolver, which asks through the broker and, once allowed, records
 * the agent and SID pair in the binding store and returns the agent's printers. FakeAgent records
 * each sent message and can run OnSend synchronously inside SendAsync, so an answer can arrive
 * before the send completes. FakeBindingStore keeps confirmations in an in-memory set.
 */
using BelteRia.Domain.Printing;
using BelteRia.Printing.Protocol;
using BelteRia.Service.Printing;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelteRia.Tests.PrintingService;

public sealed class PrintBindingTests
{
    private const string AnaSid = "S-1-5-21-1-2-3-1001";

    [Theory]
    [InlineData(true, BindingOutcome.Allowed)]
    [InlineData(false, BindingOutcome.Denied)]
    public async Task Broker_returns_the_agents_answer(bool allowed, BindingOutcome expected)
    {
        var broker = new PrintBindingBroker(NullLogger<PrintBindingBroker>.Instance);
        // The answer is given from inside SendAsync. The broker must therefore register the
        // pending binding before it sends, or Answer would find nothing and the ask would wait out
        // its timeout.
        var agent = new FakeAgent { OnSend = message => broker.Answer(message.BindingId!, allowed) };

        Assert.Equal(expected, await broker.AskAsync(agent, "ana"));
        Assert.Equal("ana", agent.Sent.Single().RequestedBy);
        // Pending at zero shows that an answered request is removed.
        Assert.Equal(0, broker.Pending);
    }

    [Fact]
    public async Task Broker_gives_up_on_a_silent_agent_and_drops_its_late_answer()
    {
        // This overload sets a 50 ms wait. The agent has no OnSend, so nothing ever answers.
        var broker = new PrintBindingBroker(TimeSpan.FromMilliseconds(50), NullLogger<PrintBindingBroker>.Instance);
        var agent = new FakeAgent();

        Assert.Equal(BindingOutcome.TimedOut, await broker.AskAsync(agent, "ana"));
        // After the timeout the binding id is no longer pending, so a late answer is refused and
        // Answer returns false.
        Assert.False(broker.Answer(agent.Sent.Single().BindingId!, true));
    }

    [Fact]
    public async Task Broker_reports_an_agent_it_cannot_reach_as_gone()
    {
        var broker = new PrintBindingBroker(NullLogger<PrintBindingBroker>.Instance);
        // A send that throws an IOException must map to AgentGone and leave nothing pending.
        var agent = new FakeAgent { OnSend = _ => throw new IOException("socket closed") };

        Assert.Equal(BindingOutcome.AgentGone, await broker.AskAsync(agent, "ana"));
        Assert.Equal(0, broker.Pending);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Resolver_binds_the_agents_printers_only_when_the_agent_allows(bool allowed)
    {
        var broker = new PrintBindingBroker(NullLogger<PrintBindingBroker>.Instance);
        var agent = new FakeAgent { OnSend = message => broker.Answer(message.BindingId!, allowed) };
        var connected = new ConnectedPrintAgents(NullLogger<ConnectedPrintAgents>.Instance);
        connected.Register(agent);
        // The name with a newline is expected to be dropped. The binding lists Home then Office,
        // which is not the order in which they were supplied.
        connected.SetPrinters(agent.AgentId, [new("Office", false), new("Bad\nName", false), new("Home", true)]);
        var store = new FakeBindingStore();
        var resolver = new SessionPrintBindingResolver(connected, store, broker, NullLogger<SessionPrintBindingResolver>.Instance);

        var binding = await resolver.ResolveAsync(agent.AgentId, AnaSid, "ana");

        // On denial the resolver returns no binding and confirms nothing in the store.
        Assert.Equal(allowed ? ["Home", "Office"] : null, binding?.PrintersByDevice);
        Assert.Equal(allowed, store.Confirmed.Contains((agent.AgentId, AnaSid)));
    }

    private sealed class FakeAgent : IPrintAgentConnection
    {
        public string AgentId { get; } = Guid.NewGuid().ToString("n");

        public string MachineName => "PC-1";

        public List<GatewayMessage> Sent { get; } = [];

        public Action<GatewayMessage>? OnSend { get; init; }

        public Task SendAsync(GatewayMessage message, CancellationToken cancellationToken = default)
        {
            Sent.Add(message);
            OnSend?.Invoke(message);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only the header is recorded, and the PDF bytes are ignored.
        /// </summary>
        public Task SendJobAsync(GatewayMessage header, ReadOnlyMemory<byte> pdf, CancellationToken cancellationToken = default) => SendAsync(header, cancellationToken);

        public void Disconnect(string reason)
        {
        }
    }

    private sealed class FakeBindingStore : IPrintAgentBindingStore
    {
        public HashSet<(string AgentId, string Sid)> Confirmed { get; } = [];

        public Task<bool> IsConfirmedAsync(string agentId, string principalSid, CancellationToken cancellationToken = default) =>
            Task.FromResult(Confirmed.Contains((agentId, principalSid)));

        public Task ConfirmAsync(string agentId, string principalSid, CancellationToken cancellationToken = default)
        {
            Confirmed.Add((agentId, principalSid));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Listing and forgetting throw NotSupportedException, so any path through the resolver
        /// that reaches them fails the test.
        /// </summary>
        public Task<IReadOnlyList<PrintAgentBinding>> ListForAgentAsync(string agentId, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<int> ForgetAgentAsync(string agentId, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
    }
}
