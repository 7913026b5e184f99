/*
 * Exercises each SQLite store by writing through one instance and reading back through a new one
 * over the same TestDatabase, so every assertion reflects committed rows rather than state held by
 * an instance. A FixedTime clock at Now supplies the timestamps the stores record, so exact values
 * can be compared, and one test moves it forward between saves. xUnit creates a new instance per
 * test, so each test gets its own database from the field initializer and Dispose removes it; the
 * licensing tests in the other part use the same fixture.
 */
using System.Text;
using BelteRia.Domain.Auditing;
using BelteRia.Domain.Authorization;
using BelteRia.Domain.Branding;
using BelteRia.Domain.Certificates;
using BelteRia.Domain.Printing;
using BelteRia.Domain.Resources;
using BelteRia.Domain.Security;
using BelteRia.Domain.Transfers;
using BelteRia.Infrastructure.Auditing;
using BelteRia.Infrastructure.Authorization;
using BelteRia.Infrastructure.Branding;
using BelteRia.Infrastructure.Certificates;
using BelteRia.Infrastructure.Persistence;
using BelteRia.Infrastructure.Printing;
using BelteRia.Infrastructure.Resources;
using BelteRia.Infrastructure.Security;
using BelteRia.Infrastructure.Transfers;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelteRia.Tests.Infrastructure;

/// <summary>Each store writes through one context and reads back through new ones.</summary>
public sealed partial class StoreRoundTripTests : IDisposable
{
    /// <summary>
    /// The stores stamp UpdatedAtUtc, LastSeenAtUtc and similar fields from this clock value.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 10, 1, 12, 0, 0, TimeSpan.Zero);

    private readonly TestDatabase database = new();
    private readonly FixedTime time = new(Now);

    public void Dispose() => database.Dispose();

    [Fact]
    public async Task Audit_entries_come_back_newest_first_and_retention_prunes_the_old()
    {
        // Builds an entry dated daysAgo before Now; all other fields are fixed so equality checks
        // compare whole records.
        AuditEntry Entry(int daysAgo, string operation) => new()
        {
            OccurredAtUtc = Now.AddDays(-daysAgo), Operation = operation, Outcome = AuditOutcome.Refused,
            ActorSid = "S-1-5-21-1-2-3-500", ActorDisplayName = @"HOST\admin", Target = "target", Detail = "detail",
        };
        // A retention of 0 days keeps everything, so the 40-day-old entry survives these two
        // writes.
        var keepAll = new SqliteAuditTrail(database, NullLogger<SqliteAuditTrail>.Instance, new AuditRetention { Days = 0 }, time);
        // The Id of 99 is not kept: the assertion below expects the next entry to get Id 2, which
        // holds only if the store numbers entries itself.
        await keepAll.RecordAsync(Entry(40, "old") with { Id = 99 });
        await keepAll.RecordAsync(Entry(1, "recent"));

        // Recording with a 30-day retention at Now prunes older entries, so the 40-day one goes
        // and the 1-day one stays.
        await new SqliteAuditTrail(database, NullLogger<SqliteAuditTrail>.Instance, new AuditRetention { Days = 30 }, time)
            .RecordAsync(Entry(0, "new"));

        // Entries come back newest first, and only two are left after pruning.
        var read = await new SqliteAuditTrail(database, NullLogger<SqliteAuditTrail>.Instance).ReadRecentAsync(10);
        Assert.Equal(["new", "recent"], read.Select(entry => entry.Operation));
        Assert.Equal(Entry(1, "recent") with { Id = 2 }, read[1]);
    }

    [Fact]
    public async Task Resources_and_grants_round_trip_and_go_together()
    {
        var store = new SqlitePublishedResourceStore(database);
        var resource = new PublishedResource
        {
            Id = Guid.NewGuid(), Name = "Accounts", Kind = ResourceKind.Application, InitialProgram = @"C:\acc.exe",
            WorkingDirectory = @"C:\", IsEnabled = true, StartMaximized = true, CreatedAtUtc = Now,
        };
        var grant = new ResourceGrant
        {
            ResourceId = resource.Id, PrincipalSid = "S-1-5-21-1-2-3-1001", PrincipalDisplayName = @"HOST\ana", CreatedAtUtc = Now,
        };
        await store.SaveAsync(resource);
        await store.GrantAsync(grant);
        // A second grant for the same resource and principal replaces the display name rather than
        // adding a row, as the single-item list below shows.
        await store.GrantAsync(grant with { PrincipalDisplayName = @"HOST\ana.m" });

        var reader = new SqlitePublishedResourceStore(database);
        Assert.Equal(resource, await reader.FindAsync(resource.Id));
        Assert.Equal([grant with { PrincipalDisplayName = @"HOST\ana.m" }], await reader.GrantsOfAsync(resource.Id));
        // A grant for a resource that was never saved is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.GrantAsync(grant with { ResourceId = Guid.NewGuid() }));

        // Deleting the resource also removes its grants.
        await store.DeleteAsync(resource.Id);
        Assert.Empty(await reader.AllGrantsAsync());
        Assert.Null(await reader.FindAsync(resource.Id));
    }

