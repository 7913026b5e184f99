using BelteRia.Domain.Transfers;
using BelteRia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BelteRia.Infrastructure.Transfers;

/// <summary>
/// The transfer policy, in SQLite. One row; the absent row is the defaults of
/// <see cref="TransferSettings"/>.
/// </summary>
public sealed class SqliteTransferSettingsStore(
    IDbContextFactory<BelteRiaDbContext> contextFactory,
    TimeProvider time) : ITransferSettingsStore
{
    public async Task<TransferSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var record = await context.TransferSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(entity => entity.Id == TransferSettingsRecord.SingletonId, cancellationToken)
            .ConfigureAwait(false);
        if (record is null)
        {
            return new TransferSettings();
        }

        // The location is stored by name; a name this version does not know falls back to
        // product data, the default.
        var location = Enum.TryParse<TransferLocation>(record.Location, out var parsed) && Enum.IsDefined(parsed)
            ? parsed
            : TransferLocation.ProductData;
        return new TransferSettings
        {
            Enabled = record.Enabled,
            Location = location,
            AllowUpload = record.AllowUpload,
            AllowDownload = record.AllowDownload,
        };
    }

    /// <summary>Creates the row on first save and overwrites it afterwards.</summary>
    public async Task SaveAsync(TransferSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var record = await context.TransferSettings
            .FirstOrDefaultAsync(entity => entity.Id == TransferSettingsRecord.SingletonId, cancellationToken)
            .ConfigureAwait(false);
        if (record is null)
        {
            record = new TransferSettingsRecord();
            context.TransferSettings.Add(record);
        }

        record.Enabled = settings.Enabled;
        record.Location = settings.Location.ToString();
        record.AllowUpload = settings.AllowUpload;
        record.AllowDownload = settings.AllowDownload;
        record.UpdatedAtUtc = time.GetUtcNow();
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
