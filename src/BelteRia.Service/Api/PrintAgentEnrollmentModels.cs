namespace BelteRia.Service.Api;

/// <summary>Request body for print-agent enrollment: an enrollment code and the agent's machine name.</summary>
public sealed record EnrollPrintAgentRequest(string Code, string MachineName);

/// <summary>Response body for a successful print-agent enrollment.</summary>
public sealed record EnrollPrintAgentResponse(string AgentId, string Token);