    [Fact]
    public async Task Remote_access_adjustments_keep_the_first_record_until_forgotten()
    {
        var store = new SqliteRemoteAccessAdjustmentStore(database);
        var first = new RemoteAccessAdjustment
        {
            PrincipalSid = "S-1-5-21-1-2-3-1001", PrincipalDisplayName = @"HOST\ana", GroupName = "Remote Desktop Users", AppliedAtUtc = Now,
        };
        await store.RecordAsync(first);
        // A later record for the same principal is ignored, so the first group and time are kept.
        await store.RecordAsync(first with { GroupName = "Other", AppliedAtUtc = Now.AddHours(1) });

        var reader = new SqliteRemoteAccessAdjustmentStore(database);
        Assert.Equal([first], await reader.ListAsync());
        Assert.True(await reader.ContainsAsync(first.PrincipalSid));
        await store.ForgetAsync(first.PrincipalSid);
        Assert.False(await reader.ContainsAsync(first.PrincipalSid));
    }

    [Fact]
    public async Task Branding_colours_texts_and_images_round_trip()
    {
        // Images are written to files in a folder beside the database, while colours and texts go
        // to the database.
        var imageFolder = Path.Combine(database.Folder, "branding");
        var store = new SqlitePortalBrandingStore(database, imageFolder, NullLogger<SqlitePortalBrandingStore>.Instance, time);
        // A store with nothing saved loads as the product default.
        Assert.True((await store.LoadAsync()).IsProductDefault);

        BrandingColor.TryParse("#112233", out var primary);
        BrandingColor.TryParse("#445566", out var accent);
        BrandingColor.TryParse("#778899", out var background);
        await store.SaveColorsAsync(primary, accent, background);
        var texts = new PortalTexts
        {
            CustomerName = "Acme", PageTitle = "Portal", WelcomeText = "Hello", LegalNotice = "Legal", FooterText = "Foot",
            SupportInfo = "Call", ShowDomainField = true, DefaultLanguage = "pt", AvailableLanguages = ["pt", "en"],
        };
        // The store normalises languages: " PT " becomes "pt", "xx" is dropped and the later
        // duplicate "pt" goes, leaving pt then en in first-seen order.
        await store.SaveTextsAsync(texts with { DefaultLanguage = " PT ", AvailableLanguages = ["PT", "xx", "en", "pt"] });
        var logo = new BrandingAsset
        {
            Kind = BrandingAssetKind.Logo, ContentType = "image/png", Width = 2, Height = 1, ByteCount = 3, Sha256 = new string('a', 64), UpdatedAtUtc = Now,
        };
        await store.SaveAssetAsync(logo, new byte[] { 1, 2, 3 });

        // A reader needs no clock; the timestamps it loads are the ones the writer stored.
        var reader = new SqlitePortalBrandingStore(database, imageFolder, NullLogger<SqlitePortalBrandingStore>.Instance);
        var loaded = await reader.LoadAsync();
        Assert.Equal((primary, accent, background, Now), (loaded.Primary, loaded.Accent, loaded.Background, loaded.UpdatedAtUtc));
        // Lists in records compare by reference, so the texts are compared with languages blanked
        // out and the languages checked apart below.
        Assert.Equal(texts with { AvailableLanguages = [] }, loaded.Texts with { AvailableLanguages = [] });
        Assert.Equal(["pt", "en"], loaded.Texts.AvailableLanguages);
        Assert.Equal(logo, loaded.Logo);
        Assert.Equal(new byte[] { 1, 2, 3 }, await reader.ReadAssetAsync(BrandingAssetKind.Logo));

        // Clearing the logo leaves nothing to read, and ResetAsync returns all branding to the
        // product default.
        await store.ClearAssetAsync(BrandingAssetKind.Logo);
        Assert.Null(await reader.ReadAssetAsync(BrandingAssetKind.Logo));
        await store.ResetAsync();
        Assert.True((await reader.LoadAsync()).IsProductDefault);
    }

