/*
 * Three schema outcomes; default(SchemaOutcome) equals Created, the zero value.
 */
namespace BelteRia.Infrastructure.Persistence;

public enum SchemaOutcome
{
    Created,
    AlreadyCurrent,
    Migrated,
}
