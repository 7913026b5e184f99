/*
 * Builds the first SQLite schema from an empty database. Up creates six tables, AuditEntries,
 * Branding, BrandingAssets, Grants, Resources and Secrets, then adds two secondary indexes, and
 * Down drops the six tables again. No table declares a foreign key, so the order of the
 * CreateTable and DropTable calls does not matter to the database. BuildTargetModel describes the
 * model exactly as Up leaves it. The DbContext and Migration attributes bind the step to
 * BelteRiaDbContext and sort it ahead of AddSecondFactors.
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
    [Migration("20260801000000_InitialCreate")]
    public class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // AuditEntries gets an autoincrementing long key, so SQLite assigns each Id and does
            // not reuse the values of deleted rows; Target and Detail are the only nullable
            // columns.
            migrationBuilder.CreateTable(
                name: "AuditEntries",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OccurredAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    Operation = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Outcome = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    ActorSid = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ActorDisplayName = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                    Target = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    Detail = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditEntries", x => x.Id);
                });

            // Branding starts with only an int Id, three required colour strings of at most 7
            // characters and a long UpdatedAtUtc. Its Id has no autoincrement, so the application
            // chooses it.
            migrationBuilder.CreateTable(
                name: "Branding",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    PrimaryColor = table.Column<string>(type: "TEXT", maxLength: 7, nullable: false),
                    AccentColor = table.Column<string>(type: "TEXT", maxLength: 7, nullable: false),
                    BackgroundColor = table.Column<string>(type: "TEXT", maxLength: 7, nullable: false),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Branding", x => x.Id);
                });

            // BrandingAssets is keyed by its Kind string, so there is one row per kind; Width,
            // Height and ByteCount are required ints.
            migrationBuilder.CreateTable(
                name: "BrandingAssets",
                columns: table => new
                {
                    Kind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    ContentType = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Width = table.Column<int>(type: "INTEGER", nullable: false),
                    Height = table.Column<int>(type: "INTEGER", nullable: false),
                    ByteCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Sha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BrandingAssets", x => x.Kind);
                });

            // Grants uses a composite key over ResourceId and PrincipalSid, declared in the
            // constraint below, so a principal holds at most one grant per resource. CreatedAtUtc
            // is a DateTimeOffset stored as TEXT, unlike the long INTEGER times in AuditEntries
            // and Branding.
            migrationBuilder.CreateTable(
                name: "Grants",
                columns: table => new
                {
                    ResourceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PrincipalSid = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PrincipalDisplayName = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The anonymous object lists the key columns in order, ResourceId first, which
                    // is why the PrincipalSid index is created separately below.
                    table.PrimaryKey("PK_Grants", x => new { x.ResourceId, x.PrincipalSid });
                });

            // Resources has a Guid Id stored as TEXT. Name and Kind are required, InitialProgram
            // and WorkingDirectory may be null, and IsEnabled is a non-null INTEGER bool.
            migrationBuilder.CreateTable(
                name: "Resources",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    InitialProgram = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    WorkingDirectory = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Resources", x => x.Id);
                });

            // Secrets is keyed by a string Key of at most 100 characters, so each key holds one
            // protected value; ProtectedValue has no length limit.
            migrationBuilder.CreateTable(
                name: "Secrets",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    ProtectedValue = table.Column<string>(type: "TEXT", nullable: false),
                    Origin = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Secrets", x => x.Key);
                });

            // The indexes are created after the tables they name exist. This one supports reading
            // audit entries by time.
            migrationBuilder.CreateIndex(
                name: "IX_AuditEntries_OccurredAtUtc",
                table: "AuditEntries",
                column: "OccurredAtUtc");

            // Lookups of grants by principal alone cannot use the primary key, which leads with
            // ResourceId, so this index serves them.
            migrationBuilder.CreateIndex(
                name: "IX_Grants_PrincipalSid",
                table: "Grants",
                column: "PrincipalSid");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops all six tables and every row in them; SQLite removes each table's indexes
            // with it, so no DropIndex call is needed.
            migrationBuilder.DropTable(
                name: "AuditEntries");

            migrationBuilder.DropTable(
                name: "Branding");

            migrationBuilder.DropTable(
                name: "BrandingAssets");

            migrationBuilder.DropTable(
                name: "Grants");

            migrationBuilder.DropTable(
                name: "Resources");

            migrationBuilder.DropTable(
                name: "Secrets");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Stores the EF Core product version as metadata on the model; it adds nothing to the
            // schema.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.11");

            // Each entity is named by string, so this model stays fixed even if the classes are
            // later renamed or changed. ValueGeneratedOnAdd on Id matches the autoincrement column
            // Up creates.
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

                    // Detail and Target lack IsRequired, matching the nullable columns in Up.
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

                    // This HasIndex matches IX_AuditEntries_OccurredAtUtc, which Up creates.
                    b.HasIndex("OccurredAtUtc");

                    b.ToTable("AuditEntries", (string)null);
                });

            // ResourceGrant's composite key and PrincipalSid index mirror the Grants table and
            // IX_Grants_PrincipalSid from Up.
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

                    b.HasKey("ResourceId", "PrincipalSid");

                    b.HasIndex("PrincipalSid");

                    b.ToTable("Grants", (string)null);
                });

            // PublishedResource's Guid Id is value-generated on add, so EF Core supplies it; the
            // database column itself has no default.
            modelBuilder.Entity("BelteRia.Domain.Resources.PublishedResource", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("TEXT");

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

                    // This model has no StartMaximized property; AddSecondFactors adds it with a
                    // false default.
                    b.Property<string>("WorkingDirectory")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Resources", (string)null);
                });

            // BrandingAssetRecord keys on Kind; Sha256 is capped at 64 characters, enough for a
            // SHA-256 digest in hexadecimal.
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

            // BrandingRecord's int Id has no value generation, so whoever saves a row sets Id. The
            // extra Branding fields in AddSecondFactors' target model are absent here.
            modelBuilder.Entity("BelteRia.Infrastructure.Persistence.BrandingRecord", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AccentColor")
                        .IsRequired()
                        .HasMaxLength(7)
                        .HasColumnType("TEXT");

                    b.Property<string>("BackgroundColor")
                        .IsRequired()
                        .HasMaxLength(7)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrimaryColor")
                        .IsRequired()
                        .HasMaxLength(7)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("Branding", (string)null);
                });

            // ProtectedSecret maps to the Secrets table; CreatedAtUtc and UpdatedAtUtc are
            // DateTimeOffset values stored as TEXT.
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

                    // Key is the primary key, so storing a second value under an existing Key has
                    // to update that row, because inserting another row would fail.
                    b.HasKey("Key");

                    b.ToTable("Secrets", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
