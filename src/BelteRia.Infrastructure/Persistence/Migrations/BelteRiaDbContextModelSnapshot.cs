/*
 * Records the complete database model as EF Core migrations see it, with fifteen entity types and
 * their columns, keys, indexes and table names, so adding a migration compares the current
 * DbContext model against this one and emits only the difference. Entities are named by string
 * rather than by CLR type, so the snapshot stays valid even if entity classes are renamed or
 * moved. Each column maps to either INTEGER (int, long, bool) or TEXT (string, Guid,
 * DateTimeOffset). No relationships or foreign keys are declared, so references such as a grant's
 * ResourceId are not enforced by the database.
 */
using System;
using BelteRia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace BelteRia.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(BelteRiaDbContext))]
    partial class BelteRiaDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// EF Core calls this when it needs the last-migrated model; editing it by hand changes
        /// what the next migration believes already exists, so schema changes should go through the
        /// DbContext configuration instead.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
modelBuilder.HasAnnotation("ProductVersion", "10.0.11");


            // Audit rows use a long surrogate key that the store generates on insert, so callers
            // leave Id unset and read it back after saving.
            modelBuilder.Entity("BelteRia.Domain.Auditing.AuditEntry", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // With nullable reference types disabled, a string column allows null unless
                    // IsRequired is called, which is why required and optional strings differ only
                    // by that call.
                    b.Property<string>("ActorDisplayName")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<string>("ActorSid")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Detail")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    // The event time is stored as a long in an INTEGER column rather than as a
                    // DateTimeOffset, so comparisons and ordering on it are plain numeric ones.
                    b.Property<long>("OccurredAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Operation")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("Target")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // This non-unique index on the time column supports time-range scans and
                    // newest-first listing without a full table scan; several entries may share
                    // the same value.
                    b.HasIndex("OccurredAtUtc");

                    b.ToTable("AuditEntries");
                });

            // The key is the principal's SID itself, so each principal has at most one adjustment
            // row, and recording a second adjustment for the same SID must update that row rather
            // than insert a new one.
            modelBuilder.Entity("BelteRia.Domain.Authorization.RemoteAccessAdjustment", b =>
                {
                    // The 200-character limit on SID columns is shared by every SID-keyed column
                    // in this model, so a longer identifier would be rejected in all of those
                    // tables.
                    b.Property<string>("PrincipalSid")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("AppliedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("GroupName")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalDisplayName")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.HasKey("PrincipalSid");

                    b.ToTable("RemoteAccessAdjustments");
                });

            modelBuilder.Entity("BelteRia.Domain.Authorization.ResourceGrant", b =>
                {
                    // A Guid key component is stored as TEXT, so lookups compare its string form
                    // and must use the same formatting the provider writes.
                    b.Property<Guid>("ResourceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalSid")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // Unlike the audit and licensing timestamps, this creation time is a
                    // DateTimeOffset stored as TEXT; the model mixes both representations, so each
                    // column has to keep its own.
                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalDisplayName")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    // The composite key allows one grant per resource and principal pair, so a
                    // duplicate grant is rejected by the key.
                    // ResourceId is the leading key column, so lookups by resource use the key,
                    // and the separate PrincipalSid index covers lookups by account.
                    b.HasKey("ResourceId", "PrincipalSid");

                    b.HasIndex("PrincipalSid");

                    b.ToTable("Grants");
                });

            modelBuilder.Entity("BelteRia.Domain.Resources.PublishedResource", b =>
                {
                    // The Guid Id is marked as generated on add, so a new resource receives its Id
                    // client-side when it is tracked, unless the caller has already assigned one.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("InitialProgram")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    // Booleans are stored as INTEGER, so a raw query must compare this column with
                    // 0 or 1.
                    b.Property<bool>("IsEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<bool>("StartMaximized")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WorkingDirectory")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Resources");
                });

            // Each asset row is keyed by its Kind string, so there is at most one stored asset per
            // kind, and uploading a replacement overwrites that row's metadata.
            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.BrandingAssetRecord", b =>
                {
                    b.Property<string>("Kind")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<int>("ByteCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<int>("Height")
                        .HasColumnType("INTEGER");

                    // At 64 characters this column exactly fits a SHA-256 digest written in hex
                    // (32 bytes at two digits each); any longer encoding would exceed it.
                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Width")
                        .HasColumnType("INTEGER");

                    b.HasKey("Kind");

                    b.ToTable("BrandingAssets");
                });

            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.BrandingRecord", b =>
                {
                    // This int key has no ValueGeneratedOnAdd, unlike the audit and resource keys,
                    // so code must set Id explicitly on insert; reusing a fixed value keeps the
                    // table to one row per Id.
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    // The three colour columns are required and limited to seven characters each,
                    // so a null value or anything longer fails at the database.
                    b.Property<string>("AccentColor")
                        .IsRequired()
                        .HasMaxLength(7)
                        .HasColumnType("TEXT");

                    // Language settings are optional strings; this one holds at most 40 characters
                    // in a single column rather than in a child table.
                    b.Property<string>("AvailableLanguages")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("BackgroundColor")
                        .IsRequired()
                        .HasMaxLength(7)
                        .HasColumnType("TEXT");

                    b.Property<string>("CustomerName")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultLanguage")
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<string>("FooterText")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("LegalNotice")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("PageTitle")
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrimaryColor")
                        .IsRequired()
                        .HasMaxLength(7)
                        .HasColumnType("TEXT");

                    b.Property<bool>("ShowDomainField")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SupportInfo")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WelcomeText")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Branding");
                });

            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.InstallationIdentityRecord", b =>
                {
                    // As with branding, the Id is supplied by code rather than generated, so the
                    // identity row is found by its known key value.
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("InstallationId")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // The protected key and, further down, the protected secret values have no max
                    // length, so the TEXT column imposes no size limit on them.
                    b.Property<string>("ProtectedPrivateKey")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PublicKeyBase64Url")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("InstallationIdentity");
                });

            // The table holds only its key column, so a row's existence is the whole record, and
            // revoking an already-revoked KeyId fails on the primary key.
            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.LicensingRevokedKeyRecord", b =>
                {
                    b.Property<string>("KeyId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("KeyId");

                    b.ToTable("LicensingRevokedKeys");
                });

            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.LicensingStateRecord", b =>
                {
                    // Code assigns this key too, so licensing state is read and written as a
                    // single row addressed by a known Id.
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    // These high-water marks are longs in INTEGER columns, which keeps any
                    // greater-than comparison the code makes against them numeric.
                    b.Property<long>("HighestAuthenticatedServerTimeUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long>("HighestEffectiveTimeUtc")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeactivated")
                        .HasColumnType("INTEGER");

                    // The lease and manifest payloads are optional and unbounded, so a row can
                    // exist before either payload has been stored.
                    b.Property<string>("LeasePayloadBase64Url")
                        .HasColumnType("TEXT");

                    b.Property<string>("LeaseSigningKeyId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("ManifestHighestAcceptedEpoch")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ManifestPayloadBase64Url")
                        .HasColumnType("TEXT");

                    b.Property<int>("RenewalConsecutiveTransientFailures")
                        .HasColumnType("INTEGER");

                    // This is one of the few nullable long columns in the model, so a missing
                    // value is stored as NULL rather than as zero.
                    b.Property<long?>("RenewalNotBeforeUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ReportedCounter")
                        .HasColumnType("INTEGER");

                    // The two refusal columns are optional, so null means no refusal is recorded;
                    // the kind is capped at 40 characters and the reason at 200.
                    b.Property<string>("StickyRefusalKind")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("StickyRefusalRawReason")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("LicensingState");
                });

            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.PrintAgentBindingRecord", b =>
                {
                    // Neither key column is marked required, but as parts of the primary key both
                    // still end up non-null.
                    b.Property<string>("AgentId")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalSid")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("ConfirmedAtUtc")
                        .HasColumnType("INTEGER");

                    // A binding is unique per agent and principal pair, so confirming the same
                    // pair again cannot add a second row.
                    // The composite key allows many accounts per agent and many agents per account
                    // but never a duplicate pair.
                    b.HasKey("AgentId", "PrincipalSid");

                    b.ToTable("PrintAgentBindings");
                });

            // Agent ids are supplied strings capped at 100 characters rather than generated
            // values, so code must choose a unique Id before inserting.
            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.PrintAgentRecord", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<long>("EnrolledAtUtc")
                        .HasColumnType("INTEGER");

                    // The enrolling SID is an ordinary required column with no foreign key, so it
                    // is not checked against any other table.
                    b.Property<string>("EnrolledBySid")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // LastSeenAtUtc is nullable, so an agent that has never checked in keeps NULL
                    // here instead of a zero time.
                    b.Property<long?>("LastSeenAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MachineName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<bool>("Revoked")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TokenHash")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Tokens are stored only as hashes, and the unique index rejects a second
                    // agent with the same token hash.
                    // Unique index: two agents can never share a token hash.
                    b.HasIndex("TokenHash")
                        .IsUnique();

                    b.ToTable("PrintAgents");
                });

            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.ProtectedSecret", b =>
                {
                    // Secrets are keyed by a caller-chosen name of up to 100 characters, so
                    // storing under an existing Key must update that row.
                    b.Property<string>("Key")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Origin")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProtectedValue")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Both secret timestamps are DateTimeOffset values stored as TEXT, unlike the
                    // long timestamps on second-factor rows.
                    b.Property<DateTimeOffset>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Key");

                    b.ToTable("Secrets");
                });

            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.SecondFactorRecord", b =>
                {
                    // Second-factor records are keyed by SID, giving at most one enrolment per
                    // account; enrolling again must replace the existing row.
                    b.Property<string>("Sid")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountDisplayName")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<long>("EnrolledAtUtc")
                        .HasColumnType("INTEGER");

                    // LastAcceptedStep is a required long with no null state, so a fresh enrolment
                    // must start it at some value the verifying code treats as unused.
                    b.Property<long>("LastAcceptedStep")
                        .HasColumnType("INTEGER");

                    // LastUsedAtUtc stays NULL until the factor is first used, which separates
                    // enrolled-but-unused accounts from used ones.
                    b.Property<long?>("LastUsedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProtectedSecret")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Sid");

                    b.ToTable("SecondFactors");
                });

            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.SecondFactorSettingsRecord", b =>
                {
                    // The settings Id is assigned by code, like the other int-keyed settings
                    // tables, so reads go through a known key value.
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    // Mode is a required string of at most 40 characters, so the mode setting is
                    // stored as text rather than as a number.
                    b.Property<string>("Mode")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("SecondFactorSettings");
                });

            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.TransferSettingsRecord", b =>
                {
                    // Transfer settings follow the same supplied-Id pattern, and their three flags
                    // are stored as INTEGER 0 or 1.
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AllowDownload")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AllowUpload")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Enabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Location")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    // This UpdatedAtUtc is a DateTimeOffset in TEXT, whereas the second-factor and
                    // branding settings store theirs as long INTEGER.
                    b.Property<DateTimeOffset>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("TransferSettings");
                });
#pragma warning restore 612, 618
        }
    }
}
