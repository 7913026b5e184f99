/*
 * Integration tests for printing on a node started in the access-node role. The fixture replaces
 * its control node with ControlNodeAnswers, a message handler placed under the named control-node
 * HTTP client. Starting a session asks the control node which print agent and printers to bind. A
 * SessionPrintRouter then withholds an engine print stream and dispatches it in one of two ways.
 * Either it posts the stream to the control node as a job and tracks it until a long-polled result
 * completes it, or it hands the frame to the browser callback when the control node refuses the
 * job or cannot be reached. The Host fixture and its handler are shared by every test in the
 * class, so tests set Binding and JobAnswer before use and put JobAnswer back after changing it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Channels;
using BelteRia.Contracts.Cluster;
using BelteRia.Domain.Authorization;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Resources;
using BelteRia.Domain.Sessions;
using BelteRia.Guacamole;
using BelteRia.Service.Cluster;
using BelteRia.Service.Printing;
using BelteRia.Service.Sessions;
using BelteRia.Tests.Service;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelteRia.Tests.Cluster;

/// <summary>An access node's printing through its control node, as Program joins it on that role.</summary>
[Collection("service")]
public sealed class AccessNodePrintingTests(AccessNodePrintingTests.Host host) : IClassFixture<AccessNodePrintingTests.Host>
{
    /// <summary>
    /// This one SID is both the session's account and the grant's principal, so the published
    /// desktop is granted to the account that starts it.
    /// </summary>
    private const string AdminSid = "S-1-5-21-3245948582-1510619197-3615040772-1001";

    /// <summary>
    /// Bounds every awaited call, including waits the long poll can hold, to 30 seconds.
    /// </summary>
    private readonly CancellationToken ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    /// <summary>
    /// The router is given this same tracker, so its Count shows the jobs sent to the control node
    /// and still awaiting a result.
    /// </summary>
    private PrintJobTracker Tracker => host.Node.Services.GetRequiredService<PrintJobTracker>();

    [Fact]
    public async Task A_session_prints_to_the_agent_the_control_node_binds_and_an_empty_answer_binds_nothing()
    {
        var desktop = await host.PublishDesktopAsync();
        // The domain and account name travel together in the binding request as DOMAIN\name, as
        // the assert on asked shows.
        var admin = new WindowsAccount { Sid = AdminSid, DomainName = "BELTERIA-HOST", SamAccountName = "admin", SecurityIdentifiers = new HashSet<string> { AdminSid, "S-1-5-32-544" } };
        var ticket = host.Node.Services.GetRequiredService<ISessionTicketStore>().Issue(admin, "Admin-Pass1");
        // Set before StartAsync so the binding request made during session start gets this answer.
        host.ControlNode.Binding = new ClusterPrintBindingResponse("agent-1", "PC-9", ["Home", "Office"]);

        await using var started = await host.Node.Services.GetRequiredService<SessionFactory>()
            .StartAsync(ticket.Id, desktop, new ClientDisplay { Width = 1024, Height = 768 }, proposedPrintAgentId: "agent-1", cancellationToken: ct);
        // Captured now, because ResolveAsync below sends another request and overwrites
        // BindingAsked.
        var asked = host.ControlNode.BindingAsked;
        host.ControlNode.Binding = new ClusterPrintBindingResponse(string.Empty, string.Empty, []);
        // With an empty agent and no printers in the answer, ResolveAsync returns null rather than
        // a binding.
        var none = await host.Node.Services.GetRequiredService<ISessionPrintBindings>().ResolveAsync("agent-1", AdminSid, "admin", ct);

        Assert.True(started.IsStarted);
        Assert.Equal(new ClusterPrintBindingRequest("agent-1", AdminSid, @"BELTERIA-HOST\admin"), asked);
        Assert.Equal("agent-1", started.PrintBinding!.Agent.AgentId);
        Assert.Equal(["Home", "Office"], started.PrintBinding.PrintersByDevice);
        // The log line joins the printer names with a newline.
        Assert.Contains(host.Logs.Lines, l => l.Message.Contains("printer-names=Home\nOffice,"));
        Assert.Null(none);
    }

    [Fact]
    public async Task A_job_is_posted_to_the_control_node_and_its_polled_result_completes_it()
    {
        var (router, browser) = await RouterAsync();

        // The bytes are plain ASCII, so they can be compared as text after the control node
        // decodes the job's base64.
        await PrintAsync(router, "%PDF-1.4 one page"u8.ToArray());
        var posted = host.ControlNode.Job!;
        Assert.Equal(1, Tracker.Count);
        // Writing to the handler's channel releases the access node's pending print-results poll
        // with this job's outcome.
        host.ControlNode.Answer(new ClusterPrintResult(posted.JobId, Printed: true, Reason: null));

        // The job targets "Home", which sits at index 0 of PrintersByDevice and matches the device
        // 0 in the stream's file name.
        Assert.Equal(("agent-1", "Home", "%PDF-1.4 one page"), (posted.AgentId, posted.Printer, Encoding.ASCII.GetString(Convert.FromBase64String(posted.Pdf))));
        // The result arrives through the poll on another task, so the test waits for the tracker
        // to drop the job instead of checking once.
        await ServiceFactory.Eventually(() => Tracker.Count == 0);
        Assert.Empty(browser);
    }

    [Theory]
    [InlineData(HttpStatusCode.Conflict)]
    [InlineData(null)]
    public async Task A_job_the_control_node_does_not_take_goes_to_the_browser(HttpStatusCode? answer)
    {
        var (router, browser) = await RouterAsync();
        host.ControlNode.JobAnswer = answer;

        var frame = await PrintAsync(router, "%PDF-1.4 refused"u8.ToArray());
        // Restored at once because the fixture, and this handler state, outlive the test.
        host.ControlNode.JobAnswer = HttpStatusCode.Accepted;

        // The browser receives the whole withheld frame, unchanged, as a single payload.
        Assert.Equal(frame, Assert.Single(browser));
        // A job the control node did not take is never tracked.
        Assert.Equal(0, Tracker.Count);
    }

    /// <summary>A session's print router over the binding the control node answers.</summary>
    private async Task<(SessionPrintRouter Router, List<byte[]> Browser)> RouterAsync()
    {
        // Set here because an earlier test can leave the empty binding in place.
        host.ControlNode.Binding = new ClusterPrintBindingResponse("agent-1", "PC-9", ["Home", "Office"]);
        var binding = await host.Node.Services.GetRequiredService<ISessionPrintBindings>().ResolveAsync("agent-1", AdminSid, "admin", ct);
        var browser = new List<byte[]>();
        // The browser callback copies each payload, so the list keeps the bytes after the router
        // is done with its buffer.
        var router = new SessionPrintRouter(binding!.Agent, binding.PrintersByDevice,
            (payload, _) => { browser.Add(payload.ToArray()); return Task.CompletedTask; }, Tracker, "connection", NullLogger.Instance);
        return (router, browser);
    }

    /// <summary>The engine's print stream for device 0, through the router; returns its bytes.</summary>
    private async Task<byte[]> PrintAsync(SessionPrintRouter router, byte[] pdf)
    {
        // Three instructions share stream index 3: the file header with its type and name, one
        // base64 blob, and the end.
        var frame = Encoding.UTF8.GetBytes(new GuacamoleInstruction("file", "3", "application/pdf", "print-job.0.pdf").Encode()
            + new GuacamoleInstruction("blob", "3", Convert.ToBase64String(pdf)).Encode()
            + new GuacamoleInstruction("end", "3").Encode());
        foreach (var instruction in InstructionBoundary.StreamInstructions(frame))
        {
            // The router must keep back every instruction of the print stream, or the frame would
            // also reach the browser while the job is still undecided.
            Assert.True(router.Withhold(instruction, frame));
        }

        // The job is only sent, or handed to the browser, when DispatchAsync runs.
        await router.DispatchAsync(ct);
        return frame;
    }

    /// <summary>An access node whose control node is <see cref="ControlNodeAnswers"/>.</summary>
    public sealed class Host : IDisposable
    {
        private readonly ServiceFactory factory = new();

        public Host()
        {
            // Host settings, unlike the factory's configuration, reach Program before it reads the role.
            Node = factory.WithWebHostBuilder(builder => builder
                .UseSetting("BelteRia:Cluster:Role", "AccessNode")
                .UseSetting("BelteRia:Cluster:ControlNodeAddress", "https://127.0.0.1:1")
                .ConfigureTestServices(services =>
                    services.AddHttpClient(HttpsControlNodeClient.HttpClientName).ConfigurePrimaryHttpMessageHandler(() => ControlNode)));
            // Reading Server builds and starts the host at construction, so every test sees a
            // running node.
            _ = Node.Server;
        }

        /// <summary>
        /// The handler factory hands out this same instance, so what tests set here is what the
        /// node's requests meet.
        /// </summary>
        public ControlNodeAnswers ControlNode { get; } = new();

        public WebApplicationFactory<Program> Node { get; }

        public LogCapture Logs => factory.Logs;

        public async Task<Guid> PublishDesktopAsync()
        {
            var resources = Node.Services.GetRequiredService<IPublishedResourceStore>();
            var id = Guid.NewGuid();
            // The desktop is enabled and granted to the test's SID below; each call publishes a
            // fresh id.
            await resources.SaveAsync(new PublishedResource { Id = id, Name = "Desktop", Kind = ResourceKind.Desktop, IsEnabled = true, CreatedAtUtc = DateTimeOffset.UtcNow });
            await resources.GrantAsync(new ResourceGrant { ResourceId = id, PrincipalSid = AdminSid, PrincipalDisplayName = "admin", CreatedAtUtc = DateTimeOffset.UtcNow });
            return id;
        }

        public void Dispose() => factory.Dispose();
    }

    /// <summary>The control node's side of /api/cluster, behind the access node's named client.</summary>
    public sealed class ControlNodeAnswers : HttpMessageHandler
    {
        /// <summary>
        /// Unbounded, so Answer's TryWrite never fails and results queue until a poll takes them.
        /// </summary>
        private readonly Channel<ClusterPrintResult> results = Channel.CreateUnbounded<ClusterPrintResult>();

        /// <summary>
        /// The default is the empty answer, which resolves to no binding.
        /// </summary>
        public ClusterPrintBindingResponse Binding { get; set; } = new(string.Empty, string.Empty, []);

        public ClusterPrintBindingRequest? BindingAsked { get; private set; }

        /// <summary>The status /print-job answers with; null: the control node does not answer.</summary>
        public HttpStatusCode? JobAnswer { get; set; } = HttpStatusCode.Accepted;

        public ClusterPrintJob? Job { get; private set; }

        public void Answer(ClusterPrintResult result) => results.Writer.TryWrite(result);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            switch (request.RequestUri!.AbsolutePath)
            {
                case "/api/cluster/print-binding":
                    // The request is kept so tests can compare what the access node asked.
                    BindingAsked = await request.Content!.ReadFromJsonAsync<ClusterPrintBindingRequest>(ClusterProtocol.Json, cancellationToken);
                    return Json(Binding);
                case "/api/cluster/print-job":
                    Job = await request.Content!.ReadFromJsonAsync<ClusterPrintJob>(ClusterProtocol.Json, cancellationToken);
                    // A null JobAnswer surfaces to the access node as a failed connection rather
                    // than as a status code.
                    return JobAnswer is { } status ? new HttpResponseMessage(status) : throw new HttpRequestException("Connection refused");
                case "/api/cluster/print-results":
                    // A long poll, held until a result comes in.
                    return Json(new ClusterPrintResults([await results.Reader.ReadAsync(cancellationToken)]));
                case "/api/cluster/seats":
                    // The heartbeat's report, and the session's seat.
                    return Json(new ClusterSeatResponse(ClusterSeatResponse.Admitted, null, 1, 5));
                default:
                    return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
        }

        /// <summary>
        /// Serialized with ClusterProtocol.Json, the options the handler also reads requests with.
        /// </summary>
        private static HttpResponseMessage Json<T>(T body) => new(HttpStatusCode.OK) { Content = JsonContent.Create(body, options: ClusterProtocol.Json) };
    }
}
