/*
 * Creates six tables, InstallationIdentity, LicensingRevokedKeys, LicensingState, PrintAgents,
 * RemoteAccessAdjustments and TransferSettings, plus a unique index on PrintAgents.TokenHash, and
 * Down drops the same six tables. BuildTargetModel describes the whole model as it stands once
 * this migration has been applied. That model also lists AuditEntries, Grants, Resources,
 * BrandingAssets, Branding and Secrets, which this migration neither creates nor drops, so it
 * expects those tables to exist already. Column types follow SQLite storage classes: booleans and
 * most timestamps are INTEGER, while strings, Guids and DateTimeOffset values are TEXT.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BelteRia.Infrastructure.Persistence;

#nullable disable

namespace BelteRia.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(BelteRiaDbContext))]
    [Migration("20260901000000_AddHostTables")]
    public class AddHostTables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Holds the installation's stored identity: the derived id, the public key as text,
            // the protected private key and the creation time. Id carries no autoincrement, so
            // every insert has to supply the key value itself.
            migrationBuilder.CreateTable(
                name: "InstallationIdentity",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    InstallationId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    PublicKeyBase64Url = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    ProtectedPrivateKey = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the plain integer Id, so a second insert that reuses the
                    // same Id fails instead of adding another identity row.
                    table.PrimaryKey("PK_InstallationIdentity", x => x.Id);
                });

            // This table has only a key column, so a key id is either present or absent and there
            // is nothing else to update. Inserting a KeyId that is already present violates the
            // primary key.
            migrationBuilder.CreateTable(
                name: "LicensingRevokedKeys",
                columns: table => new
                {
                    KeyId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LicensingRevokedKeys", x => x.KeyId);
                });

            // Manifest, lease, lease signing key id, renewal-not-before and both sticky refusal
            // columns are nullable, so "none yet" is stored as NULL. The epoch, the time
            // high-water marks, the failure count, the deactivation flag and the counter are NOT
            // NULL and need a value on every insert.
            migrationBuilder.CreateTable(
                name: "LicensingState",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    ManifestPayloadBase64Url = table.Column<string>(type: "TEXT", nullable: true),
                    ManifestHighestAcceptedEpoch = table.Column<long>(type: "INTEGER", nullable: false),
                    LeasePayloadBase64Url = table.Column<string>(type: "TEXT", nullable: true),
                    LeaseSigningKeyId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    HighestAuthenticatedServerTimeUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    HighestEffectiveTimeUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    RenewalConsecutiveTransientFailures = table.Column<int>(type: "INTEGER", nullable: false),
                    RenewalNotBeforeUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    IsDeactivated = table.Column<bool>(type: "INTEGER", nullable: false),
                    ReportedCounter = table.Column<long>(type: "INTEGER", nullable: false),
                    StickyRefusalKind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    StickyRefusalRawReason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // As with InstallationIdentity, the integer Id has no generated value, so the
                    // writer chooses the row's key.
                    table.PrimaryKey("PK_LicensingState", x => x.Id);
                });

            // Agents are keyed by a string Id of up to 100 characters. LastSeenAtUtc is the only
            // nullable column, which leaves room for an agent that has been enrolled but never
            // seen.
            migrationBuilder.CreateTable(
                name: "PrintAgents",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    TokenHash = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    MachineName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    EnrolledAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    EnrolledBySid = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    LastSeenAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    Revoked = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrintAgents", x => x.Id);
                });

            // Keyed by PrincipalSid, so the table holds at most one adjustment per principal.
            // Recording a second group for the same principal means replacing that row, because
            // inserting another one violates the key.
            migrationBuilder.CreateTable(
                name: "RemoteAccessAdjustments",
                columns: table => new
                {
                    PrincipalSid = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PrincipalDisplayName = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                    GroupName = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                    AppliedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RemoteAccessAdjustments", x => x.PrincipalSid);
                });

            // UpdatedAtUtc is a DateTimeOffset stored as TEXT, unlike the INTEGER timestamps in
            // the licensing tables, so the two kinds of timestamp cannot be compared directly in
            // SQL.
            migrationBuilder.CreateTable(
                name: "TransferSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Location = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    AllowUpload = table.Column<bool>(type: "INTEGER", nullable: false),
                    AllowDownload = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TransferSettings", x => x.Id);
                });

            // The index can only be created once PrintAgents exists, which is why it follows the
            // table creation. Because it is unique, two agents can never share a TokenHash, and an
            // insert with a duplicate hash fails.
            migrationBuilder.CreateIndex(
                name: "IX_PrintAgents_TokenHash",
                table: "PrintAgents",
                column: "TokenHash",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No DropIndex is needed, because dropping PrintAgents also removes its index. Down
            // touches only the six tables that Up created, so tables this migration did not create
            // are left in place.
            migrationBuilder.DropTable(
                name: "InstallationIdentity");

            migrationBuilder.DropTable(
                name: "LicensingRevokedKeys");

            migrationBuilder.DropTable(
                name: "LicensingState");

            migrationBuilder.DropTable(
                name: "PrintAgents");

            migrationBuilder.DropTable(
                name: "RemoteAccessAdjustments");

            migrationBuilder.DropTable(
                name: "TransferSettings");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the EF Core tooling version that produced the model, next to the entity
            // definitions that follow.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.11");

            // Audit entries are not created by Up, but they are part of the target model so that
            // EF knows their full shape.
            modelBuilder.Entity("BelteRia.Domain.Auditing.AuditEntry", b =>
                {
                    // ValueGeneratedOnAdd on an INTEGER key lets the database assign the audit Id
                    // on insert, so callers leave it unset.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("ActorDisplayName")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<string>("ActorSid")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // Detail and Target have no IsRequired, so they map to nullable columns, while
                    // actor, operation and outcome must always be present.
                    b.Property<string>("Detail")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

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

                    // The non-unique index on OccurredAtUtc supports range and ordering queries by
                    // time, and many entries can share the same instant.
                    b.HasIndex("OccurredAtUtc");

                    // The null second argument means no schema is given, so the table is created
                    // under its bare name.
                    b.ToTable("AuditEntries", (string)null);
                });

            modelBuilder.Entity("BelteRia.Domain.Authorization.RemoteAccessAdjustment", b =>
                {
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

                    b.ToTable("RemoteAccessAdjustments", (string)null);
                });

            // Grants use a composite key, so each principal can hold at most one grant per
            // resource.
            modelBuilder.Entity("BelteRia.Domain.Authorization.ResourceGrant", b =>
                {
                    b.Property<Guid>("ResourceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalSid")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalDisplayName")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    // Key order matters: ResourceId comes first, so the key's index serves lookups
                    // by resource but not lookups by principal alone.
                    b.HasKey("ResourceId", "PrincipalSid");

                    // This separate index covers lookups by PrincipalSid alone, which the
                    // composite key cannot serve because its leading column is ResourceId.
                    b.HasIndex("PrincipalSid");

                    b.ToTable("Grants", (string)null);
                });

            modelBuilder.Entity("BelteRia.Domain.Resources.PublishedResource", b =>
                {
                    // A Guid key marked ValueGeneratedOnAdd is filled in by EF on insert when it
                    // is left empty, and it is stored as TEXT.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    // InitialProgram and WorkingDirectory have no IsRequired and are nullable,
                    // while Kind and Name are required.
                    b.Property<string>("InitialProgram")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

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

                    b.Property<string>("WorkingDirectory")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Resources", (string)null);
                });

            // Branding assets are keyed by their Kind string, so each kind has at most one stored
            // asset.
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

                    // A SHA-256 digest is 32 bytes, so written as hexadecimal it takes exactly the
                    // 64 characters allowed here.
                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Width")
                        .HasColumnType("INTEGER");

                    b.HasKey("Kind");

                    b.ToTable("BrandingAssets", (string)null);
                });

            // The integer Id has no generated value, so the code writing branding picks the row
            // key, as with the other integer-keyed settings tables.
            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.BrandingRecord", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    // The three colour columns are required and capped at seven characters each,
                    // while the text fields around them are optional with their own limits.
                    b.Property<string>("AccentColor")
                        .IsRequired()
                        .HasMaxLength(7)
                        .HasColumnType("TEXT");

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

                    b.ToTable("Branding", (string)null);
                });

            // This entity must stay in step with the InstallationIdentity table from Up: same
            // column names, types, lengths and nullability. Otherwise EF would detect a difference
            // in the next migration.
            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.InstallationIdentityRecord", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("InstallationId")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // ProtectedPrivateKey has no maximum length, so the protected form of the key
                    // can be any size.
                    b.Property<string>("ProtectedPrivateKey")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PublicKeyBase64Url")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("InstallationIdentity", (string)null);
                });

            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.LicensingRevokedKeyRecord", b =>
                {
                    b.Property<string>("KeyId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("KeyId");

                    b.ToTable("LicensingRevokedKeys", (string)null);
                });

            // Only the properties without IsRequired, and the nullable long RenewalNotBeforeUtc,
            // may be NULL here, which matches the nullable columns created in Up.
            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.LicensingStateRecord", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<long>("HighestAuthenticatedServerTimeUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long>("HighestEffectiveTimeUtc")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeactivated")
                        .HasColumnType("INTEGER");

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

                    // The nullable long maps to a nullable INTEGER column, so a missing renewal
                    // time stays NULL rather than becoming zero.
                    b.Property<long?>("RenewalNotBeforeUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ReportedCounter")
                        .HasColumnType("INTEGER");

                    b.Property<string>("StickyRefusalKind")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("StickyRefusalRawReason")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("LicensingState", (string)null);
                });

            // The model repeats the PrintAgents table from Up, including its unique TokenHash
            // index, so EF's picture of the schema matches what Up built.
            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.PrintAgentRecord", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<long>("EnrolledAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("EnrolledBySid")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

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

                    // IsUnique here must agree with unique: true in Up's CreateIndex. Otherwise EF
                    // would see the two as different and produce a further migration.
                    b.HasIndex("TokenHash")
                        .IsUnique();

                    b.ToTable("PrintAgents", (string)null);
                });

            // Secrets are keyed by a Key string of up to 100 characters. The protected value has
            // no length limit, and both timestamps are DateTimeOffset values stored as TEXT.
            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.ProtectedSecret", b =>
                {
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

                    b.Property<DateTimeOffset>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Key");

                    b.ToTable("Secrets", (string)null);
                });

            // This entity mirrors the TransferSettings table from Up; Location is the only string
            // property and is required.
            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.TransferSettingsRecord", b =>
                {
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

                    // The same DateTimeOffset-as-TEXT mapping used in Up's CreateTable is repeated
                    // here so that the model and the table agree.
                    b.Property<DateTimeOffset>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("TransferSettings", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