    [Fact]
    public async Task The_https_certificate_copy_and_store_reference_replace_each_other()
    {
        var protector = new AesGcmTestProtector();
        var store = new SqliteHttpsCertificateStore(database, protector, time);
        Assert.Null(await store.LoadAsync());

        // A copy keeps the PKCS#12 bytes themselves; a store reference keeps only a thumbprint.
        await store.SaveAsync(StoredCertificate.FromCopy([9, 8, 7], "File"));
        var copy = await new SqliteHttpsCertificateStore(database, protector).LoadAsync();
        Assert.Equal([9, 8, 7], copy!.Pkcs12);
        Assert.Equal("File", copy.Origin);

        // The clock moves a minute between saves so the second save gets a time of its own.
        time.Now = Now.AddMinutes(1);
        await store.SaveAsync(StoredCertificate.FromStoreReference("AB12", "MachineStore"));
        var reference = await new SqliteHttpsCertificateStore(database, protector).LoadAsync();
        Assert.Equal(("AB12", "MachineStore"), (reference!.StoreThumbprint, reference.Origin));
        using var context = database.CreateDbContext();
        // A single secret row shows the reference replaced the copy, and its thumbprint is not
        // found as plain text in the protected value.
        Assert.DoesNotContain("AB12", Assert.Single(context.Secrets).ProtectedValue);
    }

    [Fact]
    public async Task Print_agents_and_their_bindings_round_trip()
    {
        var agents = new SqlitePrintAgentStore(database, time, NullLogger<SqlitePrintAgentStore>.Instance);
        // Only the token's hash is given to the store, yet FindByTokenAsync takes the raw token,
        // so the lookup hashes it.
        var token = PrintAgentToken.Issue();
        var agent = await agents.EnrollAsync("PC-7", PrintAgentToken.Hash(token), "S-1-5-21-1-2-3-500");
        // Touch records the given time as LastSeenAtUtc, as the equality below checks.
        await agents.TouchAsync(agent.Id, Now.AddMinutes(5));

        var reader = new SqlitePrintAgentStore(database, time, NullLogger<SqlitePrintAgentStore>.Instance);
        Assert.Equal(agent with { LastSeenAtUtc = Now.AddMinutes(5) }, await reader.FindByTokenAsync(token));
        // A revoked agent is no longer found by its token but stays in the list, marked Revoked.
        Assert.True(await agents.RevokeAsync(agent.Id));
        Assert.Null(await reader.FindByTokenAsync(token));
        Assert.True(Assert.Single(await reader.ListAsync()).Revoked);

        var bindings = new SqlitePrintAgentBindingStore(database, time, NullLogger<SqlitePrintAgentBindingStore>.Instance);
        await bindings.ConfirmAsync(agent.Id, "S-1-5-21-1-2-3-1001");
        // Confirming the same agent and SID twice leaves one binding, stamped with Now.
        await bindings.ConfirmAsync(agent.Id, "S-1-5-21-1-2-3-1001");
        var bindingReader = new SqlitePrintAgentBindingStore(database, time, NullLogger<SqlitePrintAgentBindingStore>.Instance);
        Assert.True(await bindingReader.IsConfirmedAsync(agent.Id, "S-1-5-21-1-2-3-1001"));
        Assert.False(await bindingReader.IsConfirmedAsync(agent.Id, "S-1-5-21-1-2-3-1002"));
        Assert.Equal([new PrintAgentBinding(agent.Id, "S-1-5-21-1-2-3-1001", Now)], await bindingReader.ListForAgentAsync(agent.Id));
        // ForgetAgentAsync reports how many bindings it removed, here the single one.
        Assert.Equal(1, await bindings.ForgetAgentAsync(agent.Id));
        Assert.Empty(await bindingReader.ListForAgentAsync(agent.Id));
    }

