/*
 * Adds nine columns to the Branding table, eight optional length-limited text fields and one
 * required boolean flag, and removes the same nine when rolled back. Up and Down mirror each other
 * column for column, so applying and then reverting leaves the table in its earlier shape, but any
 * values written to these columns are lost on revert. BuildTargetModel records the whole entity
 * model as it stands after this migration. EF Core compares against that snapshot when the next
 * migration is generated, so it must match the entity configuration at this point.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BelteRia.Infrastructure.Persistence;

#nullable disable

namespace BelteRia.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(BelteRiaDbContext))]
[Migration("20260826142315_AddPortalTexts")]
public class AddPortalTexts : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each text column is nullable, so rows already in Branding get null and need no default
        // value; code reading the record must treat null as "not set".
        migrationBuilder.AddColumn<string>(
            name: "AvailableLanguages",
            table: "Branding",
            type: "TEXT",
            maxLength: 40,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "CustomerName",
            table: "Branding",
            type: "TEXT",
            maxLength: 80,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "DefaultLanguage",
            table: "Branding",
            type: "TEXT",
            maxLength: 10,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "FooterText",
            table: "Branding",
            type: "TEXT",
            maxLength: 300,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "LegalNotice",
            table: "Branding",
            type: "TEXT",
            maxLength: 2000,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "PageTitle",
            table: "Branding",
            type: "TEXT",
            maxLength: 120,
            nullable: true);

        // Unlike the text columns, this one is NOT NULL, so existing rows need a default: every
        // Branding row present when the migration runs receives false, stored as 0 in the INTEGER
        // column.
        migrationBuilder.AddColumn<bool>(
            name: "ShowDomainField",
            table: "Branding",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<string>(
            name: "SupportInfo",
            table: "Branding",
            type: "TEXT",
            maxLength: 300,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "WelcomeText",
            table: "Branding",
            type: "TEXT",
            maxLength: 300,
            nullable: true);

    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping discards whatever values these columns hold, and each drop is independent of
        // the others, so their order does not matter.
        migrationBuilder.DropColumn(
            name: "AvailableLanguages",
            table: "Branding");

        migrationBuilder.DropColumn(
            name: "CustomerName",
            table: "Branding");

        migrationBuilder.DropColumn(
            name: "DefaultLanguage",
            table: "Branding");

        migrationBuilder.DropColumn(
            name: "FooterText",
            table: "Branding");

        migrationBuilder.DropColumn(
            name: "LegalNotice",
            table: "Branding");

        migrationBuilder.DropColumn(
            name: "PageTitle",
            table: "Branding");

        migrationBuilder.DropColumn(
            name: "ShowDomainField",
            table: "Branding");

        migrationBuilder.DropColumn(
            name: "SupportInfo",
            table: "Branding");

        migrationBuilder.DropColumn(
            name: "WelcomeText",
            table: "Branding");
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // This marks the EF Core version that produced the snapshot; it is metadata only and does
        // not change the schema.
        modelBuilder.HasAnnotation("ProductVersion", "10.0.11");

        // Entities are named by string rather than by CLR type, so the snapshot keeps describing
        // this model even if the classes are later renamed or moved.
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

                b.Property<string>("Detail")
                    .HasMaxLength(1000)
                    .HasColumnType("TEXT");

                // The time is stored as a 64-bit integer rather than as text; the index below lets
                // queries filter or order audit entries by this value without scanning the whole
                // table.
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

                b.HasIndex("OccurredAtUtc");

                // The cast selects the ToTable overload that takes a schema name, and null means
                // no explicit schema.
                b.ToTable("AuditEntries", (string)null);
            });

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

                // The composite key allows one grant per resource and principal pair, so inserting
                // the same pair twice violates the key. Because the key's index leads with
                // ResourceId, it serves lookups by resource but not lookups by principal alone.
                b.HasKey("ResourceId", "PrincipalSid");

                // This separate index covers the other direction, for example finding every
                // resource granted to one PrincipalSid.
                b.HasIndex("PrincipalSid");

                b.ToTable("Grants", (string)null);
            });

        modelBuilder.Entity("BelteRia.Domain.Resources.PublishedResource", b =>
            {
                // With ValueGeneratedOnAdd on a Guid key, EF Core supplies a new Guid when an
                // entity is added while its Id still holds the default value.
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

                b.Property<string>("WorkingDirectory")
                    .HasMaxLength(1000)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("Resources", (string)null);
            });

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

                // Kind is the primary key, so each kind holds at most one asset row, and a second
                // insert with the same Kind fails on the key.
                b.HasKey("Kind");

                b.ToTable("BrandingAssets", (string)null);
            });

        modelBuilder.Entity("BelteRia.Infrastructure.Persistence.BrandingRecord", b =>
            {
                // This int Id has no ValueGeneratedOnAdd, so the model expects the application to
                // set the key value rather than have it generated on insert.
                b.Property<int>("Id")
                    .HasColumnType("INTEGER");

                b.Property<string>("AccentColor")
                    .IsRequired()
                    .HasMaxLength(7)
                    .HasColumnType("TEXT");

                // The nine properties added by Up appear here with the same lengths and
                // nullability, which keeps the snapshot consistent with the columns created above.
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

                // This timestamp is a long in an INTEGER column, while the secret timestamps below
                // are DateTimeOffset values stored as TEXT, so code reading each column must use
                // the matching type.
                b.Property<long>("UpdatedAtUtc")
                    .HasColumnType("INTEGER");

                b.Property<string>("WelcomeText")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("Branding", (string)null);
            });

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

                // ProtectedValue is required but has no maximum length, so it is the only text
                // column in this entity without a size limit.
                b.Property<string>("ProtectedValue")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateTimeOffset>("UpdatedAtUtc")
                    .HasColumnType("TEXT");

                // Key is the primary key, so each key string names a single secret row, and a
                // duplicate insert fails.
                b.HasKey("Key");

                b.ToTable("Secrets", (string)null);
            });
#pragma warning restore 612, 618
    }
}
