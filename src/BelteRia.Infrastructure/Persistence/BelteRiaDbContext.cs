/*
 * Maps the application's domain and record types onto relational tables for Entity Framework Core,
 * naming each table and setting keys, column lengths, required columns, indexes and conversions.
 * EF Core calls OnModelCreating once to build the model, and every DbSet property then reads from
 * and writes to the tables configured there. The two static converters are shared across entities,
 * so each instant mapped with them is stored as a tick count in UTC and read back with a zero
 * offset.
 */
using System;
using BelteRia.Domain.Authorization;
using BelteRia.Domain.Auditing;
using BelteRia.Domain.Resources;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace BelteRia.Infrastructure.Persistence;

/// <summary>
/// Sealed context whose only state is what DbContext itself keeps, such as the change tracker and
/// the options passed to the constructor.
/// </summary>
public sealed class BelteRiaDbContext : DbContext
{
    // SQLite cannot ORDER BY, compare or aggregate DateTimeOffset values, because its provider
    // boxes them as TEXT whose lexicographic order does not follow the instant. The DateTimeOffset
    // properties configured with these converters are therefore persisted as one exact tick count;
    // NullableUtcTicks preserves "never happened" rather than denoting it with a sentinel instant.
    private static readonly ValueConverter<DateTimeOffset, long> UtcTicks =
        new(instant => instant.UtcTicks, ticks => new DateTimeOffset(ticks, TimeSpan.Zero));

    /// <summary>
    /// Same mapping as UtcTicks for optional instants; EF Core writes null columns without calling
    /// a converter by default, so the null-forgiving Value accesses only ever see present values,
    /// and a null property stays a NULL column.
    /// </summary>
    private static readonly ValueConverter<DateTimeOffset?, long?> NullableUtcTicks =
        new(instant => instant!.Value.UtcTicks, ticks => new DateTimeOffset(ticks!.Value, TimeSpan.Zero));

