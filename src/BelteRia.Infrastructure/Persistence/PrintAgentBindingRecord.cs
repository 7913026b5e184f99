/*
 * Links an agent id to a principal SID, with the time that link was confirmed.
 */
namespace BelteRia.Infrastructure.Persistence;

public sealed class PrintAgentBindingRecord
{
    public required string AgentId { get; set; }

    public required string PrincipalSid { get; set; }

    public DateTimeOffset ConfirmedAtUtc { get; set; }
}