    [Fact]
    public async Task Second_factors_round_trip_and_refuse_a_replayed_step()
    {
        var protector = new AesGcmTestProtector();
        var store = new SqliteSecondFactorStore(database, protector, NullLogger<SqliteSecondFactorStore>.Instance);
        var registration = new SecondFactorRegistration
        {
            Sid = "S-1-5-21-1-2-3-1001", AccountDisplayName = @"HOST\ana", Secret = Encoding.ASCII.GetBytes("0123456789"),
            EnrolledAtUtc = Now, LastAcceptedStep = 100,
        };
        await store.SaveAsync(registration);
        // Step 101 is past the stored 100 and is accepted once; the same step again is refused
        // even ten seconds later, so a code cannot be replayed.
        Assert.True(await store.TryAcceptStepAsync(registration.Sid, 101, Now.AddSeconds(30)));
        Assert.False(await store.TryAcceptStepAsync(registration.Sid, 101, Now.AddSeconds(40)));

        var reader = new SqliteSecondFactorStore(database, protector, NullLogger<SqliteSecondFactorStore>.Instance);
        var found = await reader.FindAsync(registration.Sid);
        Assert.Equal(registration.Secret, found!.Secret);
        // Both LastAcceptedStep and LastUsedAtUtc come from the accepted call, not the refused
        // one.
        Assert.Equal(registration with { Secret = found.Secret, LastAcceptedStep = 101, LastUsedAtUtc = Now.AddSeconds(30) }, found);
        // A protector other than the one that wrote the secret cannot unprotect it, and the store
        // surfaces that as SecretProtectionException.
        await Assert.ThrowsAsync<SecretProtectionException>(() =>
            new SqliteSecondFactorStore(database, new AesGcmTestProtector(), NullLogger<SqliteSecondFactorStore>.Instance).FindAsync(registration.Sid));

        Assert.True(await store.RemoveAsync(registration.Sid));
        Assert.Empty(await reader.ListAsync());
    }

    /// <summary>
    /// No row reads as Disabled, and an unreadable stored value reads as Required rather than
    /// falling back to off.
    /// </summary>
    [Theory]
    [InlineData(null, SecondFactorMode.Disabled)]
    [InlineData("Optional", SecondFactorMode.Optional)]
    [InlineData("AllInteractive", SecondFactorMode.Required)]
    public async Task The_second_factor_mode_reads_as_stored_none_as_off_and_unreadable_as_required(string? stored, SecondFactorMode expected)
    {
        if (stored is not null)
        {
            using var context = database.CreateDbContext();
            context.SecondFactorSettings.Add(new SecondFactorSettingsRecord { Mode = stored });
            await context.SaveChangesAsync();
        }

        var store = new SqliteSecondFactorSettingsStore(database, time, NullLogger<SqliteSecondFactorSettingsStore>.Instance);
        Assert.Equal(expected, await store.LoadAsync());
        // Saving over whichever row the case began with must then read back as Required from a new
        // instance.
        await store.SaveAsync(SecondFactorMode.Required);
        Assert.Equal(SecondFactorMode.Required,
            await new SqliteSecondFactorSettingsStore(database, time, NullLogger<SqliteSecondFactorSettingsStore>.Instance).LoadAsync());
    }

    /// <summary>
    /// With no row the defaults apply; an unknown name or the number "7" reads as ProductData.
    /// </summary>
    [Theory]
    [InlineData(null, TransferLocation.ProductData)]
    [InlineData("UserProfile", TransferLocation.UserProfile)]
    [InlineData("7", TransferLocation.ProductData)]
    [InlineData("Elsewhere", TransferLocation.ProductData)]
    public async Task Transfer_settings_default_without_a_row_and_read_an_unknown_location_as_product_data(string? stored, TransferLocation expected)
    {
        var store = new SqliteTransferSettingsStore(database, time);
        if (stored is null)
        {
            Assert.Equal(new TransferSettings(), await store.LoadAsync());
            return;
        }

        using (var context = database.CreateDbContext())
        {
            context.TransferSettings.Add(new TransferSettingsRecord { Enabled = true, Location = stored, AllowUpload = false });
            await context.SaveChangesAsync();
        }

        Assert.Equal(new TransferSettings { Enabled = true, Location = expected, AllowUpload = false }, await store.LoadAsync());
    }

    [Fact]
    public async Task Transfer_settings_are_saved_over_the_single_row()
    {
        var store = new SqliteTransferSettingsStore(database, time);
        // The second save must overwrite the first: AllowDownload false from the first save is not
        // kept, and the saved values match the second object alone.
        await store.SaveAsync(new TransferSettings { Enabled = true, Location = TransferLocation.UserProfile, AllowDownload = false });
        var saved = new TransferSettings { Enabled = true, Location = TransferLocation.UserProfile, AllowUpload = false };
        await store.SaveAsync(saved);

        Assert.Equal(saved, await new SqliteTransferSettingsStore(database, time).LoadAsync());
        using var context = database.CreateDbContext();
        var row = Assert.Single(context.TransferSettings);
        // The location is stored by name, and the single row carries the clock's time.
        Assert.Equal(("UserProfile", Now), (row.Location, row.UpdatedAtUtc));
    }
}
