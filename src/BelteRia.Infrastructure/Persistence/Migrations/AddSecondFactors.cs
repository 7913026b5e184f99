/*
 * Moves the SQLite schema forward by one step. Up adds a non-null StartMaximized flag to Resources
 * and creates the SecondFactors and SecondFactorSettings tables, and Down removes all three
 * changes again. BuildTargetModel describes the whole mapped model as it stands once this step has
 * run, including tables Up does not touch, so its entries must agree with what Up and the steps
 * before it leave in the database. The DbContext attribute binds the step to BelteRiaDbContext,
 * and the Migration id sorts it after InitialCreate. Column types follow SQLite storage classes,
 * INTEGER and TEXT.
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
    [Migration("20260920000000_AddSecondFactors")]
    public class AddSecondFactors : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The new column is NOT NULL, so rows already in Resources need a value. defaultValue
            // false writes 0 into each of them, since bools are stored as INTEGER 0 or 1. Without
            // the default, a non-null column could not be added to a table that already holds
            // rows.
            migrationBuilder.AddColumn<bool>(
                name: "StartMaximized",
                table: "Resources",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // SecondFactors holds one row per Sid, its primary key, so a second insert for the
            // same Sid fails instead of adding a row. Times are long INTEGER columns rather than
            // DateTimeOffset TEXT like Resources.CreatedAtUtc. Only LastUsedAtUtc may be null, and
            // ProtectedSecret has no length limit.
            migrationBuilder.CreateTable(
                name: "SecondFactors",
                columns: table => new
                {
                    Sid = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountDisplayName = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                    ProtectedSecret = table.Column<string>(type: "TEXT", nullable: false),
                    EnrolledAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    LastAcceptedStep = table.Column<long>(type: "INTEGER", nullable: false),
                    LastUsedAtUtc = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // Sid is both the key and the only indexed column; AccountDisplayName gets no
                    // index of its own.
                    table.PrimaryKey("PK_SecondFactors", x => x.Sid);
                });

            // SecondFactorSettings has an int Id with no autoincrement, and the target model marks
            // no value generation for it, so callers choose the Id themselves. Mode is required
            // text of at most 40 characters, a limit SQLite itself does not check.
            migrationBuilder.CreateTable(
                name: "SecondFactorSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    Mode = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SecondFactorSettings", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down undoes Up in reverse: the two new tables go first, then the column added at the
            // start of Up. All rows in both tables are lost, as is every StartMaximized value.
            migrationBuilder.DropTable(
                name: "SecondFactors");

            migrationBuilder.DropTable(
                name: "SecondFactorSettings");

            // Dropping StartMaximized returns Resources to the columns InitialCreate gave it; the
            // other tables in the target model are left as they are.
            migrationBuilder.DropColumn(
                name: "StartMaximized",
                table: "Resources");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the EF Core product version as metadata on the model; it adds no table or
            // column.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.11");

            // Entities are named by string rather than by CLR type, so this model keeps describing
            // the schema at this step even if the classes change later. AuditEntry's long Id is
            // value-generated on add, so the database assigns it on insert.
            modelBuilder.Entity("BelteRia.Domain.Auditing.AuditEntry", b =>
                {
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

                    // Detail and Target lack IsRequired, so they map to nullable columns, unlike
                    // Operation, Outcome and the two actor fields.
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

                    // The index on OccurredAtUtc lets queries filter or sort audit entries by time
                    // without scanning the whole table.
                    b.HasIndex("OccurredAtUtc");

                    // The (string)null cast selects the ToTable overload that takes a schema, and
                    // null leaves AuditEntries without one.
                    b.ToTable("AuditEntries", (string)null);
                });

            // RemoteAccessAdjustment is keyed by PrincipalSid alone, so the table holds at most
            // one row per principal; GroupName and the display name are required.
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

            // A grant is keyed by the pair ResourceId and PrincipalSid, so a principal can hold
            // grants on many resources but only one per resource. The Guid ResourceId is stored as
            // TEXT.
            modelBuilder.Entity("BelteRia.Domain.Authorization.ResourceGrant", b =>
                {
                    b.Property<Guid>("ResourceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalSid")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // CreatedAtUtc here is a DateTimeOffset kept as TEXT, while AuditEntries and
                    // most other tables in this model keep times as long INTEGER values, so the
                    // two kinds are read and written differently.
                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalDisplayName")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.HasKey("ResourceId", "PrincipalSid");

                    // The composite key's index leads with ResourceId, so it cannot serve lookups
                    // by PrincipalSid alone; this separate index covers that case.
                    b.HasIndex("PrincipalSid");

                    b.ToTable("Grants", (string)null);
                });

            modelBuilder.Entity("BelteRia.Domain.Resources.PublishedResource", b =>
                {
                    // EF Core generates the Guid Id when an entity is added, so a new resource has
                    // its key before the insert reaches the database.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    // InitialProgram and WorkingDirectory are optional; Name and Kind are the only
                    // required strings on a resource.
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

                    // StartMaximized is the column Up adds; listing it here makes the target model
                    // match the database after this step.
                    b.Property<bool>("StartMaximized")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WorkingDirectory")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Resources", (string)null);
                });

            // Branding assets are keyed by Kind, so each kind holds a single row and a second
            // insert for the same Kind fails.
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

                    // Sha256 allows 64 characters, which fits a SHA-256 digest written as 64
                    // hexadecimal digits.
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

            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.BrandingRecord", b =>
                {
                    // Branding's int Id has no value generation, so whoever saves the row sets it,
                    // as with SecondFactorSettings.
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    // The three colour columns are required and at most 7 characters long; every
                    // other text field on Branding is optional.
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

            // InstallationIdentity also uses a caller-supplied int Id. InstallationId and
            // PublicKeyBase64Url are capped at 100 characters, while ProtectedPrivateKey has no
            // limit.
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

            // LicensingRevokedKeys has no column besides its key, so a row only records that a
            // KeyId is present, and the key stops the same KeyId being listed twice.
            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.LicensingRevokedKeyRecord", b =>
                {
                    b.Property<string>("KeyId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("KeyId");

                    b.ToTable("LicensingRevokedKeys", (string)null);
                });

            // LicensingState keeps its times as long INTEGER values; RenewalNotBeforeUtc is the
            // only nullable long, and the two payload columns may be null and have no length cap.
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

            // A binding's key is the pair AgentId and PrincipalSid, so an agent can be bound to
            // several principals, each once; no index serves lookups by PrincipalSid alone.
            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.PrintAgentBindingRecord", b =>
                {
                    b.Property<string>("AgentId")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrincipalSid")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("ConfirmedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("AgentId", "PrincipalSid");

                    b.ToTable("PrintAgentBindings", (string)null);
                });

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

                    // LastSeenAtUtc is the only nullable column on PrintAgents; Revoked is a
                    // required bool stored as INTEGER.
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

                    // The unique index on TokenHash makes the database reject a second agent with
                    // the same hash, and lets a hash be found without a table scan.
                    b.HasIndex("TokenHash")
                        .IsUnique();

                    b.ToTable("PrintAgents", (string)null);
                });

            // Secrets uses DateTimeOffset times stored as TEXT, and its ProtectedValue column has
            // no length limit.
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

            // SecondFactorRecord maps to the SecondFactors table Up creates; its columns, lengths
            // and nullability must match the CreateTable call above, or the model and the database
            // would disagree.
            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.SecondFactorRecord", b =>
                {
                    b.Property<string>("Sid")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountDisplayName")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<long>("EnrolledAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long>("LastAcceptedStep")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("LastUsedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProtectedSecret")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Sid");

                    b.ToTable("SecondFactors", (string)null);
                });

            // SecondFactorSettingsRecord mirrors the SecondFactorSettings table Up creates, with
            // Id set by the caller and Mode required.
            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.SecondFactorSettingsRecord", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Mode")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("SecondFactorSettings", (string)null);
                });

            // TransferSettings keeps three required bools as INTEGER and, unlike the Branding and
            // SecondFactorSettings rows, a DateTimeOffset UpdatedAtUtc stored as TEXT.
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

                    b.Property<DateTimeOffset>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("TransferSettings", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
