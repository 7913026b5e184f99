using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelteRia.Printing.Protocol;

/// <summary>
/// How the print agent messages travel as JSON.
/// </summary>
public static class PrintAgentProtocol
{
    /// <summary>
    /// Web defaults, leaving out the fields a message kind does not carry rather than sending
    /// them as null.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
