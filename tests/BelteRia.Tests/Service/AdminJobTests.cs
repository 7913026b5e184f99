/*
 * Drives the running service the way the console does. Admin requests go over AdminChannelClient,
 * and portal logins, session tunnels, print-agent enrollment and cluster paths go through the
 * factory's in-memory server. Send casts each answer to the expected response type, so an error
 * answer where success was expected fails the test. All tests share one ServiceFactory in the
 * "service" collection, so resources, grants, settings and the audit log carry over between tests.
 * Audit checks therefore compare against the last id seen beforehand, and tests that change
 * second-factor mode set it back to Disabled.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BelteRia.Application.Security;
using BelteRia.Contracts.Admin;
using BelteRia.Contracts.Cluster;
using BelteRia.Domain.Authorization;
using BelteRia.Domain.Resources;
using BelteRia.Domain.Security;
using BelteRia.Printing.Protocol;
using BelteRia.Service.Admin;
using BelteRia.Service.Api;
using BelteRia.Service.Engine;
using BelteRia.Service.Printing;
using BelteRia.Stubs.WindowsHost;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace BelteRia.Tests.Service;

/// <summary>The console's operations, sent as the console sends them, over the admin pipe of the running service.</summary>
[Collection("service")]
public sealed class AdminJobTests : IClassFixture<ServiceFactory>
{
    private const string AdminSid = "S-1-5-21-3245948582-1510619197-3615040772-1001";
    private const string AliceSid = "S-1-5-21-3245948582-1510619197-3615040772-1002";
    private const string BobSid = "S-1-5-21-3245948582-1510619197-3615040772-1003";
    private const string RemoteDesktopUsers = "S-1-5-32-555";

    private readonly ServiceFactory factory;

    public AdminJobTests(ServiceFactory factory)
    {
        this.factory = factory;
        // Reading Server starts the host, and Send talks to the admin pipe rather than to the
        // factory, so the service has to be running before any test sends.
        _ = factory.Server;
    }

    [Fact]
    public async Task Service_info_and_engine_health_are_reported()
    {
        var info = await Send<ServiceInfoResponse>(new GetServiceInfoRequest());
        Assert.Equal("Standalone", info.ClusterRole);
        Assert.Matches(@"^\d+\.\d+\.\d+$", info.Version);
        Assert.Null(info.ClusterNodes);

        // Waits for the monitor's first healthy reading, so the health request isn't answered
        // before the engine is up.
        await ServiceFactory.Eventually(() => factory.Services.GetRequiredService<GuacdMonitor>().Current?.IsHealthy == true);
        var health = await Send<EngineHealthResponse>(new GetEngineHealthRequest());
        Assert.True(health.IsHealthy, health.Detail);
        Assert.EndsWith(":" + factory.EnginePort, health.Endpoint);
    }

    [Fact]
    public async Task Certificate_is_shown_imported_generated_and_taken_from_the_store()
    {
        // A certificate is expected to be in place already when the service starts.
        var shown = await Send<CertificateInfoResponse>(new GetCertificateInfoRequest());
        Assert.NotEmpty(shown.Thumbprint);

        using var pfx = SelfSigned("CN=admin-jobs-import");
        // An imported PKCS#12 keeps its thumbprint, reports origin Imported and is not a store
        // reference.
        var imported = await Send<CertificateInfoResponse>(new ImportCertificateRequest
        {
            Pkcs12Base64 = Convert.ToBase64String(pfx.Export(X509ContentType.Pkcs12)),
        });
        Assert.Equal((pfx.Thumbprint, "Imported", false), (imported.Thumbprint, imported.Origin, imported.IsStoreReference));

        // A bare subject name is expected to come back with a CN= prefix.
        var generated = await Send<CertificateInfoResponse>(new GenerateSelfSignedCertificateRequest { SubjectName = "portal.test" });
        Assert.Equal(("CN=portal.test", "SelfSigned", true), (generated.Subject, generated.Origin, generated.IsSelfSigned));

        // A unique subject keeps this certificate apart from anything already in the current
        // user's My store.
        using var stored = SelfSigned($"CN=admin-jobs-store-{Guid.NewGuid():N}");
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(stored);
        try
        {
            var listed = await Send<StoreCertificateListResponse>(new ListStoreCertificatesRequest());
            Assert.True(Assert.Single(listed.Certificates, c => c.Thumbprint == stored.Thumbprint).IsUsable);

            var used = await Send<CertificateInfoResponse>(new UseStoreCertificateRequest { Thumbprint = stored.Thumbprint });
            Assert.Equal((stored.Thumbprint, true), (used.Thumbprint, used.IsStoreReference));
            // Reading the info again shows that the store certificate became the active one.
            Assert.Equal(stored.Thumbprint, (await Send<CertificateInfoResponse>(new GetCertificateInfoRequest())).Thumbprint);
        }
        finally
        {
            // The finally block removes the certificate from the user's store even when an
            // assertion above fails.
            store.Remove(stored);
        }
    }

    [Fact]
    public async Task Resources_are_listed_published_and_deleted()
    {
        var desktop = await Send<ResourceResponse>(new PublishResourceRequest { Name = "Office desktop", Kind = "desktop", IsEnabled = true });
        var application = await Send<ResourceResponse>(new PublishResourceRequest
        {
            Name = "Tool", Kind = "Application", InitialProgram = " " + Environment.ProcessPath + " ", IsEnabled = true,
        });
        // Kinds come back lower-case whatever case was sent, and the initial program has its
        // surrounding spaces trimmed.
        Assert.Equal(("desktop", "application", Environment.ProcessPath), (desktop.Kind, application.Kind, application.InitialProgram));
        var listed = await Send<ResourceListResponse>(new ListResourcesRequest());
        Assert.Contains(listed.Resources, r => r.Id == desktop.Id && r.Name == "Office desktop");
        Assert.Contains(listed.Resources, r => r.Id == application.Id);

        // A deletion is acknowledged with the operation name, and the deleted resource no longer
        // appears in the list.
        Assert.Equal("delete-resource", (await Send<AdminAcknowledgedResponse>(new DeleteResourceRequest { Id = application.Id })).Operation);
        Assert.DoesNotContain((await Send<ResourceListResponse>(new ListResourcesRequest())).Resources, r => r.Id == application.Id);
    }

    [Fact]
    public async Task Principals_are_resolved_granted_and_revoked()
    {
        var alice = await Send<PrincipalResponse>(new ResolvePrincipalRequest { Name = "alice" });
        // A user name resolves to its SID, kind and usability for authorization, and a
        // BUILTIN-qualified group name resolves to the group.
        Assert.Equal((AliceSid, "User", true), (alice.Sid, alice.Kind, alice.IsUsableForAuthorization));
        var group = await Send<PrincipalResponse>(new ResolvePrincipalRequest { Name = @"BUILTIN\Remote Desktop Users" });
        Assert.Equal((RemoteDesktopUsers, "Group"), (group.Sid, group.Kind));

        var resource = await Send<ResourceResponse>(new PublishResourceRequest { Name = "Granted desktop", Kind = "desktop", IsEnabled = true });
        var accounts = factory.Services.GetRequiredService<StandInAccountDatabase>();
        var grant = await Send<GrantResponse>(new GrantResourceRequest { ResourceId = resource.Id, PrincipalName = "bob" });
        Assert.Equal((BobSid, @"BELTERIA-HOST\bob", "User"), (grant.PrincipalSid, grant.PrincipalDisplayName, grant.PrincipalKind));
        Assert.Contains(RemoteDesktopUsers, accounts.FindUser(BobSid)!.Groups);
        Assert.Contains((await Send<ResourceListResponse>(new ListResourcesRequest())).Grants, g => g.ResourceId == resource.Id && g.PrincipalSid == BobSid);

        await Send<AdminAcknowledgedResponse>(new RevokeResourceRequest { ResourceId = resource.Id, PrincipalSid = BobSid });
        Assert.DoesNotContain(RemoteDesktopUsers, accounts.FindUser(BobSid)!.Groups);
        Assert.DoesNotContain((await Send<ResourceListResponse>(new ListResourcesRequest())).Grants, g => g.ResourceId == resource.Id);
    }

    [Fact]
    public async Task Reconciliation_passes_over_an_account_windows_refuses_and_releases_the_rest()
    {
        var resource = await Send<ResourceResponse>(new PublishResourceRequest { Name = "Reconciled desktop", Kind = "desktop", IsEnabled = true });
        var accounts = factory.Services.GetRequiredService<StandInAccountDatabase>();
        var store = factory.Services.GetRequiredService<IPublishedResourceStore>();
        await Send<GrantResponse>(new GrantResourceRequest { ResourceId = resource.Id, PrincipalName = "bob" });
        // Bob's grant is gone without its release, and an account since deleted keeps one.
        await store.RevokeAsync(resource.Id, BobSid);
        await store.GrantAsync(new ResourceGrant
        {
            ResourceId = resource.Id,
            PrincipalSid = "S-1-5-21-3245948582-1510619197-3615040772-1099",
            PrincipalDisplayName = @"BELTERIA-HOST\deleted",
            CreatedAtUtc = DateTimeOffset.UtcNow,
        });

        // Reconciliation must carry on past the grant it cannot apply and still remove bob's
        // leftover group membership.
        await factory.Services.GetRequiredService<RemoteAccessCoordinator>().ReconcileAsync();

        Assert.DoesNotContain(RemoteDesktopUsers, accounts.FindUser(BobSid)!.Groups);
        // Deleting the resource keeps it out of the other tests, which share this service.
        await Send<AdminAcknowledgedResponse>(new DeleteResourceRequest { Id = resource.Id });
    }

    [Fact]
    public async Task Sessions_are_listed_disconnected_and_ended_with_their_windows_session()
    {
        await ServiceFactory.Eventually(() => factory.Services.GetRequiredService<GuacdMonitor>().Current?.IsHealthy == true);
        var desktop = await Send<ResourceResponse>(new PublishResourceRequest { Name = "Admin desktop", Kind = "desktop", IsEnabled = true });
        await Send<GrantResponse>(new GrantResourceRequest { ResourceId = desktop.Id, PrincipalName = "admin" });
        using var http = factory.CreateClient();
        // Signing in gives both a launch ticket and a portal token, and the token is used later
        // for a second ticket.
        var login = await ReadAsync<LoginResponse>(await http.PostAsJsonAsync("/api/auth/login", new { userName = "admin", password = "Admin-Pass1" }));
        // Each live session leaves a .session file here, and that file is expected to disappear
        // after the session ends.
        var records = Path.Combine(factory.DataDirectory, "engine-home", "interactive-sessions");

        using (var first = await LaunchAsync(login.Ticket, desktop.Id))
        {
            var session = Assert.Single((await Send<SessionListResponse>(new ListSessionsRequest())).Sessions);
            Assert.Equal((AdminSid, desktop.Id, "Admin desktop"), (session.AccountSid, session.ResourceId, session.ResourceName));
            await Send<AdminAcknowledgedResponse>(new DisconnectSessionRequest { ConnectionId = session.ConnectionId });
            // A disconnect closes the tunnel with description 523 and removes the session from the
            // list.
            Assert.Equal("523", await ClosedAsync(first));
            Assert.Empty((await Send<SessionListResponse>(new ListSessionsRequest())).Sessions);
        }

        // A fresh ticket is requested with the portal token under the Qualavo scheme, rather than
        // reusing the first ticket.
        using var again = new HttpRequestMessage(HttpMethod.Post, "/api/auth/ticket") { Headers = { { "Authorization", "Qualavo " + login.PortalToken } } };
        var ticket = await ReadAsync<TicketResponse>(await http.SendAsync(again));
        using var second = await LaunchAsync(ticket.Ticket, desktop.Id);
        var connection = Assert.Single((await Send<SessionListResponse>(new ListSessionsRequest())).Sessions).ConnectionId;

        // Ending a session, unlike disconnecting it, logs off its Windows session. The log line
        // must name the connection and a count of one.
        Assert.Equal("end-session", (await Send<AdminAcknowledgedResponse>(new EndSessionRequest { ConnectionId = connection })).Operation);
        Assert.Contains(factory.Logs.Lines, l => l.Message.Contains($"{connection} of") && l.Message.Contains("1 Windows session(s) logged off"));
        Assert.Equal("523", await ClosedAsync(second));
        // The record file is removed some time after the end, so the check polls.
        await ServiceFactory.Eventually(() => !Directory.EnumerateFiles(records, "*.session").Any());
        // Ending the same connection a second time is refused with session-not-found.
        Assert.Equal("session-not-found", (await Send<AdminErrorResponse>(new EndSessionRequest { ConnectionId = connection })).Code);
    }

    [Fact]
    public async Task Audit_lists_the_changes_and_leaves_reads_out()
    {
        // The last audit id before this test starts, or 0 on an empty log. Entries written by
        // earlier tests are then left out.
        var before = (await AuditAfterAsync(0)).LastOrDefault()?.Id ?? 0;

        await Send<TransferSettingsResponse>(new GetTransferSettingsRequest());
        await Send<BrandingResponse>(new GetBrandingRequest());
        // Reading settings and branding must add nothing to the audit.
        Assert.Empty(await AuditAfterAsync(before));

        await Send<SecondFactorResponse>(new SetSecondFactorModeRequest { Mode = "Disabled" });
        var entry = Assert.Single(await AuditAfterAsync(before));
        Assert.Equal(("set-second-factor-mode", "Succeeded", "Disabled"), (entry.Operation, entry.Outcome, entry.Detail));
        // The actor is the current user, whose SID is expected to start with S-1-22-1-.
        Assert.Equal((Environment.UserName, true), (entry.ActorDisplayName, entry.ActorSid.StartsWith("S-1-22-1-", StringComparison.Ordinal)));
    }

    [Fact]
    public async Task Branding_colours_texts_and_images_are_set_and_reset()
    {
        // Branding texts always report the supported languages.
        Assert.NotNull((await Send<BrandingResponse>(new GetBrandingRequest())).Texts.SupportedLanguages);

        var colours = await Send<BrandingResponse>(new SetBrandingColorsRequest { Primary = "#112233", Accent = "#445566", Background = "#FFFFFF" });
        Assert.Equal(("#112233", "#445566", false), (colours.Primary, colours.Accent, colours.IsProductDefault));

        var texts = await Send<BrandingResponse>(new SetBrandingTextsRequest
        {
            CustomerName = "  Contoso  ", ShowDomainField = true, DefaultLanguage = "EN", AvailableLanguages = ["pt", "en"],
        });
        // The customer name is trimmed and the default language lower-cased, while the available
        // languages keep the order given.
        Assert.Equal(("Contoso", "en", true), (texts.Texts.CustomerName, texts.Texts.DefaultLanguage, texts.Texts.ShowDomainField));
        Assert.Equal(new[] { "pt", "en" }, texts.Texts.AvailableLanguages);

        // A 64 by 32 PNG. The logo must report the kind Logo, the content type image/png and these
        // dimensions, and clearing the logo removes it.
        using var bitmap = new SKBitmap(64, 32);
        bitmap.Erase(SKColors.Teal);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var logo = (await Send<BrandingResponse>(new SetBrandingAssetRequest { Kind = "logo", ContentBase64 = Convert.ToBase64String(png.ToArray()) })).Logo;
        Assert.Equal(("Logo", "image/png", 64, 32), (logo!.Kind, logo.ContentType, logo.Width, logo.Height));
        Assert.Null((await Send<BrandingResponse>(new ClearBrandingAssetRequest { Kind = "logo" })).Logo);

        // A reset returns the product defaults and clears the customer name.
        var reset = await Send<BrandingResponse>(new ResetBrandingRequest());
        Assert.True(reset.IsProductDefault);
        Assert.Null(reset.Texts.CustomerName);
    }

    [Fact]
    public async Task Transfer_settings_are_read_and_set()
    {
        var current = await Send<TransferSettingsResponse>(new GetTransferSettingsRequest());
        Assert.Equal("BelteRia", current.UserFolderName);

        var set = new SetTransferSettingsRequest { Enabled = true, Location = "userprofile", AllowUpload = true, AllowDownload = false };
        // The location sent as lower-case userprofile comes back as UserProfile, and reading again
        // shows the settings were kept.
        Assert.Equal((true, "UserProfile", true, false), Of(await Send<TransferSettingsResponse>(set)));
        Assert.Equal((true, "UserProfile", true, false), Of(await Send<TransferSettingsResponse>(new GetTransferSettingsRequest())));

        static (bool, string, bool, bool) Of(TransferSettingsResponse r) => (r.Enabled, r.Location, r.AllowUpload, r.AllowDownload);
    }

    [Fact]
    public async Task Licence_stays_not_activated_when_no_manager_answers()
    {
        var status = await Send<LicenseStatusResponse>(new GetLicenseStatusRequest());
        // Without an answering manager, a status read makes no network call and admits no new
        // sessions.
        Assert.Equal(("NotActivated", false, false), (status.State, status.AdmitsNewSessions, status.AttemptedNetworkCall));
        Assert.NotNull(status.InstallationId);

        Assert.Equal("NotActivated", (await Send<LicenseStatusResponse>(new RenewLicenseNowRequest())).State);

        var activation = await Send<LicenseStatusResponse>(new ActivateLicenseRequest { ActivationCode = " ABCD-EFGH-IJKL " });
        // An activation does attempt a network call, but the licence stays NotActivated.
        Assert.Equal(("NotActivated", true), (activation.State, activation.AttemptedNetworkCall));
        Assert.False(activation.AdmitsNewSessions);
    }

    [Fact]
    public async Task Print_agent_code_is_redeemed_listed_and_revoked_cutting_its_connection()
    {
        var code = await Send<PrintAgentCodeResponse>(new IssuePrintAgentCodeRequest());
        // The issued code must be valid for a positive number of minutes.
        Assert.True(code.MinutesValid > 0);
        using var http = factory.CreateClient();
        var enrolled = await ReadAsync<EnrollPrintAgentResponse>(
            await http.PostAsJsonAsync(PrintAgentEndpoints.EnrollPath, new EnrollPrintAgentRequest(code.Code, "PRINT-PC")));

        var client = factory.Server.CreateWebSocketClient();
        client.SubProtocols.Add("qualavo-print-agent");
        // The agent authenticates with the enrollment token in a header and must offer the
        // print-agent subprotocol.
        client.ConfigureRequest = request => request.Headers["X-Qualavo-Print-Agent"] = enrolled.Token;
        using var socket = await client.ConnectAsync(WebSocketUri("ws/print-agents", ""), CancellationToken.None);
        var hello = new AgentMessage { Kind = AgentMessage.KindHello, ProtocolVersion = 1, MachineName = "PRINT-PC" };
        // The agent sends hello first and expects a welcome message back.
        await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(hello, PrintAgentProtocol.Json), WebSocketMessageType.Text, true, CancellationToken.None);
        var buffer = new byte[4096];
        var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
        Assert.Equal(GatewayMessage.KindWelcome, JsonSerializer.Deserialize<GatewayMessage>(buffer.AsSpan(0, received.Count), PrintAgentProtocol.Json)!.Kind);

        var listed = Assert.Single((await Send<PrintAgentListResponse>(new ListPrintAgentsRequest())).Agents, a => a.Id == enrolled.AgentId);
        Assert.Equal(("PRINT-PC", false, true), (listed.MachineName, listed.Revoked, listed.IsConnected));

        await Send<AdminAcknowledgedResponse>(new RevokePrintAgentRequest { AgentId = enrolled.AgentId });
        // Revoking cuts the live connection, so the pending receive fails.
        await Assert.ThrowsAnyAsync<Exception>(async () => await socket.ReceiveAsync(buffer, CancellationToken.None));
        // The registry of connected agents drops the agent some time after the cut.
        await ServiceFactory.Eventually(() => factory.Services.GetRequiredService<ConnectedPrintAgents>().Find(enrolled.AgentId) is null);
        var revoked = Assert.Single((await Send<PrintAgentListResponse>(new ListPrintAgentsRequest())).Agents, a => a.Id == enrolled.AgentId);
        Assert.Equal((true, false), (revoked.Revoked, revoked.IsConnected));
    }

    [Fact]
    public async Task Second_factor_mode_is_set_and_an_enrolment_reset()
    {
        // Alice is enrolled directly through the gate with a new one-time-password secret, so she
        // has an enrollment that the reset can remove.
        await factory.Services.GetRequiredService<ISecondFactorGate>().EnrolAsync(new SecondFactorRegistration
        {
            Sid = AliceSid, AccountDisplayName = @"BELTERIA-HOST\alice", Secret = TimeBasedOneTimePassword.NewSecret(), EnrolledAtUtc = DateTimeOffset.UtcNow,
        });
        var current = await Send<SecondFactorResponse>(new GetSecondFactorRequest());
        Assert.Contains(current.Enrollments, e => e.Sid == AliceSid);

        // The mode sent as lower-case optional comes back as Optional.
        Assert.Equal("Optional", (await Send<SecondFactorResponse>(new SetSecondFactorModeRequest { Mode = "optional" })).Mode);

        // Resetting alice's enrollment removes it but leaves the mode as it was.
        var reset = await Send<SecondFactorResponse>(new ResetSecondFactorRequest { Sid = AliceSid });
        Assert.Equal("Optional", reset.Mode);
        Assert.DoesNotContain(reset.Enrollments, e => e.Sid == AliceSid);
        // Disabled is restored because later tests share this service.
        await Send<SecondFactorResponse>(new SetSecondFactorModeRequest { Mode = "Disabled" });
    }

    [Fact]
    public async Task Mistakes_are_refused_by_code_and_audited_as_refused_when_a_change()
    {
        var before = (await AuditAfterAsync(0)).LastOrDefault()?.Id ?? 0;
        (AdminRequest Request, string Code)[] mistakes =
        [
            (new DeleteResourceRequest { Id = Guid.NewGuid() }, "resource-not-found"),
            (new SetBrandingColorsRequest { Primary = "#112233", Accent = "teal", Background = "#FFFFFF" }, "invalid-color"),
            (new SetBrandingTextsRequest { CustomerName = new string('x', 81) }, "text-too-long"),
            (new ResolvePrincipalRequest { Name = "nobody" }, "principal-not-found"),
        ];
        foreach (var (request, code) in mistakes)
        {
            Assert.Equal(code, (await Send<AdminErrorResponse>(request)).Code);
        }

        var audited = await AuditAfterAsync(before);
        // Only the three changes are audited, because resolving a principal is a read. Zip pairs
        // these three entries with the first three mistakes, in order.
        Assert.Equal(new[] { "delete-resource", "set-branding-colors", "set-branding-texts" }, audited.Select(e => e.Operation));
        Assert.All(audited.Zip(mistakes), pair =>
        {
            Assert.Equal("Refused", pair.First.Outcome);
            // Each refused change's detail begins with its error code and a colon.
            Assert.StartsWith(pair.Second.Code + ":", pair.First.Detail);
        });
    }

    [Theory]
    [InlineData("GET", "api/cluster/hello")]
    [InlineData("POST", "api/cluster/print-results")]
    public async Task A_standalone_node_refuses_the_cluster_channel(string method, string path)
    {
        using var http = factory.CreateClient();
        using var response = await http.SendAsync(new HttpRequestMessage(new HttpMethod(method), path));

        // A standalone node answers both cluster paths with 404 and the code not-a-control-node.
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Equal("not-a-control-node", (await response.Content.ReadFromJsonAsync<ClusterErrorResponse>(ClusterProtocol.Json))!.Error);
    }

    private static async Task<T> Send<T>(AdminRequest request) where T : AdminResponse
    {
        var response = await new AdminChannelClient(".", null).SendAsync(request);
        // IsType fails on any other response type, an AdminErrorResponse included.
        return Assert.IsType<T>(response);
    }

    /// <summary>The audit entries after <paramref name="id"/>, oldest first.</summary>
    private static async Task<List<AuditEntryResponse>> AuditAfterAsync(long id) =>
        [.. (await Send<AuditListResponse>(new ListAuditRequest())).Entries.Where(e => e.Id > id).OrderBy(e => e.Id)];

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        using (response)
        {
            // Disposes the response and fails with the body text when the status is not success.
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            return (await response.Content.ReadFromJsonAsync<T>())!;
        }
    }

    private static X509Certificate2 SelfSigned(string subject)
    {
        // The certificate is backdated five minutes, so it is already valid when the service
        // checks it, and it expires after 30 days.
        using var key = RSA.Create(2048);
        return new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
    }

    /// <summary>Reads what is left until the service's close, and answers it, as the browser's tunnel does.</summary>
    private static async Task<string?> ClosedAsync(WebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        // Every frame before the close is discarded.
        while ((await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
        {
        }

        // Answering the close completes the handshake, after which the description the service
        // sent is returned.
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        return socket.CloseStatusDescription;
    }

    private Uri WebSocketUri(string path, string query) =>
        new UriBuilder(factory.Server.BaseAddress) { Scheme = "ws", Path = path, Query = query }.Uri;

    /// <summary>Opens a session the way the portal does and waits for its connection id, the first thing a started session receives.</summary>
    private async Task<WebSocket> LaunchAsync(string ticket, Guid resource)
    {
        var client = factory.Server.CreateWebSocketClient();
        client.SubProtocols.Add(SessionTunnelEndpoints.SubProtocol);
        // The query carries the ticket, the resource and an 800 by 600 display size.
        var socket = await client.ConnectAsync(WebSocketUri("ws/session", $"ticket={ticket}&resource={resource}&width=800&height=600"), CancellationToken.None);
        var buffer = new byte[4096];
        var first = await socket.ReceiveAsync(buffer, CancellationToken.None);
        // A refused launch closes the socket instead of sending text, and the failure message
        // shows the close description.
        Assert.True(first.MessageType == WebSocketMessageType.Text, $"The launch was refused: {socket.CloseStatusDescription}");
        Assert.StartsWith("0.,", Encoding.UTF8.GetString(buffer, 0, first.Count));
        return socket;
    }
}