    /// <summary>
    /// The provider and connection come entirely from the options, so the same context serves
    /// whatever database those options configure.
    /// </summary>
    public BelteRiaDbContext(DbContextOptions<BelteRiaDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each set property is expression-bodied over Set&lt;T&gt;(), so it has no setter for
    /// DbContext to fill and returns the context's set for that entity type on each access.
    /// </summary>
    public DbSet<ProtectedSecret> Secrets => Set<ProtectedSecret>();

    public DbSet<PublishedResource> Resources => Set<PublishedResource>();

    public DbSet<ResourceGrant> Grants => Set<ResourceGrant>();

    public DbSet<RemoteAccessAdjustment> RemoteAccessAdjustments => Set<RemoteAccessAdjustment>();

    public DbSet<AuditEntry> AuditEntries => Set<AuditEntry>();

    public DbSet<BrandingRecord> Branding => Set<BrandingRecord>();

    public DbSet<BrandingAssetRecord> BrandingAssets => Set<BrandingAssetRecord>();

    public DbSet<TransferSettingsRecord> TransferSettings => Set<TransferSettingsRecord>();

    public DbSet<LicensingStateRecord> LicensingState => Set<LicensingStateRecord>();

    public DbSet<LicensingRevokedKeyRecord> LicensingRevokedKeys => Set<LicensingRevokedKeyRecord>();

    public DbSet<InstallationIdentityRecord> InstallationIdentity => Set<InstallationIdentityRecord>();

    public DbSet<PrintAgentRecord> PrintAgents => Set<PrintAgentRecord>();

    public DbSet<PrintAgentBindingRecord> PrintAgentBindings => Set<PrintAgentBindingRecord>();

    public DbSet<SecondFactorRecord> SecondFactors => Set<SecondFactorRecord>();

    public DbSet<SecondFactorSettingsRecord> SecondFactorSettings => Set<SecondFactorSettingsRecord>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Fails before any entity is configured, so a null builder never leaves the model
        // half-built.
        ArgumentNullException.ThrowIfNull(modelBuilder);

        var secret = modelBuilder.Entity<ProtectedSecret>();
        secret.ToTable("Secrets");
        // Secrets use their string Key as the primary key, so a second insert with an existing Key
        // fails and changing a value means updating the existing row.
        secret.HasKey(entity => entity.Key);
        secret.Property(entity => entity.Key).HasMaxLength(100);
        secret.Property(entity => entity.ProtectedValue).IsRequired();
        secret.Property(entity => entity.Origin).HasMaxLength(200).IsRequired();
        secret.Property(entity => entity.CreatedAtUtc).IsRequired();
        secret.Property(entity => entity.UpdatedAtUtc).IsRequired();

        var resource = modelBuilder.Entity<PublishedResource>();
        resource.ToTable("Resources");
        resource.HasKey(entity => entity.Id);
        resource.Property(entity => entity.Name).HasMaxLength(200).IsRequired();
        // Kind is written as its string form rather than a number, within 40 characters, so stored
        // rows depend on those string values staying the same.
        resource.Property(entity => entity.Kind).HasConversion<string>().HasMaxLength(40).IsRequired();
        resource.Property(entity => entity.InitialProgram).HasMaxLength(1000);
        resource.Property(entity => entity.WorkingDirectory).HasMaxLength(1000);
        resource.Property(entity => entity.IsEnabled).IsRequired();
        resource.Property(entity => entity.StartMaximized).IsRequired();
        resource.Property(entity => entity.CreatedAtUtc).IsRequired();

        var grant = modelBuilder.Entity<ResourceGrant>();
        grant.ToTable("Grants");
        // The composite key allows one grant per resource and principal pair; granting the same
        // principal the same resource twice violates the key.
        grant.HasKey(entity => new { entity.ResourceId, entity.PrincipalSid });
        grant.Property(entity => entity.PrincipalSid).HasMaxLength(200).IsRequired();
        grant.Property(entity => entity.PrincipalDisplayName).HasMaxLength(400).IsRequired();
        grant.Property(entity => entity.CreatedAtUtc).IsRequired();
        // The key's leading column is ResourceId, so this separate index serves lookups by
        // PrincipalSid alone.
        grant.HasIndex(entity => entity.PrincipalSid);

        var remoteAccess = modelBuilder.Entity<RemoteAccessAdjustment>();
        remoteAccess.ToTable("RemoteAccessAdjustments");
        // Keyed by principal, so each principal has at most one remote-access adjustment row.
        remoteAccess.HasKey(entity => entity.PrincipalSid);
        remoteAccess.Property(entity => entity.PrincipalSid).HasMaxLength(200);
        remoteAccess.Property(entity => entity.PrincipalDisplayName).HasMaxLength(400).IsRequired();
        remoteAccess.Property(entity => entity.GroupName).HasMaxLength(400).IsRequired();
        // With UtcTicks, an AppliedAtUtc of 12:00 at offset +02:00 is stored as the tick count for
        // 10:00 UTC and read back as 10:00 with offset zero: the same instant, but the original
        // offset is not kept.
        remoteAccess.Property(entity => entity.AppliedAtUtc)
            .HasConversion(UtcTicks)
            .IsRequired();

        var audit = modelBuilder.Entity<AuditEntry>();
        audit.ToTable("AuditEntries");
        audit.HasKey(entity => entity.Id);
        // The database supplies the Id when an entry is added, so callers leave it unset.
        audit.Property(entity => entity.Id).ValueGeneratedOnAdd();
        audit.Property(entity => entity.OccurredAtUtc)
            .HasConversion(UtcTicks)
            .IsRequired();
        audit.Property(entity => entity.Operation).HasMaxLength(100).IsRequired();
        audit.Property(entity => entity.Outcome).HasConversion<string>().HasMaxLength(40).IsRequired();
        audit.Property(entity => entity.ActorSid).HasMaxLength(200).IsRequired();
        audit.Property(entity => entity.ActorDisplayName).HasMaxLength(400).IsRequired();
        audit.Property(entity => entity.Target).HasMaxLength(400);
        audit.Property(entity => entity.Detail).HasMaxLength(1000);
        // Because OccurredAtUtc is stored as ticks, this index orders rows by instant, and
        // time-range and newest-first queries can be answered by the database.
        audit.HasIndex(entity => entity.OccurredAtUtc);

        var transfer = modelBuilder.Entity<TransferSettingsRecord>();
        transfer.ToTable("TransferSettings");
        transfer.HasKey(entity => entity.Id);
        // The Id is never generated, so the application must set it; reads and writes find the row
        // by that exact value.
        transfer.Property(entity => entity.Id).ValueGeneratedNever();
        transfer.Property(entity => entity.Enabled).IsRequired();
        transfer.Property(entity => entity.Location).HasMaxLength(40).IsRequired();
        transfer.Property(entity => entity.AllowUpload).IsRequired();
        transfer.Property(entity => entity.AllowDownload).IsRequired();
        transfer.Property(entity => entity.UpdatedAtUtc).IsRequired();

        var branding = modelBuilder.Entity<BrandingRecord>();
        branding.ToTable("Branding");
        branding.HasKey(entity => entity.Id);
        branding.Property(entity => entity.Id).ValueGeneratedNever();
        // Seven characters is the length of a colour written as '#' followed by six hex digits.
        branding.Property(entity => entity.PrimaryColor).HasMaxLength(7).IsRequired();
        branding.Property(entity => entity.AccentColor).HasMaxLength(7).IsRequired();
        branding.Property(entity => entity.BackgroundColor).HasMaxLength(7).IsRequired();
        branding.Property(entity => entity.CustomerName).HasMaxLength(80);
        branding.Property(entity => entity.PageTitle).HasMaxLength(120);
        branding.Property(entity => entity.WelcomeText).HasMaxLength(300);
        branding.Property(entity => entity.LegalNotice).HasMaxLength(2000);
        branding.Property(entity => entity.FooterText).HasMaxLength(300);
        branding.Property(entity => entity.SupportInfo).HasMaxLength(300);
        branding.Property(entity => entity.ShowDomainField).IsRequired();

        branding.Property(entity => entity.DefaultLanguage).HasMaxLength(10);

        branding.Property(entity => entity.AvailableLanguages).HasMaxLength(40);
        branding.Property(entity => entity.UpdatedAtUtc)
            .HasConversion(UtcTicks)
            .IsRequired();

        var brandingAsset = modelBuilder.Entity<BrandingAssetRecord>();
        brandingAsset.ToTable("BrandingAssets");
        // Assets are keyed by Kind, so each kind holds at most one stored asset, and replacing one
        // means updating that row.
        brandingAsset.HasKey(entity => entity.Kind);
        brandingAsset.Property(entity => entity.Kind).HasMaxLength(40);
        brandingAsset.Property(entity => entity.ContentType).HasMaxLength(100).IsRequired();
        brandingAsset.Property(entity => entity.Width).IsRequired();
        brandingAsset.Property(entity => entity.Height).IsRequired();
        brandingAsset.Property(entity => entity.ByteCount).IsRequired();
        // 64 characters fits a SHA-256 digest in hexadecimal, 32 bytes at two characters each.
        brandingAsset.Property(entity => entity.Sha256).HasMaxLength(64).IsRequired();
        brandingAsset.Property(entity => entity.UpdatedAtUtc)
            .HasConversion(UtcTicks)
            .IsRequired();

        var licensingState = modelBuilder.Entity<LicensingStateRecord>();
        licensingState.ToTable("LicensingState");
        licensingState.HasKey(entity => entity.Id);
        licensingState.Property(entity => entity.Id).ValueGeneratedNever();
        // The epoch and the two highest-time columns are required, so a licensing row cannot be
        // saved without them.
        licensingState.Property(entity => entity.ManifestHighestAcceptedEpoch).IsRequired();
        licensingState.Property(entity => entity.LeaseSigningKeyId).HasMaxLength(200);
        // Storing these high-water times as ticks lets them be compared and ordered numerically in
        // queries, which the TEXT form of DateTimeOffset would not allow.
        licensingState.Property(entity => entity.HighestAuthenticatedServerTimeUtc)
            .HasConversion(UtcTicks).IsRequired();
        licensingState.Property(entity => entity.HighestEffectiveTimeUtc)
            .HasConversion(UtcTicks).IsRequired();
        // Nullable, so a missing renewal bound is stored as NULL rather than as some chosen
        // instant.
        licensingState.Property(entity => entity.RenewalNotBeforeUtc)
            .HasConversion(NullableUtcTicks);
        licensingState.Property(entity => entity.IsDeactivated).IsRequired();
        licensingState.Property(entity => entity.ReportedCounter).IsRequired();
        licensingState.Property(entity => entity.StickyRefusalKind).HasMaxLength(40);
        licensingState.Property(entity => entity.StickyRefusalRawReason).HasMaxLength(200);
        licensingState.Property(entity => entity.UpdatedAtUtc)
            .HasConversion(UtcTicks).IsRequired();

        var revokedKey = modelBuilder.Entity<LicensingRevokedKeyRecord>();
        revokedKey.ToTable("LicensingRevokedKeys");
        // Revoked keys are stored by KeyId alone, so revoking the same key twice violates the
        // primary key.
        revokedKey.HasKey(entity => entity.KeyId);
        revokedKey.Property(entity => entity.KeyId).HasMaxLength(200);

        var installationIdentity = modelBuilder.Entity<InstallationIdentityRecord>();
        installationIdentity.ToTable("InstallationIdentity");
        installationIdentity.HasKey(entity => entity.Id);
        installationIdentity.Property(entity => entity.Id).ValueGeneratedNever();
        installationIdentity.Property(entity => entity.InstallationId).HasMaxLength(100).IsRequired();
        installationIdentity.Property(entity => entity.PublicKeyBase64Url).HasMaxLength(100).IsRequired();
        // Required but with no maximum length, so the protected key bytes are not truncated by the
        // model.
        installationIdentity.Property(entity => entity.ProtectedPrivateKey).IsRequired();
        installationIdentity.Property(entity => entity.CreatedAtUtc)
            .HasConversion(UtcTicks).IsRequired();

        var printAgent = modelBuilder.Entity<PrintAgentRecord>();
        printAgent.ToTable("PrintAgents");
        printAgent.HasKey(entity => entity.Id);
        printAgent.Property(entity => entity.Id).HasMaxLength(100).ValueGeneratedNever();
        printAgent.Property(entity => entity.TokenHash).HasMaxLength(200).IsRequired();
        // The unique index rejects a second agent with the same TokenHash when changes are saved,
        // so one token hash maps to at most one agent.
        printAgent.HasIndex(entity => entity.TokenHash).IsUnique();
        printAgent.Property(entity => entity.MachineName).HasMaxLength(200).IsRequired();
        printAgent.Property(entity => entity.EnrolledAtUtc)
            .HasConversion(UtcTicks).IsRequired();
        printAgent.Property(entity => entity.EnrolledBySid).HasMaxLength(200).IsRequired();
        // LastSeenAtUtc stays NULL until a value is set, which keeps agents that have never
        // reported apart from those that have.
        printAgent.Property(entity => entity.LastSeenAtUtc)
            .HasConversion(NullableUtcTicks);

        var printBinding = modelBuilder.Entity<PrintAgentBindingRecord>();
        printBinding.ToTable("PrintAgentBindings");
        // One binding per agent and principal pair; confirming the same pair again has to update
        // the existing row rather than insert a new one.
        printBinding.HasKey(entity => new { entity.AgentId, entity.PrincipalSid });
        printBinding.Property(entity => entity.AgentId).HasMaxLength(100);
        printBinding.Property(entity => entity.PrincipalSid).HasMaxLength(200);
        printBinding.Property(entity => entity.ConfirmedAtUtc)
            .HasConversion(UtcTicks).IsRequired();

        var secondFactor = modelBuilder.Entity<SecondFactorRecord>();
        secondFactor.ToTable("SecondFactors");
        // Keyed by Sid, so each account has at most one second-factor record.
        secondFactor.HasKey(entity => entity.Sid);
        secondFactor.Property(entity => entity.Sid).HasMaxLength(200);
        secondFactor.Property(entity => entity.AccountDisplayName).HasMaxLength(400).IsRequired();
        secondFactor.Property(entity => entity.ProtectedSecret).IsRequired();
        secondFactor.Property(entity => entity.EnrolledAtUtc)
            .HasConversion(UtcTicks).IsRequired();
        // LastAcceptedStep is required, so every record carries a value even before any use, while
        // LastUsedAtUtc below can stay NULL.
        secondFactor.Property(entity => entity.LastAcceptedStep).IsRequired();
        secondFactor.Property(entity => entity.LastUsedAtUtc)
            .HasConversion(NullableUtcTicks);

        var secondFactorSettings = modelBuilder.Entity<SecondFactorSettingsRecord>();
        secondFactorSettings.ToTable("SecondFactorSettings");
        secondFactorSettings.HasKey(entity => entity.Id);
        // Like the other records whose Id is never generated, the settings row is found only by
        // the Id the application sets.
        secondFactorSettings.Property(entity => entity.Id).ValueGeneratedNever();
        secondFactorSettings.Property(entity => entity.Mode).HasMaxLength(40).IsRequired();
        secondFactorSettings.Property(entity => entity.UpdatedAtUtc)
            .HasConversion(UtcTicks).IsRequired();

        // The base hook runs last, after every entity above has been configured.
        base.OnModelCreating(modelBuilder);
    }
}
