/*
 * Drives AdminAuditRecorder.RecordIfRelevantAsync with admin requests paired with their answers
 * and checks what lands in an in-memory trail. Queries add nothing, changes carried out become
 * Succeeded entries, and error answers become Refused or Failed depending on the broke flag.
 * Secret payloads never reach an entry's target, detail or actor name. xUnit builds a new instance
 * of the class for each test, so each test gets a fresh trail, and the Recorder property builds a
 * new recorder over that same trail on every access.
 */
using BelteRia.Contracts.Admin;
using BelteRia.Domain.Auditing;
using BelteRia.Service.Admin;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelteRia.Tests.Admin;

public sealed class AdminAuditRecorderTests
{
    /// <summary>
    /// A marker payload: the secrets test puts it into a request or an answer and then searches the
    /// written entry's text for it, so all that matters is that it can be found.
    /// </summary>
    private const string Secret = "U0VDUkVULVBBWUxPQUQ=";

    private static readonly AdminCaller Caller = new() { Sid = "S-1-5-21-1-2-3-1001", DisplayName = @"HOST\alice" };

    private readonly MemoryAuditTrail trail = new();

    private AdminAuditRecorder Recorder => new(trail, TimeProvider.System, NullLogger<AdminAuditRecorder>.Instance);

    [Fact]
    public async Task A_query_leaves_no_record_even_when_refused()
    {
        await Recorder.RecordIfRelevantAsync(new GetSecondFactorRequest(), Error("x"), Caller, broke: false, default);
        await Recorder.RecordIfRelevantAsync(
            new ResolvePrincipalRequest { Name = "nobody" }, Error("principal-not-found"), Caller, broke: false, default);

        Assert.Empty(trail.Entries);
    }

    [Fact]
    public async Task A_change_carried_out_is_recorded_as_succeeded_with_its_target_and_what_it_set()
    {
        Guid id = Guid.NewGuid();
        var published = new ResourceResponse { Id = id, Name = "Ledger", Kind = "application", CreatedAtUtc = DateTimeOffset.UtcNow };

        await Recorder.RecordIfRelevantAsync(
            new PublishResourceRequest { Name = "Ledger", Kind = "application" }, published, Caller, broke: false, default);

        AuditEntry entry = Assert.Single(trail.Entries);
        // The target is the id taken from the answer, because the publish request carries no id.
        Assert.Equal(("publish-resource", AuditOutcome.Succeeded, id.ToString()), (entry.Operation, entry.Outcome, entry.Target));
        Assert.Equal((Caller.Sid, Caller.DisplayName), (entry.ActorSid, entry.ActorDisplayName));
        Assert.Contains("Ledger", entry.Detail);
    }

    [Theory]
    [InlineData(false, AuditOutcome.Refused)]
    [InlineData(true, AuditOutcome.Failed)]
    public async Task An_error_answer_is_refused_unless_storage_broke(bool broke, AuditOutcome expected)
    {
        await Recorder.RecordIfRelevantAsync(
            new ResetSecondFactorRequest { Sid = "S-1-5-21-9" }, Error("second-factor-not-enrolled"), Caller, broke, default);

        AuditEntry entry = Assert.Single(trail.Entries);
        Assert.Equal((expected, "S-1-5-21-9"), (entry.Outcome, entry.Target));
        // The detail begins with the error code followed by a colon and a space, and the rest
        // comes after.
        Assert.StartsWith("second-factor-not-enrolled: ", entry.Detail);
    }

    [Theory]
    [InlineData("import-certificate")]
    [InlineData("set-branding-asset")]
    [InlineData("activate-license")]
    [InlineData("issue-print-agent-code")]
    public async Task No_secret_code_certificate_or_image_enters_the_trail(string operation)
    {
        (AdminRequest Request, AdminResponse Response) sent = operation switch
        {
            "import-certificate" => (new ImportCertificateRequest { Pkcs12Base64 = Secret }, Error("certificate-rejected")),
            "set-branding-asset" => (new SetBrandingAssetRequest { Kind = "logo", ContentBase64 = Secret }, Error("invalid-image")),
            "activate-license" => (new ActivateLicenseRequest { ActivationCode = Secret }, Error("invalid-request")),
            _ => (new IssuePrintAgentCodeRequest(), new PrintAgentCodeResponse { Code = Secret, MinutesValid = 10 }),
        };

        await Recorder.RecordIfRelevantAsync(sent.Request, sent.Response, Caller, broke: false, default);

        AuditEntry entry = Assert.Single(trail.Entries);
        Assert.Equal(operation, entry.Operation);
        // Target, detail and display name are joined into one string, so a single check covers all
        // three fields.
        Assert.DoesNotContain(Secret, $"{entry.Target}|{entry.Detail}|{entry.ActorDisplayName}");
    }

    [Fact]
    public async Task A_trail_that_cannot_write_does_not_turn_a_change_made_into_a_failure()
    {
        trail.Broken = true;

        await Recorder.RecordIfRelevantAsync(
            new DeleteResourceRequest { Id = Guid.NewGuid() }, new AdminAcknowledgedResponse { Operation = "delete-resource" },
            Caller, broke: false, default);

        // RecordIfRelevantAsync must complete even though RecordAsync throws IOException, since an
        // exception escaping the await would fail this test.
        Assert.Empty(trail.Entries);
    }

    private static AdminErrorResponse Error(string code) => new() { Code = code, Message = "Refused for a reason." };

    private sealed class MemoryAuditTrail : IAuditTrail
    {
        public List<AuditEntry> Entries { get; } = [];

        public bool Broken { get; set; }

        /// <summary>
        /// Throws while Broken is set, so nothing is added; otherwise it appends entries in call
        /// order.
        /// </summary>
        public Task RecordAsync(AuditEntry entry, CancellationToken cancellationToken = default)
        {
            if (Broken)
            {
                throw new IOException("disk full");
            }

            Entries.Add(entry);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Newest first: the list is reversed before the limit applies, so limit 2 over entries A,
        /// B, C gives C, B.
        /// </summary>
        public Task<IReadOnlyList<AuditEntry>> ReadRecentAsync(int limit, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<AuditEntry>>(Entries.AsEnumerable().Reverse().Take(limit).ToList());
    }
}
