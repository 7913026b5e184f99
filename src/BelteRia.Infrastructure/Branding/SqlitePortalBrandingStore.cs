/*
 * Persists portal branding in two places: wording and colours in a single database row with a
 * fixed id, and each image as a file in the given directory plus a metadata row keyed by the image
 * kind's name. Every public method opens its own context from the factory and disposes it before
 * returning. LoadAsync fills anything absent or unparsable from the product defaults. Saving an
 * image writes the file first and the metadata second, while clearing and resetting remove the
 * rows first and then try to delete the files.
 */
using BelteRia.Domain.Branding;
using BelteRia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelteRia.Infrastructure.Branding;

/// <summary>
/// SQLite-backed <see cref="IPortalBrandingStore"/>: the wording and colours live in one row of
/// <see cref="BrandingRecord"/>, each uploaded image in a row of <see cref="BrandingAssetRecord"/>
/// with the file in the given directory.
/// </summary>
public sealed class SqlitePortalBrandingStore(
    IDbContextFactory<BelteRiaDbContext> contextFactory,
    string directory,
    ILogger<SqlitePortalBrandingStore> logger,
    TimeProvider? timeProvider = null) : IPortalBrandingStore
{
    private readonly IDbContextFactory<BelteRiaDbContext> contextFactory = contextFactory;
    /// <summary>
    /// Checked at construction, so a blank directory fails when the store is built rather than at
    /// the first image save.
    /// </summary>
    private readonly string directory = RequireDirectory(directory);
    /// <summary>
    /// The clock only stamps the wording and colour row; image timestamps come from the caller's
    /// BrandingAsset.
    /// </summary>
    private readonly TimeProvider timeProvider = timeProvider ?? TimeProvider.System;
    private readonly ILogger<SqlitePortalBrandingStore> logger = logger;

    public async Task<PortalBranding> LoadAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // No row means the portal was never branded or was reset, so every colour and text below
        // falls back to the product values and UpdatedAtUtc stays null.
        var row = await context.Branding
            .AsNoTracking()
            .SingleOrDefaultAsync(entity => entity.Id == BrandingRecord.SingletonId, cancellationToken)
            .ConfigureAwait(false);

        // All image rows are read in one query, and Describe then picks each kind from this
        // in-memory list.
        var assetRows = await context.BrandingAssets
            .AsNoTracking()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var product = PortalBranding.Product;
        // Each colour falls back on its own, so a row with a valid primary but an unparsable
        // accent still keeps the primary.
        return new PortalBranding
        {
            Primary = Color(row?.PrimaryColor, product.Primary),
            Accent = Color(row?.AccentColor, product.Accent),
            Background = Color(row?.BackgroundColor, product.Background),
            Texts = Texts(row),
            Logo = Describe(assetRows, BrandingAssetKind.Logo),
            BackgroundImage = Describe(assetRows, BrandingAssetKind.Background),
            Favicon = Describe(assetRows, BrandingAssetKind.Favicon),
            UpdatedAtUtc = row?.UpdatedAtUtc,
        };
    }

    public async Task SaveTextsAsync(
        PortalTexts texts,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(texts);

        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Returns the tracked existing row, or a new one already added to the context, so the
        // single SaveChangesAsync below either updates or inserts.
        var row = await EnsureRowAsync(context, cancellationToken).ConfigureAwait(false);

        row.CustomerName = texts.CustomerName;
        row.PageTitle = texts.PageTitle;
        row.WelcomeText = texts.WelcomeText;
        row.LegalNotice = texts.LegalNotice;
        row.FooterText = texts.FooterText;
        row.SupportInfo = texts.SupportInfo;
        row.ShowDomainField = texts.ShowDomainField;
        row.DefaultLanguage = texts.DefaultLanguage;
        // The list is stored as one comma-separated column, and an empty list is stored as null.
        // For example, two codes "en" and "de" become "en,de", which Texts splits back apart.
        row.AvailableLanguages = texts.AvailableLanguages.Count == 0
            ? null
            : string.Join(',', texts.AvailableLanguages);
        row.UpdatedAtUtc = timeProvider.GetUtcNow();

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveColorsAsync(
        BrandingColor primary,
        BrandingColor accent,
        BrandingColor background,
        CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // A colour save on a fresh portal creates the row with empty wording, and from then on
        // LoadAsync reads the wording from that row rather than from the product texts.
        var row = await EnsureRowAsync(context, cancellationToken).ConfigureAwait(false);

        row.PrimaryColor = primary.Value;
        row.AccentColor = accent.Value;
        row.BackgroundColor = background.Value;
        row.UpdatedAtUtc = timeProvider.GetUtcNow();

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Queried with tracking on purpose, because the callers change the returned entity and rely on
    /// SaveChangesAsync picking up those changes.
    /// </summary>
    private static async Task<BrandingRecord> EnsureRowAsync(
        BelteRiaDbContext context,
        CancellationToken cancellationToken)
    {
        var existing = await context.Branding
            .SingleOrDefaultAsync(entity => entity.Id == BrandingRecord.SingletonId, cancellationToken)
            .ConfigureAwait(false);
        if (existing is not null)
        {
            return existing;
        }

        // The product colours, so the page is complete the moment a wording is saved.
        var product = PortalBranding.Product;
        // The epoch timestamp is only a placeholder: both callers overwrite UpdatedAtUtc before
        // saving, and nothing is written until they call SaveChangesAsync.
        var created = new BrandingRecord
        {
            Id = BrandingRecord.SingletonId,
            PrimaryColor = product.Primary.Value,
            AccentColor = product.Accent.Value,
            BackgroundColor = product.Background.Value,
            UpdatedAtUtc = DateTimeOffset.UnixEpoch,
        };
        context.Branding.Add(created);
        return created;
    }

    private static PortalTexts Texts(BrandingRecord? row)
    {
        // The product texts apply only while no row exists at all. Once a row exists, its columns
        // are used as stored, nulls included.
        if (row is null)
        {
            return PortalTexts.Product;
        }

        // Stored languages are trimmed, empty pieces are dropped, each code goes through
        // PortalLanguages.Normalize, codes it rejects with null are discarded, and duplicates that
        // remain are removed by ordinal comparison.
        return new PortalTexts
        {
            CustomerName = row.CustomerName,
            PageTitle = row.PageTitle,
            WelcomeText = row.WelcomeText,
            LegalNotice = row.LegalNotice,
            FooterText = row.FooterText,
            SupportInfo = row.SupportInfo,
            ShowDomainField = row.ShowDomainField,
            DefaultLanguage = PortalLanguages.Normalize(row.DefaultLanguage),

            AvailableLanguages = (row.AvailableLanguages ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(PortalLanguages.Normalize)
                .Where(code => code is not null)
                .Select(code => code!)
                .Distinct(StringComparer.Ordinal)
                .ToList(),
        };
    }

    public async Task SaveAssetAsync(
        BrandingAsset asset,
        ReadOnlyMemory<byte> content,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(asset);

        // Creating the directory has no effect when it already exists, so every save can call it.
        Directory.CreateDirectory(directory);
        var destination = PathOf(asset.Kind);
        // The staging file sits beside its target, so the move that follows stays within one
        // directory.
        var staging = destination + ".novo";

        // Write the whole file to named staging first and switch it in only once it is complete, so
        // an image that fails mid-write never leaves a truncated file where the portal reads one.
        try
        {
            await File.WriteAllBytesAsync(staging, content, cancellationToken).ConfigureAwait(false);
            // The overwrite replaces the previous image of the same kind in one step.
            File.Move(staging, destination, overwrite: true);
        }
        catch
        {
            // Cleanup errors are swallowed, so the caller sees the original write or move failure.
            TryDeleteStaging(staging);
            throw;
        }

        // Metadata is written only after the new file is in place. If this part fails, the new
        // bytes stay on disk under whatever metadata was there before.
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Kinds are stored as enum names, so renaming an enum member would orphan its existing
        // rows.
        var kind = asset.Kind.ToString();
        var row = await context.BrandingAssets
            .SingleOrDefaultAsync(entity => entity.Kind == kind, cancellationToken)
            .ConfigureAwait(false);

        // This is an upsert: there is at most one row per kind name, and a later upload overwrites
        // every column of it.
        if (row is null)
        {
            context.BrandingAssets.Add(new BrandingAssetRecord
            {
                Kind = kind,
                ContentType = asset.ContentType,
                Width = asset.Width,
                Height = asset.Height,
                ByteCount = asset.ByteCount,
                Sha256 = asset.Sha256,
                UpdatedAtUtc = asset.UpdatedAtUtc,
            });
        }
        else
        {
            row.ContentType = asset.ContentType;
            row.Width = asset.Width;
            row.Height = asset.Height;
            row.ByteCount = asset.ByteCount;
            row.Sha256 = asset.Sha256;
            row.UpdatedAtUtc = asset.UpdatedAtUtc;
        }

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task ClearAssetAsync(BrandingAssetKind kind, CancellationToken cancellationToken = default)
    {
        // The row is deleted before the file. If deleting the file fails, Delete only logs it, and
        // ReadAssetAsync then returns null because the row is gone.
        await using (var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false))
        {
            var name = kind.ToString();
            await context.BrandingAssets.Where(entity => entity.Kind == name).ExecuteDeleteAsync(cancellationToken)
                .ConfigureAwait(false);

            Delete(kind);
        }
    }

    public async Task<byte[]?> ReadAssetAsync(BrandingAssetKind kind, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var name = kind.ToString();
        // Whether an image exists is decided by its metadata row, so a file left on disk without a
        // row is never served.
        var exists = await context.BrandingAssets.AsNoTracking()
            .AnyAsync(entity => entity.Kind == name, cancellationToken).ConfigureAwait(false);
        if (!exists)
        {
            return null;
        }

        var path = PathOf(kind);
        if (!File.Exists(path))
        {
            // The metadata is there but the bytes are not. Say so rather than serving nothing in
            // silence.
            logger.LogError(
                "Branding metadata describes a {Kind} image but {Path} is missing. The portal falls back to the product default for it.",
                kind,
                path);
            // Returns null just as when no image was ever uploaded, so callers cannot tell the two
            // cases apart except through the log.
            return null;
        }

        return await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
    }

    public async Task ResetAsync(CancellationToken cancellationToken = default)
    {
        await using (var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false))
        {
            // Asset rows go first, then the singleton row, after which LoadAsync returns the
            // product branding.
            await context.BrandingAssets.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
            await context.Branding.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);

            // File.Delete does not throw for a missing file, so kinds that never had an image pass
            // through quietly.
            Delete(BrandingAssetKind.Logo);
            Delete(BrandingAssetKind.Background);
            Delete(BrandingAssetKind.Favicon);
        }
    }

    private static string RequireDirectory(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        return directory;
    }

    /// <summary>
    /// A null stored value fails to parse and takes the fallback, just like a malformed one.
    /// </summary>
    private static BrandingColor Color(string? stored, BrandingColor fallback) =>
        BrandingColor.TryParse(stored, out var color) ? color : fallback;

    private static BrandingAsset? Describe(IEnumerable<BrandingAssetRecord> assets, BrandingAssetKind kind)
    {
        var name = kind.ToString();
        // FirstOrDefault uses the first row of a kind, so a duplicate row would not cause an
        // exception here.
        var row = assets.FirstOrDefault(entity => entity.Kind == name);
        return row is null
            ? null
            : new BrandingAsset
            {
                Kind = kind,
                ContentType = row.ContentType,
                Width = row.Width,
                Height = row.Height,
                ByteCount = row.ByteCount,
                Sha256 = row.Sha256,
                UpdatedAtUtc = row.UpdatedAtUtc,
            };
    }

    /// <summary>
    /// Only IO and access errors are ignored; any other exception still propagates out of the catch
    /// block in SaveAssetAsync.
    /// </summary>
    private static void TryDeleteStaging(string staging)
    {
        try
        {
            File.Delete(staging);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Each kind has one fixed file name, so a new upload always replaces the old one. An enum
    /// value not listed here throws before anything is written.
    /// </summary>
    private string PathOf(BrandingAssetKind kind) => kind switch
    {
        BrandingAssetKind.Logo => Path.Combine(directory, "logo.png"),
        BrandingAssetKind.Background => Path.Combine(directory, "background.png"),
        BrandingAssetKind.Favicon => Path.Combine(directory, "favicon.png"),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown branding image."),
    };

    /// <summary>
    /// Failures are logged instead of thrown, so clearing or resetting still completes once the
    /// rows are gone.
    /// </summary>
    private void Delete(BrandingAssetKind kind)
    {
        var path = PathOf(kind);
        try
        {
            File.Delete(path);
        }
        catch (IOException exception)
        {
            logger.LogWarning(
                exception,
                "Could not delete the {Kind} branding file at {Path}. It is no longer referenced and can be removed by hand.",
                kind,
                path);
        }
        catch (UnauthorizedAccessException exception)
        {
            logger.LogWarning(
                exception,
                "Could not delete the {Kind} branding file at {Path}. It is no longer referenced and can be removed by hand.",
                kind,
                path);
        }
    }
}
