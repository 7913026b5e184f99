/*
 * Unit tests for the access node's dealings with a control node. They cover the second-factor
 * gate, session admission, the seat heartbeat and the certificate pin of the HTTPS client handler.
 * SilentControlNode builds the real HttpsControlNodeClient against loopback port 1, where the
 * calls get no answer. AnsweringControlNode returns a fixed seat answer, or none, and records the
 * seat requests it receives. Administrators counts an account as an administrator when it carries
 * S-1-5-32-544, which Admin has and Ana lacks.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BelteRia.Application.Security;
using BelteRia.Contracts.Cluster;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Security;
using BelteRia.Service.Cluster;
using BelteRia.Service.Licensing;
using BelteRia.Service.Sessions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelteRia.Tests.Cluster;

/// <summary>The access node's side: its calls to a control node, and what it does when that node does not answer.</summary>
public sealed class AccessNodeTests
{
    private static readonly WindowsAccount Admin = new() { Sid = "S-1-5-21-1-2-3-500", SamAccountName = "admin", SecurityIdentifiers = new HashSet<string> { "S-1-5-21-1-2-3-500", "S-1-5-32-544" } };
    private static readonly WindowsAccount Ana = new() { Sid = "S-1-5-21-1-2-3-1001", SamAccountName = "ana", SecurityIdentifiers = new HashSet<string> { "S-1-5-21-1-2-3-1001" } };

    [Theory]
    [InlineData(true, SecondFactorVerdict.Allowed)]
    [InlineData(false, SecondFactorVerdict.CouldNotVerify)]
    public async Task Second_factor_with_a_silent_control_node_lets_only_administrators_through(bool administrator, SecondFactorVerdict expected)
    {
        // Nothing listens on port 1 of loopback: the control node does not answer.
        var gate = new ClusterSecondFactorGate(SilentControlNode(), new Administrators(), NullLogger<ClusterSecondFactorGate>.Instance);

        // With no answer, only the administrator is let through; any other account gets
        // CouldNotVerify rather than a refusal.
        Assert.Equal(expected, await gate.InspectAsync(administrator ? Admin : Ana, "123456"));
        // A mode the control node never reported reads as Unknown.
        Assert.Equal(SecondFactorMode.Unknown, await gate.ModeAsync());
    }

    [Theory]
    [InlineData("admitted", false, true)]
    [InlineData("refused", true, false)]
    [InlineData("undecided", true, true)]
    [InlineData("undecided", false, false)]
    [InlineData(null, true, true)]
    [InlineData(null, false, false)]
    public async Task Session_admission_asks_the_control_node_and_falls_to_the_service_door(string? outcome, bool administrator, bool admitted)
    {
        // A null outcome builds a node that gives no seat answer, as when the control node cannot
        // be reached.
        var controlNode = new AnsweringControlNode(outcome is null ? null : new ClusterSeatResponse(outcome, "why", 1, 5));
        var admission = new ControlNodeSessionAdmission(controlNode, new ActiveSessionRegistry(), new Administrators(), NullLogger<ControlNodeSessionAdmission>.Instance);
        var account = administrator ? Admin : Ana;

        var result = await admission.EvaluateAsync(account, CancellationToken.None);

        Assert.Equal(admitted, result.Admitted);
        // The candidate is the account's own SID, and it is sent even in the cases where the node
        // returns no answer.
        Assert.Equal(account.Sid, controlNode.Asked!.CandidateSid);
    }

    [Fact]
    public async Task Heartbeat_reports_without_a_candidate_and_remembers_the_outcome()
    {
        var controlNode = new AnsweringControlNode(null);
        var heartbeat = new ClusterSeatHeartbeat(controlNode, new ActiveSessionRegistry(), TimeProvider.System, NullLogger<ClusterSeatHeartbeat>.Instance);
        // Before any beat, the heartbeat has no outcome to remember: null, not false.
        Assert.Null(heartbeat.LastContactSucceeded);

        await heartbeat.BeatAsync(CancellationToken.None);

        // The report failed because this node gives no seat answer, and the heartbeat keeps that
        // as false.
        Assert.False(heartbeat.LastContactSucceeded);
        // A heartbeat reports the node's sessions without naming anyone to seat, so CandidateSid
        // is empty.
        Assert.Equal(string.Empty, controlNode.Reported!.CandidateSid);
    }

    [Theory]
    [InlineData("sha1", true)]
    [InlineData("sha256", true)]
    [InlineData("other", false)]
    public void Control_node_certificate_is_accepted_only_by_its_pin(string pinned, bool accepted)
    {
        using var key = ECDsa.Create();
        // The certificate is self-signed and valid from a day before to a day after now, so only
        // the pin can make it acceptable.
        using var certificate = new CertificateRequest("CN=control", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The SHA-1 pin is lower case and the SHA-256 pin is hex pairs split by spaces, so
        // accepted pins need not be bare upper-case hex. 'A' repeated 64 times matches neither
        // hash.
        var pin = pinned switch
        {
            "sha1" => certificate.Thumbprint.ToLowerInvariant(),
            "sha256" => string.Join(' ', certificate.GetCertHashString(HashAlgorithmName.SHA256).Chunk(2).Select(pair => new string(pair))),
            _ => new string('A', 64),
        };

        using var handler = HttpsControlNodeClient.CreateHandler(pin);

        // The chain error is passed on purpose: the callback accepts on a pin match despite it and
        // refuses without one.
        Assert.Equal(accepted, handler.ServerCertificateCustomValidationCallback!(new HttpRequestMessage(), certificate, null, SslPolicyErrors.RemoteCertificateChainErrors));
    }

    private static IControlNodeClient SilentControlNode()
    {
        var services = new ServiceCollection().AddLogging();
        // Nothing listens on this address, so every call fails to connect.
        services.AddHttpClient(HttpsControlNodeClient.HttpClientName, client => client.BaseAddress = new Uri("https://127.0.0.1:1"))
            .ConfigurePrimaryHttpMessageHandler(() => HttpsControlNodeClient.CreateHandler(null));
        services.AddSingleton<IControlNodeClient, HttpsControlNodeClient>();
        return services.BuildServiceProvider().GetRequiredService<IControlNodeClient>();
    }

    private sealed class Administrators : ILocalAdministrators
    {
        public bool Contains(WindowsAccount account) => account.SecurityIdentifiers.Contains("S-1-5-32-544");
    }

    /// <summary>A control node that gives one seat answer (null: none) and no other.</summary>
    private sealed class AnsweringControlNode(ClusterSeatResponse? seat) : IControlNodeClient
    {
        public ClusterSeatRequest? Asked { get; private set; }

        public ClusterSeatRequest? Reported { get; private set; }

        public Task<SecondFactorVerdict?> VerifySecondFactorAsync(WindowsAccount account, string? code, CancellationToken cancellationToken = default) => Task.FromResult<SecondFactorVerdict?>(null);

        public Task<(SecondFactorMode Mode, bool Enrolled)?> SecondFactorStatusAsync(string? sid, CancellationToken cancellationToken = default) => Task.FromResult<(SecondFactorMode, bool)?>(null);

        public Task<bool> EnrolSecondFactorAsync(SecondFactorRegistration registration, CancellationToken cancellationToken = default) => Task.FromResult(false);

        public Task<bool> ReportSeatsAsync(ClusterSeatRequest request, CancellationToken cancellationToken = default)
        {
            Reported = request;
            // Reporting succeeds only when this node was given a seat answer; the heartbeat test
            // relies on the false.
            return Task.FromResult(seat is not null);
        }

        public Task<ClusterSeatResponse?> RequestSeatAsync(ClusterSeatRequest request, CancellationToken cancellationToken = default)
        {
            Asked = request;
            return Task.FromResult(seat);
        }

        /// <summary>
        /// The print calls are not used by these tests and answer as a node that gives nothing.
        /// </summary>
        public Task<ClusterPrintBindingResponse?> ResolvePrintBindingAsync(ClusterPrintBindingRequest request, CancellationToken cancellationToken = default) => Task.FromResult<ClusterPrintBindingResponse?>(null);

        public Task<bool> SendPrintJobAsync(ClusterPrintJob job, CancellationToken cancellationToken = default) => Task.FromResult(false);

        public Task<ClusterPrintResults?> TakePrintResultsAsync(CancellationToken cancellationToken = default) => Task.FromResult<ClusterPrintResults?>(null);
    }
}
